// Stand-in for the control classes of the OCA control library, which cannot be had here: the
// local objects that receive a device's notifications, and the block that holds them.
using System.Collections.Generic;
using System.Threading;

using Oca.Occ.DataTypes.EventSubscription;
using Oca.Ocf;

namespace Oca.Occ.ControlClasses
{
    /// <summary>
    /// Events that every OCA object has.
    /// </summary>
    public static class OcaRootEventHandler
    {
        public const ushort PropertyChangedEventID = 1;
    }
}

namespace Oca.Occ.ControlClasses.Agents
{
    /// <summary>
    /// A local object that receives notifications.
    /// </summary>
    public class OcaEventHandler
    {
        public const ushort OnEventMethodID = 1;

        public OcaEventHandler(uint objectNumber)
        {
            ObjectNumber = objectNumber;
        }

        public uint ObjectNumber { get; }

        /// <summary>
        /// Called with each notification of a subscription whose method names this object.
        /// </summary>
        protected internal virtual void OnEvent(OcaSessionID sessionID, OcaEvent ocaEvent, object value)
        {
        }
    }
}

namespace Oca.Occ.ControlClasses.Workers.BlockMatrix
{
    using Oca.Occ.ControlClasses.Agents;

    /// <summary>
    /// Holds the local objects by object number.
    /// </summary>
    public class OcaBlock
    {
        private static uint s_lastObjectNumber = 0x10000;

        private Dictionary<uint, OcaEventHandler> m_objects = new Dictionary<uint, OcaEventHandler>();

        public static OcaBlock RootBlock { get; } = new OcaBlock();

        public static uint GetNewObjectNumber()
        {
            return Interlocked.Increment(ref s_lastObjectNumber);
        }

        public void AddObject(OcaEventHandler ocaObject)
        {
            lock (m_objects)
            {
                m_objects[ocaObject.ObjectNumber] = ocaObject;
            }
        }

        public void RemoveObject(uint objectNumber)
        {
            lock (m_objects)
            {
                m_objects.Remove(objectNumber);
            }
        }

        /// <summary>
        /// Returns the object held under the number, or null.
        /// </summary>
        internal OcaEventHandler GetObject(uint objectNumber)
        {
            lock (m_objects)
            {
                OcaEventHandler ocaObject;
                m_objects.TryGetValue(objectNumber, out ocaObject);
                return ocaObject;
            }
        }
    }
}
