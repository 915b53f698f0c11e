namespace Ixdalin.Omneo.HostInterface.Interfaces
{
    /// <summary>
    /// Host defaults.
    /// </summary>
    public static class OmneoHostInterface
    {
        /// <summary>
        /// PSK identity used when the host names none.
        /// </summary>
        public const string DefaultPskIdentity = "default";
    }
}
