/// <summary>
/// Declares the small enumerations for access modes, approval outcomes, capture results, notice
/// tones, peer presence, stream profiles and video codecs; only StreamProfile is stored as a byte.
/// </summary>
internal enum AccessMode
{
    /// <summary>
    /// Refused is zero, so an unset AccessMode field defaults to Refused.
    /// </summary>
    Refused = 0,
    Password = 1,
    Approval = 2,
}

internal enum ApprovalChoice
{
    Allowed = 0,
    Denied = 1,
    Expired = 2,
    Withdrawn = 3,
}

internal enum CaptureResult
{
    Captured = 0,
    Unchanged = 1,
    Unavailable = 2,
}

internal enum NoticeTone
{
    Info = 0,
    Warning = 1,
    Error = 2,
}

internal enum PeerPresence
{
    Unknown = 0,
    Offline = 1,
    Available = 2,
    Busy = 3,
}

internal enum StreamProfile : byte
{
    Balanced = 0,
    Motion = 1,
    Text = 2,
    NativeVideo = 3,
}

internal enum VideoCodec
{
    H264 = 0,
    Hevc = 1,
}
