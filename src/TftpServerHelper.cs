using System;
using System.Net;
using System.Net.Sockets;
using Ixdalin.Omneo.Helpers.Tftp;

using Oca.HostInterface.Interfaces;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Barista
{
    /// <summary>
    /// This class encapsulated TFTP server helper function
    /// </summary>
    class TftpServerHelper
    {
        /// <summary>
        /// Passed as the first argument to TftpServer.Initialize when the shared server is created,
        /// together with the caller's progress interval.
        /// </summary>
        public const int MAXIMUM_NUMBER_HANDLERS = 100;


        /// <summary>
        /// Static events that re-raise the shared server's events through OnSessionProgress and
        /// OnSessionFinished. Every subscriber sees the events of every session on the one server,
        /// with the server's original sender and arguments.
        /// </summary>
        static public event System.EventHandler<TftpProgressEventArgs> SessionProgress;
        static public event System.EventHandler<TftpFinishedEventArgs> SessionFinished;

        /// <summary>
        /// Reads the local endpoint of the current server instance. The server is bound with port
        /// 0, so this is where the actual port chosen at bind time is read back.
        /// </summary>
        static public IPEndPoint ServerEndPoint
        {
            get
            {
                return s_server.LocalEndPoint;
            }
        }


        // TFTP server instance.
        private static TftpServer s_server = null;
        /// <summary>
        /// Reference count of the callers sharing the single server. The server is created when the
        /// count goes from 0 to 1 and torn down when it falls back to 0.
        /// </summary>
        private static uint s_activeClients = 0;
        /// <summary>
        /// Guards the client count and the creation and teardown of s_server, so concurrent start
        /// and stop calls cannot create two servers or tear one down while it is in use.
        /// </summary>
        private static object s_locker = new System.Object();


        // 
        // Public functions
        //

        static public bool StartUsingServer(System.Net.IPAddress localIPAddress, byte progressInterval)
        {
            // Starts as true, so a caller joining an already running server gets true without any
            // further checks.
            bool retValue = true;

            lock (s_locker)
            {
                // Only the first client creates the server. Later callers just increment the
                // count, so their localIPAddress and progressInterval are not applied to the
                // running server.
                if (s_activeClients == 0)
                {
                    // start the server if this is a new session client
                    if (localIPAddress != null)
                    {
                        try
                        {
                            // Port 0 lets the system pick a free port on the given address. The
                            // chosen port is logged below from ServerEndPoint.
                            s_server = new TftpServer(localIPAddress, 0);  // to choose the specific local ipadress to bind
                            s_server.Initialize(MAXIMUM_NUMBER_HANDLERS, progressInterval);
                            // A missing endpoint after initialization counts as a failed start:
                            // the server is torn down, the count stays at 0 and false is returned.
                            if (ServerEndPoint != null)
                            {
                                OcfHostInterface.LogInfo("Started TFTP server on {0}:{1}", localIPAddress, ServerEndPoint.Port);
                                // The count is incremented only after a successful start. A failed
                                // start therefore leaves the count at 0, and the next call tries
                                // to create the server again.
                                s_activeClients++;
                                // The forwarding handlers are attached once per server instance,
                                // so each event is re-raised once no matter how many clients share
                                // the server.
                                s_server.SessionProgress += new System.EventHandler<TftpProgressEventArgs>(OnSessionProgress);
                                s_server.SessionFinished += new System.EventHandler<TftpFinishedEventArgs>(OnSessionFinished);
                            }
                            else
                            {
                                s_server.Teardown();
                                s_server = null;
                                retValue = false;
                            }
                        }
                        catch (System.ArgumentOutOfRangeException e)
                        {
                            // Each failure path logs, including the port when an endpoint exists,
                            // then tears the server down and resets s_server to null so that a
                            // later call starts from scratch.
                            if (s_server.LocalEndPoint != null)
                            {
                                OcfHostInterface.LogError("Failed to start TFTP server on {0}:{1} ({2})", localIPAddress, s_server.LocalEndPoint.Port, e.Message);
                            }
                            else
                            {
                                OcfHostInterface.LogError("Failed to start TFTP server on {0} ({1})", localIPAddress, e.Message);
                            }
                            s_server.Teardown();
                            s_server = null;
                            retValue = false;
                        }
                        catch (System.ArgumentNullException e)
                        {
                            if (s_server.LocalEndPoint != null)
                            {
                                OcfHostInterface.LogError("Failed to start TFTP server on {0}:{1} ({2})", localIPAddress, s_server.LocalEndPoint.Port, e.Message);
                            }
                            else
                            {
                                OcfHostInterface.LogError("Failed to start TFTP server on {0} ({1})", localIPAddress, e.Message);
                            }
                            s_server.Teardown();
                            s_server = null;
                            retValue = false;
                        }
                        catch (SocketException e)
                        {
                            // The socket failure log includes SocketErrorCode, which identifies
                            // the kind of bind or socket error.
                            OcfHostInterface.LogError("Failed to start TFTP server on {0} (socket error {1}, message {2})", localIPAddress, e.SocketErrorCode, e.Message);
                            s_server.Teardown();
                            s_server = null;
                            retValue = false;
                        }
                        catch (System.OutOfMemoryException e)
                        {
                            if (s_server.LocalEndPoint != null)
                            {
                                OcfHostInterface.LogError("Failed to start TFTP server on {0}:{1} ({2})", localIPAddress, s_server.LocalEndPoint.Port, e.Message);
                            }
                            else
                            {
                                OcfHostInterface.LogError("Failed to start TFTP server on {0} ({1})", localIPAddress, e.Message);
                            }
                            s_server.Teardown();
                            s_server = null;
                            retValue = false;
                        }
                        catch (System.NullReferenceException e)
                        {
                            if (s_server.LocalEndPoint != null)
                            {
                                OcfHostInterface.LogError("Failed to start TFTP server on {0}:{1} ({2})", localIPAddress, s_server.LocalEndPoint.Port, e.Message);
                            }
                            else
                            {
                                OcfHostInterface.LogError("Failed to start TFTP server on {0} ({1})", localIPAddress, e.Message);
                            }
                            s_server.Teardown();
                            s_server = null;
                            retValue = false;
                        }
                    }
                    else
                    {
                        // Without an address nothing is created and the count is unchanged, so the
                        // caller gets false and must not call StopUsingServer for this attempt.
                        OcfHostInterface.LogError("No local IPv4 address found");
                        retValue = false;
                    }
                }
                else
                {
                    // we already have a TFTP server running, update the client count
                    s_activeClients++;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Each successful StartUsingServer is meant to be paired with one call here. Only the call
        /// that brings the count back to 0 detaches the handlers and tears the server down.
        /// </summary>
        static public void StopUsingServer()
        {
            lock (s_locker)
            {
                s_activeClients--;

                if (s_activeClients == 0)
                {
                    // Removing with a new delegate instance works because delegates compare equal
                    // when their method and target match, and these handlers are static methods.
                    s_server.SessionFinished -= new System.EventHandler<TftpFinishedEventArgs>(OnSessionFinished);
                    s_server.SessionProgress -= new System.EventHandler<TftpProgressEventArgs>(OnSessionProgress);
                    // The endpoint is logged before teardown because ServerEndPoint reads
                    // s_server, which is set to null two lines later.
                    OcfHostInterface.LogInfo("Stopping TFTP server on {0}", ServerEndPoint.ToString());

                    s_server.Teardown();
                    s_server = null;
                }
            }
        }

        /// <summary>
        /// Hands the named data to the server and returns its result. Returns false when no server
        /// exists. This runs without taking s_locker.
        /// </summary>
        static public bool AddData(string fileName, byte[] data)
        {
            bool retValue = false;

            if (s_server != null)
            {
                retValue = s_server.AddData(fileName, data);
            }
            return retValue;
        }

        /// <summary>
        /// Does nothing when no server exists.
        /// </summary>
        static public void RemoveData(string fileName)
        {
            if (s_server != null)
            {
                s_server.RemoveData(fileName);
            }
        }


        // 
        // Private functions
        //

        // Declare the class as private to prevent instantiation
        private TftpServerHelper()
        {
        }

        /// <summary>
        /// Re-raises the server's progress event to this class's subscribers, passing the original
        /// sender. The null check skips raising when nobody is subscribed.
        /// </summary>
        private static void OnSessionProgress(object sender, TftpProgressEventArgs e)
        {
            if (SessionProgress != null)
            {
                SessionProgress(sender, e);
            }
        }

        /// <summary>
        /// Re-raises the server's finished event in the same way, passing the original sender and
        /// arguments unchanged.
        /// </summary>
        private static void OnSessionFinished(object sender, TftpFinishedEventArgs e)
        {
            if (SessionFinished != null)
            {
                SessionFinished(sender, e);
            }
        }
    }
}
