// Stand-in for the connection layer of the OCA control library, which cannot be had here. It
// connects to the StandInDevice objects that are online, in this process, instead of over the
// network, and keeps their sessions, locks and subscriptions.
using System;
using System.Collections.Generic;
using System.Linq;

using Oca.Occ.ControlClasses.Agents;
using Oca.Occ.ControlClasses.Workers.BlockMatrix;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.EventSubscription;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Network;
using Stubs;

namespace Oca.Ocf
{
    /// <summary>
    /// An OCA session; sessions are numbered from 1.
    /// </summary>
    public enum OcaSessionID
    {
        Invalid
    }

    /// <summary>
    /// Parameters of a connection.
    /// </summary>
    public abstract class OcaConnectParameters
    {
    }

    /// <summary>
    /// A session that the device closed.
    /// </summary>
    public class ConnectionLostEventArgs : EventArgs
    {
        public ConnectionLostEventArgs(OcaSessionID sessionID)
        {
            SessionID = sessionID;
        }

        public OcaSessionID SessionID { get; }
    }

    /// <summary>
    /// Opens and closes the sessions to the devices.
    /// </summary>
    public class OcaCommandHandlerController
    {
        private object m_locker = new object();
        private int m_lastSessionID;

        // Devices that are online
        private List<StandInDevice> m_devices = new List<StandInDevice>();

        // Open sessions and their devices
        private Dictionary<OcaSessionID, StandInDevice> m_sessions = new Dictionary<OcaSessionID, StandInDevice>();

        // Subscriptions of the open sessions
        private List<(OcaSessionID Session, OcaEvent Event, OcaMethod Method)> m_subscriptions = new List<(OcaSessionID, OcaEvent, OcaMethod)>();

        public static OcaCommandHandlerController Instance { get; } = new OcaCommandHandlerController();

        /// <summary>
        /// Raised for each open session of a device that goes offline.
        /// </summary>
        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        /// <summary>
        /// Opens a session on the online device of that host name and port.
        /// </summary>
        /// <returns>The session, or Invalid when no such device is online.</returns>
        public OcaSessionID Connect(uint networkONo, OcaConnectParameters connectParameters)
        {
            Oca.Ocp1.Ocp1ConnectParameters parameters = (Oca.Ocp1.Ocp1ConnectParameters)connectParameters;
            lock (m_locker)
            {
                StandInDevice device = m_devices.Find(d => d.HostName.Equals(parameters.Host.Value, StringComparison.OrdinalIgnoreCase) && (d.Port == parameters.Port.Value));
                if (null == device)
                {
                    return OcaSessionID.Invalid;
                }
                OcaSessionID sessionID = (OcaSessionID)(++m_lastSessionID);
                m_sessions.Add(sessionID, device);
                return sessionID;
            }
        }

        /// <summary>
        /// Closes a session; a closed session is left as it is.
        /// </summary>
        public void Disconnect(OcaSessionID sessionID)
        {
            lock (m_locker)
            {
                StandInDevice device;
                if (m_sessions.Remove(sessionID, out device))
                {
                    if (sessionID == device.LockHolder)
                    {
                        device.LockHolder = OcaSessionID.Invalid;
                    }
                    m_subscriptions.RemoveAll(s => s.Session == sessionID);
                }
            }
        }

        /// <summary>
        /// Returns the device of an open session, or null.
        /// </summary>
        internal StandInDevice GetDevice(OcaSessionID sessionID)
        {
            lock (m_locker)
            {
                StandInDevice device;
                m_sessions.TryGetValue(sessionID, out device);
                return device;
            }
        }

        /// <summary>
        /// Locks the firmware manager of the session's device for that session.
        /// </summary>
        internal OcaStatus Lock(OcaSessionID sessionID)
        {
            lock (m_locker)
            {
                StandInDevice device;
                if (!m_sessions.TryGetValue(sessionID, out device))
                {
                    return OcaStatus.DeviceError;
                }
                if ((OcaSessionID.Invalid != device.LockHolder) && (sessionID != device.LockHolder))
                {
                    return OcaStatus.Locked;
                }
                device.LockHolder = sessionID;
                return OcaStatus.OK;
            }
        }

