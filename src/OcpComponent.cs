namespace Ixdalin.CAP.OCP.Data
{
    /// <summary>
    /// A firmware component number, as the uploaders report it.
    /// </summary>
    public enum OcpComponent
    {
    }
}
