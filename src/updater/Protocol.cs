namespace updater
{
    /// <summary>
    /// The protocol used to check for updates.
    /// </summary>
    public enum Protocol
    {
        SVN,
        HTTP
    }
}
