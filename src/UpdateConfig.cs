using System;

internal static class UpdateConfig
{
    /// <summary>
    /// The update server; ALMETIA_UPDATE_URL replaces it for a run, and an empty value means no
    /// update server.
    /// </summary>
    internal static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("ALMETIA_UPDATE_URL") ?? "https://download.updates.example/client/";

    /// <summary>
    /// Base64 RSA public key modulus used to verify downloaded updates; changing it rejects every
    /// update signed with the matching private key.
    /// </summary>
    internal const string Modulus =
        "zvIxC+NjHCmV/LJWFuGT8wk2aC2NlygzZqyPBApJGuyzo2MesW8I+ctWTI3j2/t2edN9z/JG0hyWyZYIahYBU+NgVWh"
      + "2srJ7xTPIQuZ8k80FyXky/a6gXvMniveAZoUns1OJHYDnWJ9GAB5H5o2+xs0Ft/biwCcf2KOo0xb2JRviU9GyiQEZ2"
      + "PSVgVoCxabU+qoXUYK3HnLJbqCT6kgcriUvOtCC9MgMh39zWIekqYBvAlvTG4A1FFtMAm1ZYTfL4egBMUyolklbrPqhV"
      + "fydsfE+5pqpgsJ8idCMtqcl9ccjxLXeD+AHY8QxpPA7bYtoVPgo41ZkmPqr6pEXTPU1MG3OTZXfrY7CAhNnXJzaozky1W"
      + "vQn4fftuAXU8/P1xn3xvPK9wlK1h8glr4xl0u8+9sA277C2Q10bayz+Mz5Do1SFb1Lck5UHbDYjJi7v7Rwj30LIhxpxff"
      + "xB/NLDPH03sCfc8hN/vCpc6PQHpH+Cp+W7mSuIB9JjANPPhdVh4A5";

    /// <summary>
    /// Base64 public exponent paired with the modulus above.
    /// </summary>
    internal const string Exponent = "AQAB";
}
