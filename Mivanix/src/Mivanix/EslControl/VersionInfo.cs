namespace Mivanix.EslControl
{
    /// <summary>
    /// Assembly version info of this library
    /// </summary>
    public static class VersionInfo
    {
        /// <summary>
        /// Assembly version
        /// </summary>
        public static string AssemblyVersion
        {
            get
            {
                return EslNetworkController.AssemblyVersion;
            }
        }
    }
}
