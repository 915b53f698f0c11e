using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

using Ixdalin.CAP.OCP.Data;
using Ixdalin.Omneo.DataTypes;
using Ixdalin.Omneo.HostInterface.Interfaces;
using Ixdalin.Omneo.Helpers;
using Ixdalin.Omneo.Helpers.Tftp;
using Oca.Occ.ControlClasses;
using Oca.Occ.ControlClasses.Agents;
using Oca.Occ.ControlClasses.Workers.BlockMatrix;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.EventSubscription;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Occ.DataTypes.Network;
using Oca.Occ.Proxies.Events;
using Oca.Occ.Proxies.Managers;
using Oca.Occ.Proxies.Managers.Events;
using Oca.Ocf;
using Oca.Ocp1;
using Oca.HostInterface.Interfaces;

using Ocp1ServiceBrowser = Ixdalin.Omneo.HostInterface.Interfaces.OmneoServiceBrowser;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Barista
{
    /// <summary>
    /// Handles the MXE firmware upload for a single device.
    /// </summary>
    public class BaristaFirmwareUploader : BaseClass, IFirmwareImageUploader, IDisposable, IFirmwareUploadManagerUser
    {
        #region Fields

        /// <summary>
        /// Upload states.
        /// </summary>
        private enum UploadState
        {
            Idle,
            Connecting,
            Starting,
            WaitingForStateUpdating,
            WaitingForAllDataSent,
            WaitForStateDisabled,
            Resetting,
            WaitingForResetFinished,
            Finished
        }

        // Object name
        private const string OBJECT_NAME = "MXEFirmwareUploader";

        // Base image file name
        private const string BASE_IMAGE_FILE_NAME = "MXE";

        // Image file name extension
        private const string IMAGE_FILE_NAME_EXTENSION = ".ub";

        // Data sent upload process finished part
        private const double DATA_TRANSPORT_PROGRESS_PART = 80.0;

        // Wait updating timeout in milliseconds
        private const int WAIT_UPDATING_TIME_OUT = 300000;

        // Wait operational timeout in milliseconds
        private const int WAIT_OPERATIONAL_TIME_OUT = 300000;

        // Progress interval
        private const byte PROGRESS_INTERVAL_PERCENTAGE = 5;

        // Connect retry time
        private const int CONNECT_RETRY_DELAY = 10000;

        // Disconnect timeout in milliseconds
        private const int DISCONNECT_TIME_OUT = 30000;

        // Max Shutdown timeout
        private const int MAX_SHUTDOWN_TIMEOUT = 300000;

        // Reset deveice timeout in milliseconds
        private const int RESET_TIME_OUT = 300000;

        // Min reset time in milliseconds
        private const int MIN_RESET_TIME = 30000;

        // Second min reset time in milliseconds
        private const int MIN_RESET_2_TIME = 10000;

        // Max number of connection retries
        private static int MAX_RETRIES_CONNECT = 15;

        // Firmware component handled by this uploader
        private static int BARISTA_FIRMWARE_COMPONENT = 42;

        // Retries while connecting
        private int m_connectRetry = 0;
        /// <summary>
        /// Upload state.
        /// </summary>
        private UploadState m_uploadState = UploadState.Idle;

        private bool m_bTftpProgressDetect = false;

        private bool m_useIpV6;
        private string m_hostOrIpAddress;
        private int m_port;
        private IPAddress m_localIPAddress;
        private bool m_secure;
        private byte[] m_data;

        // TFTP Server in use
        private bool m_bTftpServerInUse;

        //Event to wait until data transfer to the device has finished.
        private AutoResetEvent m_dataTransferFinished = new AutoResetEvent(initialState: false);

        //Event to wait until the device shut down in order to reboot
        private AutoResetEvent m_deviceShuttingDown = new AutoResetEvent(initialState: false);

        // Session ID used to communicate with device
        private OcaSessionID m_ocaSessionID;

        // Image file name
        private string m_imageFileName;

        // Data transfer finished state;
        private TftpFinishedEventArgs.TftpFinishedState m_dataTransferFinishedState;

        // Start wait updating time
        private DateTime m_startWaitUpdatingTime = DateTime.MinValue;

        // Start disconnect time
        private DateTime m_startDisconnectTime = DateTime.MinValue;

        // Start reset time
        private DateTime m_startResetTime = DateTime.MinValue;

        // Start transfer time
        private DateTime m_startTransferTime = DateTime.MinValue;

        // Device Shutdown time
        DateTime m_deviceShutDownTime = DateTime.MinValue;

        /// <summary>
        /// Registered OCA responses.
        /// </summary>
        private List<OcaUint32> m_receivedOcaResponses = new List<OcaUint32>();

        // Start command time
        private DateTime m_startCommandTime = DateTime.MinValue;

        // OCA device manager proxy object
        private OcaDeviceManagerProxy m_ocaDeviceManagerProxy;

        // OCA firmware manager proxy object
        private OcaFirmwareManagerProxy m_ocaFirmwareManagerProxy;

        // OCA event subscription manager object
        private OcaSubscriptionManagerProxy m_ocaSubscriptionManagerProxy;

        // OCA device manager event handler
        private OcaDeviceManagerEventHandler m_ocaDeviceManagerEventHandler = null;

        // OCA Event and method
        private OcaEvent m_ocaEvent = null;
        private OcaMethod m_method = null;

        // Indicates if the process has failed
        private bool m_bFailed;
        private bool m_bFailSafe;

        // Registration type
        private string m_registrationType;

        // Registration domain
        private string m_domainName;

        // The Firmware Upload Client we need to use
        private IFirmwareUploadManager m_firmwareUploadManager;

        // The Resets it will wait after update. After this first reset it moves to the fimrware it has in failsafe. After second reset it can efectively jump to the new firmware
        int m_resetsAfterUpdate = 0;

        // OCA device state
        private OcaDeviceState m_ocaDeviceState;

        #endregion Fields

        #region Public Interface

        /// <summary>
        /// Raised when the status of the firmware upload process changes
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadStatus;

        /// <summary>
        /// Raised when the progress of the firmware upload process changes
        /// </summary>
        public event EventHandler<ProgressEventArgs> UploadProgress;

        /// <summary>
        /// The type of component that can be handled by this uploader.
        /// </summary>
        public OcpComponent ComponentType
        {
            // The component number is cast to OcpComponent. It is also cast to OmneoComponent and
            // OcaComponent elsewhere.
            get
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }

                return (OcpComponent)BARISTA_FIRMWARE_COMPONENT;
            }
        }

        /// <summary>
        /// Gets the maximum number of concurrent firmware uploads that the uploader can handle.
        /// </summary>
        public int MaximumConcurrentUploads
        {
            get
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }

                // Uploads are paced by polling ExecuteUploadStep, with the device doing the work,
                // so many can run at once.
                return TftpServerHelper.MAXIMUM_NUMBER_HANDLERS;
            }
        }

        /// <summary>
        /// Gets or set flag indicating if an IPv4 or IPv6 address is to be used.
        /// </summary>
        public bool UseIpV6
        {
            get
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
                else
                {
                    return m_useIpV6;
                }
            }

            set
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
                else
                {
                    m_useIpV6 = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the target host or IP address.
        /// </summary>
        public string HostOrIpAddress
        {
            get
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
                else
                {
                    return m_hostOrIpAddress;
                }
            }

            set
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
                else
                {
                    m_hostOrIpAddress = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the target TCP port.
        /// </summary>
        public int Port
        {
            get
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
                else
                {
                    return m_port;
                }
            }

            set
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
                else
                {
                    m_port = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the local IP address.
        /// </summary>
        public IPAddress LocalIPAddress
        {
            get
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
                else
                {
                    return m_localIPAddress;
                }
            }

            set
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
                else
                {
                    m_localIPAddress = value;
                }
            }
        }

        /// <summary>
        /// Is the connection secure?
        /// </summary>
        public bool Secure
        {
            get
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
                else
                {
                    return m_secure;
                }
            }

            set
            {
                if (true == Disposed)
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
                else
                {
                    m_secure = value;
                }
            }
        }

        /// <summary>
        /// Sets the data and CRC of the firmware image to be uploaded.
        /// </summary>
        /// <param name="data">Firmware image data.</param>
        /// <param name="crc">CRC of the firmware image.</param>
        public void SetData(byte[] data, int crc)
        {
            if (true == Disposed)
            {
                throw new ObjectDisposedException(OBJECT_NAME);
            }

            // The CRC argument is not stored. Connect fails when no data or empty data is set.
            m_data = data;
        }

        /// <summary>
        /// Executes upload process step.
        /// </summary>
        /// <returns>True if the upload process is not finished; False if the process has finished.</returns>
        public bool ExecuteUploadStep()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(OBJECT_NAME);
            }

            // Each call runs one step of the state machine and may block for up to about 10 s (a
            // connect retry delay).
            bool bStillExecuting = true;

            // A failsafe report can arrive on the discovery thread at any time. Once it has, every
            // step goes straight to Finished and reports failure.
            if (m_bFailSafe)
            {
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Device {0} in failsafe, aborting Barista uploader", HostOrIpAddress);
            }

            switch (m_uploadState)
            {
                case UploadState.Idle:
                    NotifyUploadStatus(FirmwareUploadStatus.Confirmed);
                    // The handler is added here on every run and removed in the Finished branch
                    // below, or at Dispose.
                    OcaCommandHandlerController.Instance.ConnectionLost += OnOcaConnectionLost;
                    if(null != m_firmwareUploadManager)
                    {
                        m_registrationType = m_firmwareUploadManager.GetDeviceRegistrationType(HostOrIpAddress);
                        m_domainName = m_firmwareUploadManager.GetDeviceDomainName(HostOrIpAddress);
                        // This subscription is released in the Finished branch below, or at Dispose.
                        m_firmwareUploadManager.FailsafeDeviceDiscovered += OnFailsafeDeviceDiscovered;
                    }
                    m_uploadState = UploadState.Connecting;
                    break;

                case UploadState.Connecting:
                    Connect();
                    break;

                case UploadState.Starting:
                    Start();
                    break;

                case UploadState.WaitingForStateUpdating:
                    WaitForStateUpdating();
                    break;

                case UploadState.WaitingForAllDataSent:
                    WaitForAllDataSent();
                    break;

                case UploadState.WaitForStateDisabled:
                    WaitForDeviceShutdown();
                    break;

                case UploadState.Resetting:
                    Reset();
                    break;

                case UploadState.WaitingForResetFinished:
                    WaitForResetFinished();
                    break;

                case UploadState.Finished:
                    if(null != m_firmwareUploadManager )
                        m_firmwareUploadManager.FailsafeDeviceDiscovered -= OnFailsafeDeviceDiscovered;
                    OcaCommandHandlerController.Instance.ConnectionLost -= OnOcaConnectionLost;
                    Finish();
                    bStillExecuting = false;
                    break;
            }

            return bStillExecuting;
        }

        public void SetFirmwareUploadManager(IFirmwareUploadManager firmwareUploadManager)
        {
            m_firmwareUploadManager = firmwareUploadManager;
        }

        #endregion

        #region Private Methods

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The proxies are released whether or not Finish has run. The two wait handles are
                // closed here only.
                if(false == Disposed)
                {
                    // Before Finish, the TFTP server use, the session and the handlers that would
                    // call into the disposed uploader are released here.
                    if (m_bTftpServerInUse)
                    {
                        TftpServerHelper.RemoveData(m_imageFileName);
                        TftpServerHelper.SessionFinished -= OnSessionFinished;
                        TftpServerHelper.SessionProgress -= OnSessionProgress;
                        TftpServerHelper.StopUsingServer();
                    }
                    if (OcaSessionID.Invalid != m_ocaSessionID)
                    {
                        OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                        m_ocaSessionID = OcaSessionID.Invalid;
                    }
                    OcaCommandHandlerController.Instance.ConnectionLost -= OnOcaConnectionLost;
                    if (null != m_firmwareUploadManager)
                    {
                        m_firmwareUploadManager.FailsafeDeviceDiscovered -= OnFailsafeDeviceDiscovered;
                    }

                    if (null != m_ocaDeviceManagerEventHandler)
                    {
                        m_ocaDeviceManagerEventHandler.Dispose();
                    }
                    
                    if(null != m_ocaDeviceManagerProxy)
                    {
                        m_ocaDeviceManagerProxy.Dispose();
                    }
                    
                    if(null != m_ocaSubscriptionManagerProxy)
                    {
                        m_ocaSubscriptionManagerProxy.Dispose();
                    }

                    if (null != m_ocaFirmwareManagerProxy)
                    {
                        m_ocaFirmwareManagerProxy.Dispose();
                    }

                    m_dataTransferFinished.Close();
                    m_deviceShuttingDown.Close();

                    m_ocaDeviceManagerEventHandler = null;
                    m_ocaDeviceManagerProxy = null;
                    m_ocaSubscriptionManagerProxy = null;
                    m_ocaFirmwareManagerProxy = null;
                }
            }
            finally
            {
                // Base class dispose
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Connects to the device.
        /// </summary>
        private void Connect()
        {
            bool bConnectOk = true;

            //Check if there is an image to upload
            if ((null == m_data) || (0 == m_data.Length))
            {
                OcfHostInterface.LogWarning("No data to be sent to {0}:{1} for component {2}", HostOrIpAddress, Port, (OmneoComponent)ComponentType);
                bConnectOk = false;
            }

            if (bConnectOk)
            {
                // Only the OCA and secure-OCA registration types are supported. Any other type is
                // treated as a failed connect and retried like any other failure.
                if ((FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                 || (FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
                {
                    //Create OCP1 connection
                    OcfHostInterface.LogInfo("Trying to make a{0} connection to {1}:{2} retry {3}", Secure ? " secure" : "n insecure", HostOrIpAddress, Port, m_connectRetry);
                    m_ocaSessionID = OcaSessionID.Invalid;

                    string identity = OmneoHostInterface.DefaultPskIdentity;
                    if(null != m_firmwareUploadManager)
                    {
                        identity = m_firmwareUploadManager.PskIdentity;
                    }
                    else
                    {
                        OcfHostInterface.LogWarning("Firmware manager == NULL");
                    }

                    OcaConnectParameters connectParameters = new Ocp1ConnectParameters( 
                                new OcaString(HostOrIpAddress), 
                                (OcaUint16)Port, 
                                SocketNetworkProtocolType.TCP, 
                                null, 
                                new OcaString(HostOrIpAddress), m_secure, new OcaString(identity));
                    m_ocaSessionID = OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO, connectParameters);
                    // A fixed 1 s pause follows every connect attempt, whatever the result.
                    Thread.Sleep(1000);

                    if (m_ocaSessionID != OcaSessionID.Invalid)
                    {
                        OcfHostInterface.LogInfo("Connected to {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocaSessionID);
                        m_ocaDeviceState = 0;

                        //Get the device state
                        m_ocaDeviceManagerProxy = new OcaDeviceManagerProxy(m_ocaSessionID);

                        OcaDeviceState state;
                        OcaStatus status = m_ocaDeviceManagerProxy.GetState(out state);
                        if (status == OcaStatus.OK)
                        {
                            OcfHostInterface.LogInfo("Device state {0} - {1}:{2}", state, HostOrIpAddress, Port);
                            m_ocaDeviceState = state;
                        }
                        else
                        {
                            OcfHostInterface.LogInfo("Device state failed rc={0} - {1}:{2}", status, HostOrIpAddress, Port);
                            bConnectOk = false;
                        }
                        // The proxy is dropped and the session closed if the state query fails, so
                        // the next retry creates new ones.
                        if (!bConnectOk)
                        {
                            //Dispose of device manager proxy
                            m_ocaDeviceManagerProxy.Dispose();
                            m_ocaDeviceManagerProxy = null;
                            OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                            m_ocaSessionID = OcaSessionID.Invalid;
                        }
                    }
                    else
                    {
                        bConnectOk = false;
                    }
                }
                else
                {
                    OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", m_registrationType, HostOrIpAddress, Port);
                    bConnectOk = false;
                }
            }

            if (bConnectOk)
            {
                // The retry counter is reset so a later connect gets the full retry count.
                m_connectRetry = 0;
                m_uploadState = UploadState.Starting;
            }
            else
            {
                // Up to 15 retries, 10 s apart, roughly 150 s plus the connect time, before the
                // upload fails.
                if (m_connectRetry < MAX_RETRIES_CONNECT)
                {
                    //Retry
                    m_connectRetry++;
                    OcfHostInterface.LogError("Wait {0}ms for next connect attempt {1} on {2}:{3}", CONNECT_RETRY_DELAY, m_connectRetry, HostOrIpAddress, Port);
                    Thread.Sleep(CONNECT_RETRY_DELAY);
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                }
            }
        }

        /// <summary>
        /// Starts firmware upload to the device.
        /// </summary>
        private void Start()
        {
            if ((FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
             || (FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                bool bStarted;

                //Create TFTP file server
                bStarted = TftpServerHelper.StartUsingServer(m_localIPAddress, PROGRESS_INTERVAL_PERCENTAGE);

                //Set event handlers
                if (bStarted)
                {
                    TftpServerHelper.SessionProgress += OnSessionProgress;
                    TftpServerHelper.SessionFinished += OnSessionFinished;
                    m_bTftpServerInUse = true;
                }
                else
                {
                    OcfHostInterface.LogError("Uploading could not be started for {0} on {1}:{2}. TFTP server not available.", (OmneoComponent)ComponentType, HostOrIpAddress, Port);
                }

                //Register the file with the server
                if (bStarted)
                {
                    m_imageFileName = string.Format("{0}{1}{2}", BASE_IMAGE_FILE_NAME, HostOrIpAddress.Replace('.', '_').Replace(':', '_'), IMAGE_FILE_NAME_EXTENSION).ToLowerInvariant();

                    bStarted = TftpServerHelper.AddData(m_imageFileName, m_data);
                    OcfHostInterface.LogInfo("Registered file '{0}' in TFTP server", m_imageFileName);
                }

                //Start upload
                if (bStarted)
                {
                    //Create OCA firmware manager proxy
                    m_ocaFirmwareManagerProxy = new OcaFirmwareManagerProxy(m_ocaSessionID);

                    //Start firmware transfer
                    OcfHostInterface.LogInfo("Starting {0} upload to {1}:{2}", (OmneoComponent)ComponentType, HostOrIpAddress, Port);

                    OcaUint16 port = (OcaUint16)TftpServerHelper.ServerEndPoint.Port;
                    OcaString address = new OcaString(TftpServerHelper.ServerEndPoint.Address.ToString());
                    Ocp1NetworkAddress destAddress = new Ocp1NetworkAddress(address, port);

                    OcaString name = new OcaString(m_imageFileName);

                    // Lock updater 
                    OcaStatus status = m_ocaFirmwareManagerProxy.Lock();
                    if (status == OcaStatus.OK)
                    {
                        // Begin PCU
                        status = m_ocaFirmwareManagerProxy.BeginPassiveComponentUpdate((OcaComponent)ComponentType, destAddress, name);
                    }
                    else
                    {
                        bStarted = false;
                        OcfHostInterface.LogError("Uploading could not be started for {0} on {1}:{2}. FirmwareManager locked by other controller", (OmneoComponent)ComponentType, HostOrIpAddress, Port, status);
                    }
                    if (status != OcaStatus.OK)
                    {
                        bStarted = false;
                        OcfHostInterface.LogError("Uploading could not be started for {0} on {1}:{2}. Start request return code {3}", (OmneoComponent)ComponentType, HostOrIpAddress, Port, status);
                    }
                }

                //Clean and go next
                if (bStarted)
                {
                    // The firmware manager proxy is no longer needed once the transfer has
                    // started. The device pulls the image from the TFTP server.
                    if (null != m_ocaFirmwareManagerProxy)
                    {
                        m_ocaFirmwareManagerProxy.Dispose();
                        m_ocaFirmwareManagerProxy = null;
                    }
                    m_uploadState = UploadState.WaitingForStateUpdating;
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                }
            }
            else
            {
                OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", m_registrationType, HostOrIpAddress, Port);
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        private void OnOcaDeviceManagerStateChanged(object sender, OcaDeviceManagerStateChangedEventArgs e)
        {
            OcfHostInterface.LogInfo("OCA State change event received from {0} for session {1} state {2}", HostOrIpAddress, e.SessionID, e.DeviceState);
            if (m_ocaSessionID == e.SessionID)
            {
                m_ocaDeviceState = e.DeviceState;
                // The shutdown signal is sent while waiting for the end of the transfer or for the
                // shutdown. A Shutdown state seen in any other phase is only stored.
                if (((UploadState.WaitForStateDisabled == m_uploadState) || (UploadState.WaitingForAllDataSent == m_uploadState)) && m_ocaDeviceState.HasFlag(OcaDeviceState.Shutdown))
                {
                    if (!m_deviceShuttingDown.Set())
                    {
                        OcfHostInterface.LogInfo("The device shutting down event could not be signalled");
                    }
                }
            }
            else
            {
                // Events that arrive while no session is open, such as between reboots, are not
                // logged.
                if (OcaSessionID.Invalid != m_ocaSessionID)
                {
                    OcfHostInterface.LogWarning("OCA State change received from {0} for session {1} where {2} expected", HostOrIpAddress, e.SessionID, m_ocaSessionID);
                }
            }
        }

        private void WaitForStateUpdating()
        {
            if (DateTime.MinValue == m_startWaitUpdatingTime)
            {
                m_startWaitUpdatingTime = DateTime.Now;
            }
            DateTime currentTime = DateTime.Now;

            if ((currentTime - m_startWaitUpdatingTime).TotalMilliseconds <= WAIT_UPDATING_TIME_OUT)
            {
                // The device counts as updating once its first TFTP request for this image is
                // seen. Only then is the subscription to device manager property changes made, so
                // the Shutdown state is caught before the reboot.
                if (m_bTftpProgressDetect)
                {
                    m_ocaDeviceState = 0;

                    // Create event handlers
                    m_ocaDeviceManagerEventHandler = new OcaDeviceManagerEventHandler(OcaBlock.GetNewObjectNumber(), false, new OcaString("DeviceManagerEventHandler"));
                    OcaBlock.RootBlock.AddObject(m_ocaDeviceManagerEventHandler);
                    m_ocaDeviceManagerEventHandler.StateChanged += OnOcaDeviceManagerStateChanged;

                    // Create event subscription manager proxy
                    m_ocaSubscriptionManagerProxy = new OcaSubscriptionManagerProxy(m_ocaSessionID);
                    
                    // Destination event method
                    m_method = new OcaMethod(m_ocaDeviceManagerEventHandler.ObjectNumber, OcaEventHandler.OnEventMethodID);
                    
                    // Event
                    m_ocaEvent = new OcaEvent(m_ocaDeviceManagerProxy.TargetONo, OcaRootEventHandler.PropertyChangedEventID);
                    
                    // Subscribe to event from device manager to monitor reboot
                    OcaStatus status = m_ocaSubscriptionManagerProxy.AddSubscription(m_ocaEvent, m_method, new OcaBlob(new OcaUint8[0]), OcaNotificationDeliveryMode.RELIABLE, new Ocp1NetworkAddress(new OcaString(""), (OcaUint16)0));

                    // Change state
                    m_uploadState = UploadState.WaitingForAllDataSent;

                    OcfHostInterface.LogInfo("Tftp session in progress {0} on {1}:{2}", (OmneoComponent)ComponentType, HostOrIpAddress, Port);
                }
                else
                {
                    // Polls every 500 ms (300000 / 600) until the 5-minute WAIT_UPDATING_TIME_OUT
                    // runs out.
                    Thread.Sleep(WAIT_UPDATING_TIME_OUT / 600);
                }
            }
            else
            {
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Device not in updating state to upload {0} on {1}:{2}, state is {3} for session {4}", (OmneoComponent)ComponentType, HostOrIpAddress, Port, m_ocaDeviceState, m_ocaSessionID);
            }
        }

        /// <summary>
        /// Waits until all data for upload process is sent.
        /// </summary>
        private void WaitForAllDataSent()
        {
            if (DateTime.MinValue == m_startTransferTime)
            {
                m_startTransferTime = DateTime.Now;
            }

            DateTime currentTime = DateTime.Now;
            double msecs = (currentTime - m_startTransferTime).TotalMilliseconds;
            if (msecs <= WAIT_OPERATIONAL_TIME_OUT)
            {
                //Wait for all data is sent
                if (m_dataTransferFinished.WaitOne(1000))
                {
                    if (TftpFinishedEventArgs.TftpFinishedState.DataCompleted== m_dataTransferFinishedState)
                    {
                        //Wait for all data is sent to the device
                        OcfHostInterface.LogInfo("Sending data finished to upload {0} on {1}:{2}", (OmneoComponent)ComponentType, HostOrIpAddress, Port);
                        
                        // Change state to waiting for device disable
                        m_uploadState = UploadState.WaitForStateDisabled;
                    }
                    else
                    {
                        //Device upload failed
                        m_bFailed = true;
                        m_uploadState = UploadState.Finished;
                        OcfHostInterface.LogError("Sending data finished to upload {0} on {1}:{2} with error code {3}", (OmneoComponent)ComponentType, HostOrIpAddress, Port, m_dataTransferFinishedState);
                    }
                }
            }
            else
            {
                //Device upload failed
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Data not sent in time to upload {0} on {1}:{2}", (OmneoComponent)ComponentType, HostOrIpAddress, Port);
            }
        }

        /// <summary>
        /// Waits for the device state to enter disabled state before the reboot
        /// </summary>
        private void WaitForDeviceShutdown()
        {
            if (DateTime.MinValue == m_deviceShutDownTime)
            {
                m_deviceShutDownTime = DateTime.Now;
            }

            DateTime currentTime = DateTime.Now;
            double msecs = (currentTime - m_deviceShutDownTime).TotalMilliseconds;

            if (msecs <= MAX_SHUTDOWN_TIMEOUT)
            {
                //Wait for the device to close 
                if (m_deviceShuttingDown.WaitOne(1000))
                {
                    // The stored state is checked again after the wait, so a stale signal does not
                    // move the state on without Shutdown being set.
                    if (m_ocaDeviceState.HasFlag(OcaDeviceState.Shutdown))
                    {
                        //Disable for a few seconds in order to download into the flash
                        m_uploadState = UploadState.Resetting;
                    }
                }
            }
            else
            {
                //Device upload failed
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Timeout waiting for Device Shutdown for {0} on {1}:{2}", (OmneoComponent)ComponentType, HostOrIpAddress, Port);
            }
        }

        /// <summary>
        /// Resets the device.
        /// </summary>
        private void Reset()
        {
            if (null != m_ocaFirmwareManagerProxy)
            {
                OcfHostInterface.LogInfo("Resetting device on {0}:{1}", HostOrIpAddress, Port);
            }

            if (null != m_ocaFirmwareManagerProxy)
            {
                m_ocaFirmwareManagerProxy.Dispose();
                m_ocaFirmwareManagerProxy = null;
            }

            if (null != m_ocaDeviceManagerProxy)
            {
                m_ocaDeviceManagerProxy.Dispose();
                m_ocaDeviceManagerProxy = null;
            }

            //Disconnect
            if (OcaSessionID.Invalid != m_ocaSessionID)
            {
                OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                OcfHostInterface.LogInfo("Disconnected from device on {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocaSessionID);
                m_ocaSessionID = OcaSessionID.Invalid;
            }

            if ((FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
             || (FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                //Wait for reset
                m_uploadState = UploadState.WaitingForResetFinished;
                if (null != m_firmwareUploadManager)
                {
                    // Only for this registration type is the service asked to be reconfirmed, so
                    // that discovery drops the entry and sees the device again after it reboots.
                    if ("_ocp-updt._tcp." == m_registrationType)
                    {
                        m_firmwareUploadManager.ReconfirmService(HostOrIpAddress, "_ocp-updt._tcp.", m_domainName);
                    }
                }
            }
            else
            {
                //Device rebooting not possible
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Unknown registration type {0} during Reset on {1}:{2}", m_registrationType, HostOrIpAddress, Port);
            }
        }

        /// <summary>
        /// Waits until the reset process is finished.
        /// </summary>
        private void WaitForResetFinished()
        {
            if (DateTime.MinValue == m_startResetTime)
            {
                m_startResetTime = DateTime.Now;
            }

            DateTime currentTime = DateTime.Now;
            double msecs = (currentTime - m_startResetTime).TotalMilliseconds;
            if (msecs <= RESET_TIME_OUT)
            {
                //Notify progress while waiting
                if (msecs <= (0 == m_resetsAfterUpdate ? MIN_RESET_TIME : MIN_RESET_2_TIME))
                {
                    NotifyUploadProgress(ProgressCalculator.CalculateAsymptoticProgress(DATA_TRANSPORT_PROGRESS_PART, 100.0 - DATA_TRANSPORT_PROGRESS_PART, msecs, RESET_TIME_OUT));
                }
                else
                {
                    //Check we are on failsafe now.
                    if("_dante-safe._udp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Finished;
                        OcfHostInterface.LogError("Device on {0}:{1} did not start correctly.", HostOrIpAddress, Port);
                        m_resetsAfterUpdate = 0;
                    }
                    else
                    {
                        //Connect again
                        OcfHostInterface.LogInfo("Trying to make a new {0} connection to {1}:{2}", m_secure ? "secure" : "insecure", HostOrIpAddress, Port);
                        Ocp1ServiceBrowser ocp1ServiceBrowser = null;

                        string identity = OmneoHostInterface.DefaultPskIdentity;
                        if(null != m_firmwareUploadManager)
                        {
                            ocp1ServiceBrowser = m_firmwareUploadManager.GetServiceBrowser(m_registrationType, m_domainName) as Ocp1ServiceBrowser;
                            identity = m_firmwareUploadManager.PskIdentity;
                        }
                        else
                        {
                            OcfHostInterface.LogWarning("Firmware manager == NULL");
                        }

                        OcaConnectParameters connectParameters = new Ocp1ConnectParameters( 
                                    new OcaString(HostOrIpAddress), 
                                    (OcaUint16)Port, 
                                    SocketNetworkProtocolType.TCP, 
                                    ocp1ServiceBrowser, 
                                    new OcaString(HostOrIpAddress), m_secure, new OcaString(identity));
                        m_ocaSessionID = OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO, connectParameters);
                        Thread.Sleep(1000);

                        OcaSessionID ocaSessionIDNewAttempt = m_ocaSessionID;
                        if (OcaSessionID.Invalid == ocaSessionIDNewAttempt)
                        {
                            // The fallback tries the same connection under another hostname. It
                            // returns false at once for an empty name. It can change Port and
                            // overwrites m_ocaSessionID and connectParameters, which the outer
                            // code has captured.
                            Func<string, bool> tryConnect = delegate (string newHostName)
                            {
                                if (newHostName.Length == 0) return false;
                                ushort newPort = m_firmwareUploadManager.GetDevicePort(newHostName);
                                
                                // If the port has changed, update.
                                if (newPort != this.Port)
                                {
                                    OcfHostInterface.LogInfo("Device {0} detected a port change from port {1} to port {2}", newHostName, this.Port, newPort);
                                    this.Port = newPort;
                                }

                                // This can enable updated firmware connectivity with older firmware that doesnt support hostname change after the second reboot.
                                connectParameters = new Ocp1ConnectParameters( 
                                    new OcaString(newHostName), 
                                    (OcaUint16)this.Port, 
                                    SocketNetworkProtocolType.TCP, null, 
                                    new OcaString(newHostName), m_secure, new OcaString(identity));
                                m_ocaSessionID = OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO, connectParameters);
                                bool conSuccess = (m_ocaSessionID != OcaSessionID.Invalid);
                                if(conSuccess) OcfHostInterface.LogWarning("Hostname Changed from '{0}' to '{1}'", HostOrIpAddress, newHostName);
                                return conSuccess;                            
                            };

                            // Every pair of distinct prefixes is tried where the current hostname
                            // starts with the first one, matched without regard to case. Replace
                            // itself is case-sensitive, so a name whose prefix differs only in
                            // case is not changed by it. After a success the name is reassigned,
                            // its session is taken as this step's attempt, and no pair is tried
                            // after it.
                            List<string> devicePrfx = new List<string>() { "mxe_", "MXE-", "barista_" };
                            foreach (var currPrfx in devicePrfx)
                            {
                                foreach (var newPrfx in devicePrfx)
                                {
                                    if (OcaSessionID.Invalid == ocaSessionIDNewAttempt && HostOrIpAddress.ToLower().StartsWith(currPrfx.ToLower()) && currPrfx != newPrfx)
                                    {
                                        string newHstName = HostOrIpAddress.Replace(currPrfx, newPrfx);
                                        if (tryConnect(newHstName))
                                        {
                                            HostOrIpAddress = newHstName;
                                            ocaSessionIDNewAttempt = m_ocaSessionID;
                                            break;
                                        }

                                    }
                                }
                            }
                        }

                        // This tests the first connect attempt, or the session that the hostname
                        // fallback above opened.
                        if (OcaSessionID.Invalid != ocaSessionIDNewAttempt)
                        {
                            OcfHostInterface.LogInfo("Connected to {0}:{1} after reset (session = {2})", HostOrIpAddress, Port, m_ocaSessionID);

                            m_ocaDeviceManagerProxy = new OcaDeviceManagerProxy(ocaSessionIDNewAttempt);

                            OcaDeviceState state;
                            OcaStatus status = m_ocaDeviceManagerProxy.GetState(out state);

                            // The device counts as up only if the query succeeds, at least one of
                            // Operational, Ok or Shutdown is set, and SafeMode is clear. Any other
                            // result leaves the state unchanged, so the next step reconnects again
                            // until RESET_TIME_OUT runs out.
                            if (OcaStatus.OK ==  status 
                                && (state.HasFlag(OcaDeviceState.Operational) || state.HasFlag(OcaDeviceState.Ok) || state.HasFlag(OcaDeviceState.Shutdown)) // Any of these are Ok
                                && !state.HasFlag(OcaDeviceState.SafeMode))
                            {
                                // Limit to two times but allow time for the reboot (which can be slow on MXE devices)
                                if(0 == m_resetsAfterUpdate ) 
                                {
                                    m_startResetTime = DateTime.MinValue;
                                    m_uploadState = UploadState.WaitingForResetFinished;
                                    m_resetsAfterUpdate++;
                                    OcfHostInterface.LogWarning("Device on {0}:{1} restarted correctly for for the first time, it may reboot again...", HostOrIpAddress, Port);
                                }
                                else
                                {
                                    m_uploadState = UploadState.Finished;
                                    OcfHostInterface.LogInfo("Device on {0}:{1} restarted correctly for the second time", HostOrIpAddress, Port);
                                    m_resetsAfterUpdate = 0;
                                }
                            }

                            // Dispose of device manager proxy
                            m_ocaDeviceManagerProxy.Dispose();
                            m_ocaDeviceManagerProxy = null;

                            OcaCommandHandlerController.Instance.Disconnect(ocaSessionIDNewAttempt);
                            OcfHostInterface.LogInfo("Disconnected from device on {0}:{1} (session = {2})", HostOrIpAddress, Port, ocaSessionIDNewAttempt);
                            m_ocaSessionID = OcaSessionID.Invalid;
                        }
                        else if (null != m_firmwareUploadManager)
                        {
                            // After a failed reconnect, the device port is looked up again so the
                            // next step connects to the port now advertised.
                            ushort port = m_firmwareUploadManager.GetDevicePort(m_hostOrIpAddress);

                            // If the port has changed, update.
                            if (port != this.Port)
                            {
                                OcfHostInterface.LogInfo("Device {0} detected a port change from port {1} to port {2}", HostOrIpAddress, this.Port, port);
                                this.Port = port;
                            }
                        }
                    }
                }
            }
            else
            {
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Could not reconnect after upload {0} during WaitForResetFinished on {1}:{2}", (OmneoComponent)ComponentType, HostOrIpAddress, Port);
                m_resetsAfterUpdate = 0;
            }
        }

        /// <summary>
        /// Finishes firmware upload process.
        /// </summary>
        private void Finish()
        {
            OcfHostInterface.LogInfo("Finish uploading {0} on {1}:{2}.", (OmneoComponent)ComponentType, HostOrIpAddress, Port);

            //Unregistrate uploaded file
            if (null != m_imageFileName)
            {
                //Remove file from TFTP server
                TftpServerHelper.RemoveData(m_imageFileName);
                OcfHostInterface.LogInfo("Removed file '{0}' from TFTP server", m_imageFileName);
            }

            //Delete TFTP server
            if (m_bTftpServerInUse)
            {
                TftpServerHelper.SessionFinished -= OnSessionFinished;
                TftpServerHelper.SessionProgress -= OnSessionProgress;
                TftpServerHelper.StopUsingServer();
                m_bTftpServerInUse = false;
            }

            //Dispose of device manager proxy
            if (null != m_ocaDeviceManagerProxy)
            {
                m_ocaDeviceManagerProxy.Dispose();
                m_ocaDeviceManagerProxy = null;
            }

            //Dispose of firmware manager proxy
            if (null != m_ocaFirmwareManagerProxy)
            {
                m_ocaFirmwareManagerProxy.Dispose();
                m_ocaFirmwareManagerProxy = null;
            }

            // Destroy event handlers (if created)
            if (null != m_ocaDeviceManagerEventHandler)
            {
                // Remove event handlers from root object
                OcaBlock.RootBlock.RemoveObject(m_ocaDeviceManagerEventHandler.ObjectNumber);

                // Drop event handlers
                m_ocaDeviceManagerEventHandler.StateChanged -= OnOcaDeviceManagerStateChanged;
                m_ocaDeviceManagerEventHandler.Dispose();
                m_ocaDeviceManagerEventHandler = null;
            }

            // Remove event subscription (if created)
            if (null != m_ocaSubscriptionManagerProxy)
            {
                // The subscription can only be removed on a live session. After the reboots the
                // session is usually already invalid, and the proxy is then only disposed.
                if (OcaSessionID.Invalid != m_ocaSessionID)
                {
                    m_ocaSubscriptionManagerProxy.RemoveSubscription(m_ocaEvent, m_method);
                }

                // Dispose of the event subscription manager proxy
                m_ocaSubscriptionManagerProxy.Dispose();
                m_ocaSubscriptionManagerProxy = null;
            }

            //Disconnect
            if (OcaSessionID.Invalid != m_ocaSessionID)
            {
                OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                OcfHostInterface.LogInfo("Disconnected from {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocaSessionID);
                m_ocaSessionID = OcaSessionID.Invalid;
            }

            //Notify result
            if (m_bFailed)
            {
                NotifyUploadStatus(FirmwareUploadStatus.Failed);
            }
            else
            {
                NotifyUploadStatus(FirmwareUploadStatus.Success);
                // Progress is forced to 100 only on success.
                NotifyUploadProgress(100.0);
            }
        }

        /// <summary>
        /// Notifies new upload status via event.
        /// </summary>
        /// <param name="status">New upload status.</param>
        private void NotifyUploadStatus(FirmwareUploadStatus status)
        {
            if (null != UploadStatus)
            {
                UploadStatus(this, new UploadEventArgs(ComponentType, HostOrIpAddress, Port, status));
            }
        }

        /// <summary>
        /// Notifies new upload progress via event.
        /// </summary>
        /// <param name="progress"></param>
        private void NotifyUploadProgress(double progress)
        {
            if (null != UploadProgress)
            {
                UploadProgress(this, new ProgressEventArgs(ComponentType, HostOrIpAddress, Port, progress));
            }
        }

        /// <summary>
        /// Called when a new TFTP session process is notified.
        /// </summary>
        /// <param name="sender">Service that notified session progress.</param>
        /// <param name="e">Event parameters.</param>
        private void OnSessionProgress(object sender, TftpProgressEventArgs e)
        {
            //Check if the event is addressed to this uploader
            if (e.FileName.Equals(m_imageFileName, StringComparison.OrdinalIgnoreCase))
            {
                // Set the TFTP Progress at the first call (for this uploader).
                if(!m_bTftpProgressDetect)
                {
                    m_bTftpProgressDetect = true;
                }

                //Notify data transfer process progress
                NotifyUploadProgress(ProgressCalculator.CalculateProgress(0.0, DATA_TRANSPORT_PROGRESS_PART, e.Progress, 100.0));

                // Duplicated DataInternal=100 valus is a very ugly hack to act like the DataCompleted where that does not happen.
                // A progress of exactly 100 is treated as a finished transfer, because the
                // completion event is not always raised. The finished event can therefore arrive
                // twice. It is an AutoResetEvent, so a second Set only leaves it signalled until
                // the next WaitOne.
                if (100 == e.Progress)
                {
                    OcfHostInterface.LogInfo("File transfer 100% {0}", m_imageFileName);
                    OnSessionFinished(sender, new TftpFinishedEventArgs(e.Host, e.Port, e.FileName, TftpFinishedEventArgs.TftpFinishedState.DataCompleted));
                }

            }
        }

        /// <summary>
        /// Called when a new TFTP session process is notified.
        /// </summary>
        /// <param name="sender">Service that notified session progress.</param>
        /// <param name="e">Event parameters.</param>
        private void OnSessionFinished(object sender, TftpFinishedEventArgs e)
        {
            // The match here is ordinal and case-sensitive, while OnSessionProgress matches
            // without regard to case. The registered name is lower-case.
            if (e.FileName.Equals(m_imageFileName))
            {
                m_dataTransferFinishedState = e.State;
                if (!m_dataTransferFinished.Set())
                {
                    OcfHostInterface.LogInfo("The data transfer finished event could not be signalled");
                }
            }
        }

        /// <summary>
        /// Called when discoverer device event has been detected
        /// </summary>
        /// <param name="sender">Object that notifies the event.</param>
        /// <param name="e">Event parameters.</param>
        private void OnFailsafeDeviceDiscovered(object sender, DiscoveredDeviceEventArgs e)
        {
            if (e.Added)
            {
                if (e.HostName == HostOrIpAddress)
                {
                    m_bFailSafe = true;
                }
            }
        }

        /// <summary>
        /// Called when OCA connection is closed
        /// </summary>
        /// <param name="sender">Object that notifies the event.</param>
        /// <param name="e">Event parameters.</param>
        private void OnOcaConnectionLost(object sender, ConnectionLostEventArgs e)
        {
            // Only this uploader's own session is dropped. Later steps see Invalid and act
            // accordingly.
            if (m_ocaSessionID == e.SessionID)
            {
                OcfHostInterface.LogInfo("OCA connection lost for {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocaSessionID);
                OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                m_ocaSessionID = OcaSessionID.Invalid;
            }
        }

        #endregion
    }
}
