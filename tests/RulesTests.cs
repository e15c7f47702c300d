using System;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The rules that the clipboard, history, access password and licence jobs rest on.
public class RulesTests
{
    /// <summary>
    /// Progress is ignored and nothing cancels, so any exception from Read reaches the test as it
    /// is.
    /// </summary>
    static ClipboardPayload RoundTrip(byte[] stream)
    {
        return ClipboardPayload.Read(new MemoryStream(stream), (done, total) => { }, CancellationToken.None);
    }

    /// <summary>
    /// Files layout: kind byte 3, Int32 entry count, then each entry's length-prefixed path and
    /// Int64 size, then the content bytes.
    /// </summary>
    static byte[] FilesPayload(params Tuple<string, long>[] entries)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write((byte)3); writer.Write(entries.Length);
        foreach (var entry in entries) { writer.Write(entry.Item1); writer.Write(entry.Item2); }
        // Contents follow all the headers, in entry order. Only sizes above zero carry bytes; the
        // tests give a folder -1. For ("folder/a.txt", 3), three bytes follow.
        foreach (var entry in entries) if (entry.Item2 > 0) writer.Write(new byte[entry.Item2]);
        return stream.ToArray();
    }

    [Fact]
    public void ClipboardPayloadCarriesTextAndFilesAndRefusesWhatLeavesItsFolder()
    {
        // Text as the local clipboard would hand it over, read back by the peer.
        var text = new MemoryStream();
        var writer = new BinaryWriter(text);
        // Text layout: kind byte 1, Int64 length 5, then the five UTF-8 bytes.
        writer.Write((byte)1); writer.Write(5L); writer.Write(Encoding.UTF8.GetBytes("hello"));
        using (ClipboardPayload payload = RoundTrip(text.ToArray()))
        {
            var again = new MemoryStream();
            payload.Write(again, (done, total) => { }, CancellationToken.None, new ClipboardBudget());
            // Writing the payload back yields the same bytes, so the text format round-trips
            // exactly.
            Assert.Equal(text.ToArray(), again.ToArray());
        }
        // A folder entry followed by a file inside it is accepted.
        RoundTrip(FilesPayload(Tuple.Create("folder", -1L), Tuple.Create("folder/a.txt", 3L))).Dispose();
        // Paths that climb out with ".." or are rooted are refused before anything lands on disk.
        Assert.Throws<InvalidDataException>(() => RoundTrip(FilesPayload(Tuple.Create("../escape.txt", 1L))));
        Assert.Throws<InvalidDataException>(() => RoundTrip(FilesPayload(Tuple.Create("/etc/passwd", 1L))));
        // Kind 3 with an Int32 count of 0: an empty file list is invalid.
        Assert.Throws<InvalidDataException>(() => RoundTrip(new byte[] { 3, 0, 0, 0, 0 }));
        // An unknown kind byte is refused.
        Assert.Throws<InvalidDataException>(() => RoundTrip(new byte[] { 9 }));
        // Length 5 but only one text byte: a cut-off stream ends in EndOfStreamException, not
        // InvalidDataException.
        Assert.Throws<EndOfStreamException>(() => RoundTrip(new byte[] { 1, 5, 0, 0, 0, 0, 0, 0, 0, 104 }));
    }

    [Fact]
    public void HistoryKeepsTheNewestFirstAndRefusesAChangedIdentity()
    {
        // Sixty-four hex digits parse to a 32-byte fingerprint; the two fingerprints give two
        // distinct codes.
        string fingerprint = new string('1', 64), other = new string('2', 64);
        string code = Transport.DeviceCode(Transport.ParseHex(fingerprint)), second = Transport.DeviceCode(Transport.ParseHex(other));
        ClientStore.Remember(new RecentConnection { Code = code, Name = "First", Fingerprint = fingerprint });
        // Remember returns the list newest first, so the later entry leads.
        Assert.Equal(new[] { second, code }, ClientStore.Remember(new RecentConnection { Code = second, Name = "Second", Fingerprint = other }).Take(2).Select(e => e.Code));
        // Remembering a known code with the same fingerprint moves it back to the front, under its
        // new name.
        Assert.Equal(code, ClientStore.Remember(new RecentConnection { Code = code, Name = "First again", Fingerprint = fingerprint })[0].Code);
        // The same code with a different fingerprint is refused, and the list is left as it was.
        Assert.Throws<AuthenticationException>(() => ClientStore.Remember(new RecentConnection { Code = code, Name = "Impostor", Fingerprint = other }));
        Assert.DoesNotContain(ClientStore.Forget(code), e => e.Code == code);
        // The store is shared with other tests, so both entries are removed again.
        ClientStore.Forget(second);
    }

    [Fact]
    public void AccessPasswordLengthIsCountedInCharactersAndAttemptsArePaced()
    {
        // Five characters is under the minimum of six.
        Assert.Throws<FormatException>(() => AccessPassword.Encode("five5"));
        // Six spaces meet the length and are still refused.
        Assert.Throws<FormatException>(() => AccessPassword.Encode("      "));
        // A lone high surrogate is not a character.
        Assert.Throws<FormatException>(() => AccessPassword.Encode("abcde\uD800"));
        // 129 characters is one over the maximum of 128.
        Assert.Throws<FormatException>(() => AccessPassword.Encode(new string('x', 129)));
        // A surrogate pair is one character, so five letters and one emoji make six.
        Assert.Equal(9, AccessPassword.Encode("abcde\uD83D\uDE00").Length);
        AccessPassword password = AccessPassword.Create(AccessPassword.Encode("correct horse"));
        var access = new PasswordAccess();
        // Begin reads the request at index 0 and appends its answer, so the answer is at index 1.
        Func<byte[], byte> answer = request => { var peer = new MemoryStream(); peer.Write(request, 0, request.Length); peer.Position = 0; access.Begin(peer, password); return peer.ToArray()[1]; };
        Assert.Equal(Transport.PasswordRequired, answer(new byte[] { Transport.RequestWithPassword }));
        // A second request within two seconds is paced; another request byte is refused.
        Assert.Equal(Transport.PasswordThrottled, answer(new byte[] { Transport.RequestWithPassword }));
        // Only the password request byte is answered with anything but Deny.
        Assert.Equal(Transport.Deny, answer(new byte[] { 5 }));
        var attempt = new MemoryStream();
        PasswordAccess.Send(attempt, AccessPassword.Encode("correct horse"));
        attempt.Position = 0;
        Assert.True(access.Check(attempt, password));
        // A correct password clears the pacing, so the next request is answered at once.
        Assert.Equal(Transport.PasswordRequired, answer(new byte[] { Transport.RequestWithPassword }));
        // A refused approval paces more than a wrong password does: even after 2.1 seconds the
        // request is still throttled.
        access.ApprovalRefused();
        Thread.Sleep(2100);
        Assert.Equal(Transport.PasswordThrottled, answer(new byte[] { Transport.RequestWithPassword }));
    }

    /// <summary>
    /// The token only needs the expected length; ReplyStream discards what is sent.
    /// </summary>
    static OperatorLicense License(params byte[] reply)
    {
        return Transport.ReadOperatorLicense(new ReplyStream(reply), new byte[Transport.LicenseTokenBytes]);
    }

    // Answers reads from the reply and swallows what the client writes.
    sealed class ReplyStream : MemoryStream
    {
        internal ReplyStream(byte[] reply) : base(reply) { }
        /// <summary>
        /// Writes are dropped so the client's request cannot overwrite the reply bytes still to be
        /// read.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) { }
    }

    [Fact]
    public void LicenseStatusIsReadAsTheRelayAnswers()
    {
        // An unknown licence is a null result, not an error.
        Assert.Null(License(Transport.LicenseUnknown));
        // Ready is followed by an Int64 count of remaining sessions.
        Assert.Equal(7, License(new byte[] { Transport.Ready }.Concat(BitConverter.GetBytes(7L)).ToArray()).RemainingSessions);
        // A negative count is refused.
        Assert.Throws<InvalidDataException>(() => License(new byte[] { Transport.Ready }.Concat(BitConverter.GetBytes(-1L)).ToArray()));
        // An expired status is followed by an Int64; a value of zero is refused.
        OperatorLicense expired = License(new byte[] { Transport.LicenseProExpired }.Concat(BitConverter.GetBytes(1700000000L)).ToArray());
        Assert.False(expired.IsProActive);
        Assert.Equal("Remoto Pro expired", LicenseDialog.Summarize(true, expired));
        Assert.True(LicenseDialog.NeedsAttention(true, expired));
        Assert.Throws<InvalidDataException>(() => License(new byte[] { Transport.LicenseProExpired }.Concat(BitConverter.GetBytes(0L)).ToArray()));
        // An unavailable relay is an IOException, unlike malformed replies.
        Assert.Throws<IOException>(() => License(Transport.Unavailable));
        // A 31-byte token is refused with InvalidDataException, even though the reply is empty.
        Assert.Throws<InvalidDataException>(() => Transport.ReadOperatorLicense(new ReplyStream(new byte[0]), new byte[31]));
        // The reply is empty, so a FormatException here comes from checking the input before any
        // read.
        Assert.Throws<FormatException>(() => Transport.ConfirmFreeEmail(new ReplyStream(new byte[0]), null, "user@example.org", "1234567"));
        Assert.Throws<FormatException>(() => Transport.RequestFreeEmail(new ReplyStream(new byte[0]), null, "bad address"));
    }

    [Fact]
    public void UnknownCommandLinesAreRefused()
    {
        // The message names the unknown arguments, joined by a space.
        Assert.Equal("Unknown command line: --bogus mode", Assert.Throws<ArgumentException>(() => PrivilegedDesktop.RunMode(new[] { "--bogus", "mode" })).Message);
    }
}