        internal OcaStatus AddSubscription(OcaSessionID sessionID, OcaEvent ocaEvent, OcaMethod method)
        {
            lock (m_locker)
            {
                if (!m_sessions.ContainsKey(sessionID))
                {
                    return OcaStatus.DeviceError;
                }
                m_subscriptions.Add((sessionID, ocaEvent, method));
                return OcaStatus.OK;
            }
        }

        internal OcaStatus RemoveSubscription(OcaSessionID sessionID, OcaEvent ocaEvent, OcaMethod method)
        {
            lock (m_locker)
            {
                if (!m_sessions.ContainsKey(sessionID))
                {
                    return OcaStatus.DeviceError;
                }
                m_subscriptions.RemoveAll(s => (s.Session == sessionID) && Matches(s.Event, ocaEvent) && (s.Method.ONo == method.ONo) && (s.Method.MethodID == method.MethodID));
                return OcaStatus.OK;
            }
        }

        internal void SetOnline(StandInDevice device)
        {
            lock (m_locker)
            {
                m_devices.Add(device);
            }
        }

        /// <summary>
        /// Takes a device offline: its sessions are closed, and ConnectionLost is raised for each.
        /// </summary>
        internal void SetOffline(StandInDevice device)
        {
            List<OcaSessionID> closed;
            lock (m_locker)
            {
                m_devices.Remove(device);
                closed = m_sessions.Where(s => s.Value == device).Select(s => s.Key).ToList();
            }
            foreach (OcaSessionID sessionID in closed)
            {
                Disconnect(sessionID);
                if (null != ConnectionLost)
                {
                    ConnectionLost(this, new ConnectionLostEventArgs(sessionID));
                }
            }
        }

        /// <summary>
        /// Hands an event of a device to the local object of each subscription to it.
        /// </summary>
        internal void Notify(StandInDevice device, OcaEvent ocaEvent, object value)
        {
            List<(OcaSessionID Session, OcaEvent Event, OcaMethod Method)> subscriptions;
            lock (m_locker)
            {
                subscriptions = m_subscriptions.Where(s => (m_sessions[s.Session] == device) && Matches(s.Event, ocaEvent)).ToList();
            }
            foreach (var subscription in subscriptions)
            {
                OcaEventHandler handler = OcaBlock.RootBlock.GetObject(subscription.Method.ONo);
                if (null != handler)
                {
                    handler.OnEvent(subscription.Session, ocaEvent, value);
                }
            }
        }

        private static bool Matches(OcaEvent subscribed, OcaEvent ocaEvent)
        {
            return (subscribed.EmitterONo == ocaEvent.EmitterONo) && (subscribed.EventID == ocaEvent.EventID);
        }
    }
}

namespace Oca.Ocp1
{
    /// <summary>
    /// Parameters of an OCP.1 connection; the stand-in uses the host name and port.
    /// </summary>
    public class Ocp1ConnectParameters : Oca.Ocf.OcaConnectParameters
    {
        public Ocp1ConnectParameters(OcaString host, OcaUint16 port, SocketNetworkProtocolType protocolType, object serviceBrowser, OcaString serverName, bool secure, OcaString pskIdentity)
        {
            Host = host;
            Port = port;
        }

        public OcaString Host { get; }

        public OcaUint16 Port { get; }
    }

    /// <summary>
    /// An address and port.
    /// </summary>
    public class Ocp1NetworkAddress
    {
        public Ocp1NetworkAddress(OcaString address, OcaUint16 port)
        {
            Address = address;
            Port = port;
        }

        public OcaString Address { get; }

        public OcaUint16 Port { get; }
    }
}
