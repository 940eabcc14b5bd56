namespace CalteTo
{
    /// <summary>
    /// Members are numbered from zero in declaration order, so reordering them changes their
    /// integer values.
    /// </summary>
    internal enum Phase
    {
        Preparing,
        Downloading,
        Reconnecting,
        Verifying,
        Unpacking,
        Finishing,
        Repairing,
        Checking
    }

    internal enum InstallError
    {
        DownloadFailed,
        SizeMismatch,
        BadPackage,
        GameRunning,
        SwapFailed,
        NoSpace,
        Other
    }

    /// <summary>
    /// None is zero, so it is the default value.
    /// </summary>
    internal enum MainAction { None, Retry, Install, Update, Play, SignIn }
    /// <summary>
    /// Email, at zero, is the default value.
    /// </summary>
    internal enum SignInStep { Email, Code, Username }
}
