// Stand-in for the proxies of the OCA control library, which cannot be had here: each acts on
// the StandInDevice of its session, and returns DeviceError once that session is closed.
using System;

using Oca.Occ.ControlClasses.Agents;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.EventSubscription;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Ocf;
using Oca.Ocp1;
using Stubs;

namespace Oca.Occ.Proxies.Events
{
    /// <summary>
    /// The device's subscription manager.
    /// </summary>
    public class OcaSubscriptionManagerProxy : IDisposable
    {
        private OcaSessionID m_sessionID;

        public OcaSubscriptionManagerProxy(OcaSessionID sessionID)
        {
            m_sessionID = sessionID;
        }

        public OcaStatus AddSubscription(OcaEvent ocaEvent, OcaMethod method, OcaBlob context, OcaNotificationDeliveryMode deliveryMode, Ocp1NetworkAddress destination)
        {
            return OcaCommandHandlerController.Instance.AddSubscription(m_sessionID, ocaEvent, method);
        }

        public OcaStatus RemoveSubscription(OcaEvent ocaEvent, OcaMethod method)
        {
            return OcaCommandHandlerController.Instance.RemoveSubscription(m_sessionID, ocaEvent, method);
        }

        public void Dispose()
        {
        }
    }
}

namespace Oca.Occ.Proxies.Managers
{
    /// <summary>
    /// The device manager.
    /// </summary>
    public class OcaDeviceManagerProxy : IDisposable
    {
        private OcaSessionID m_sessionID;

        public OcaDeviceManagerProxy(OcaSessionID sessionID)
        {
            m_sessionID = sessionID;
        }

        public uint TargetONo
        {
            get
            {
                return StandInDevice.DEVICE_MANAGER_ONO;
            }
        }

        public OcaStatus GetState(out OcaDeviceState state)
        {
            StandInDevice device = OcaCommandHandlerController.Instance.GetDevice(m_sessionID);
            state = (null != device) ? device.State : 0;
            return (null != device) ? OcaStatus.OK : OcaStatus.DeviceError;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The firmware manager: held by the session that locks it until that session closes.
    /// </summary>
    public class OcaFirmwareManagerProxy : IDisposable
    {
        private OcaSessionID m_sessionID;

        public OcaFirmwareManagerProxy(OcaSessionID sessionID)
        {
            m_sessionID = sessionID;
        }

        public OcaStatus Lock()
        {
            return OcaCommandHandlerController.Instance.Lock(m_sessionID);
        }

        /// <summary>
        /// Has the device pull the file from the TFTP server at serverAddress and install it.
        /// </summary>
        public OcaStatus BeginPassiveComponentUpdate(OcaComponent component, Ocp1NetworkAddress serverAddress, OcaString updateFileName)
        {
            // An update locks the firmware manager for its session, as Lock does.
            StandInDevice device = OcaCommandHandlerController.Instance.GetDevice(m_sessionID);
            OcaStatus status = OcaCommandHandlerController.Instance.Lock(m_sessionID);
            if (OcaStatus.OK == status)
            {
                device.BeginUpdate(serverAddress, updateFileName.Value);
            }
            return status;
        }

        public void Dispose()
        {
        }
    }
}

namespace Oca.Occ.Proxies.Managers.Events
{
    /// <summary>
    /// A change of a device's state.
    /// </summary>
    public class OcaDeviceManagerStateChangedEventArgs : EventArgs
    {
        public OcaDeviceManagerStateChangedEventArgs(OcaSessionID sessionID, OcaDeviceState deviceState)
        {
            SessionID = sessionID;
            DeviceState = deviceState;
        }

        public OcaSessionID SessionID { get; }

        public OcaDeviceState DeviceState { get; }
    }

    /// <summary>
    /// Local object that turns the device manager's state notifications into StateChanged.
    /// </summary>
    public class OcaDeviceManagerEventHandler : OcaEventHandler, IDisposable
    {
        public OcaDeviceManagerEventHandler(uint objectNumber, bool lockable, OcaString role) : base(objectNumber)
        {
        }

        public event EventHandler<OcaDeviceManagerStateChangedEventArgs> StateChanged;

        protected internal override void OnEvent(OcaSessionID sessionID, OcaEvent ocaEvent, object value)
        {
            if ((null != StateChanged) && (value is OcaDeviceState))
            {
                StateChanged(this, new OcaDeviceManagerStateChangedEventArgs(sessionID, (OcaDeviceState)value));
            }
        }

        public void Dispose()
        {
            StateChanged = null;
        }
    }
}
