namespace Ixdalin.Omneo.DataTypes
{
    /// <summary>
    /// A device's firmware component number.
    /// </summary>
    public enum OmneoComponent : ushort
    {
    }
}
