// Stand-in for the WinSCP .NET assembly (WinSCPnet.dll), which can't be had here: the session
// options that ET350_SFTPClient sets.
namespace WinSCP
{
    /// <summary>
    /// File transfer protocol of a session; only SFTP is served.
    /// </summary>
    public enum Protocol
    {
        Sftp = 0,
    }

    /// <summary>
    /// Where and how a Session connects.
    /// </summary>
    public sealed class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Expected host key as "type bits md5", e.g. "ssh-rsa 2048 xx:xx:…"; any other key is refused.
        /// </summary>
        public string SshHostKeyFingerprint { get; set; }
    }
}
