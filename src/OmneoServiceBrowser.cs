namespace Ixdalin.Omneo.HostInterface.Interfaces
{
    /// <summary>
    /// The host's service browser, which uploaders only pass on to the connection.
    /// </summary>
    public class OmneoServiceBrowser
    {
    }
}
