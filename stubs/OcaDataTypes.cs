// Stand-in for the data types of the OCA control library, which cannot be had here: only the
// types and members that the uploader and the other stand-ins use.
using System;

namespace Oca.Occ.DataTypes
{
    /// <summary>
    /// An OCA string.
    /// </summary>
    public class OcaString
    {
        public OcaString(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    /// <summary>
    /// An OCA 8-bit unsigned integer.
    /// </summary>
    public struct OcaUint8
    {
    }

    /// <summary>
    /// An OCA 16-bit unsigned integer.
    /// </summary>
    public struct OcaUint16
    {
        public OcaUint16(ushort value)
        {
            Value = value;
        }

        public ushort Value { get; }

        public static explicit operator OcaUint16(int value)
        {
            return new OcaUint16((ushort)value);
        }
    }

    /// <summary>
    /// An OCA 32-bit unsigned integer.
    /// </summary>
    public struct OcaUint32
    {
    }

    /// <summary>
    /// An OCA binary large object; the stand-in carries no subscription context in it.
    /// </summary>
    public class OcaBlob
    {
        public OcaBlob(OcaUint8[] data)
        {
        }
    }
}

namespace Oca.Occ.DataTypes.Framework
{
    /// <summary>
    /// Result of an OCA command.
    /// </summary>
    public enum OcaStatus
    {
        OK,
        // The session is closed or its device is offline
        DeviceError,
        // Another session holds the object's lock
        Locked
    }
}

namespace Oca.Occ.DataTypes.Management
{
    /// <summary>
    /// State of an OCA device.
    /// </summary>
    [Flags]
    public enum OcaDeviceState
    {
        Operational = 1,
        Ok = 2,
        Shutdown = 4,
        SafeMode = 8
    }

    /// <summary>
    /// A device's firmware component number.
    /// </summary>
    public enum OcaComponent : ushort
    {
    }
}

namespace Oca.Occ.DataTypes.Network
{
    /// <summary>
    /// Transport of an OCA connection.
    /// </summary>
    public enum SocketNetworkProtocolType
    {
        TCP
    }
}

namespace Oca.Occ.DataTypes.EventSubscription
{
    /// <summary>
    /// An event of an object.
    /// </summary>
    public class OcaEvent
    {
        public OcaEvent(uint emitterONo, ushort eventID)
        {
            EmitterONo = emitterONo;
            EventID = eventID;
        }

        public uint EmitterONo { get; }

        public ushort EventID { get; }
    }

    /// <summary>
    /// A method of an object.
    /// </summary>
    public class OcaMethod
    {
        public OcaMethod(uint oNo, ushort methodID)
        {
            ONo = oNo;
            MethodID = methodID;
        }

        public uint ONo { get; }

        public ushort MethodID { get; }
    }

    /// <summary>
    /// How notifications are delivered.
    /// </summary>
    public enum OcaNotificationDeliveryMode
    {
        RELIABLE
    }
}
