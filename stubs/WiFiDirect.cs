// Stand-in for the Windows Runtime's Wi-Fi Direct radio (Windows.Devices.WiFiDirect and the types it uses),
// with only the members this project calls. A started publisher shows its "Microsoft Wi-Fi Direct Virtual
// Adapter" and that adapter's HNet entry in the WMI stand-in until it stops or the machine suspends.
using System;
using System.Collections.Generic;
using System.Management;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Security.Credentials;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Security.Credentials
{
    public class PasswordCredential
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        public string Name { get; internal set; }
    }
}

namespace Windows.Devices.WiFiDirect
{
    public enum WiFiDirectAdvertisementListenStateDiscoverability
    {
        None,
        Normal,
        Intensive
    }

    public enum WiFiDirectAdvertisementPublisherStatus
    {
        Created,
        Started,
        Stopped,
        Aborted
    }

    public class WiFiDirectLegacySettings
    {
        public WiFiDirectLegacySettings()
        {
            Passphrase = new PasswordCredential();
        }

        public bool IsEnabled { get; set; }
        public string Ssid { get; set; }
        public PasswordCredential Passphrase { get; set; }
    }

    public class WiFiDirectAdvertisement
    {
        public WiFiDirectAdvertisement()
        {
            LegacySettings = new WiFiDirectLegacySettings();
        }

        public bool IsAutonomousGroupOwnerEnabled { get; set; }
        public WiFiDirectAdvertisementListenStateDiscoverability ListenStateDiscoverability { get; set; }
        public WiFiDirectLegacySettings LegacySettings { get; private set; }
    }

    public class WiFiDirectAdvertisementPublisher
    {
        private ManagementObject _Adapter;
        private ManagementObject _Connection;
        private ManagementEventWatcher _PowerWatcher;
        private static int _LastIndex = 100;

        public WiFiDirectAdvertisementPublisher()
        {
            Advertisement = new WiFiDirectAdvertisement();
            Status = WiFiDirectAdvertisementPublisherStatus.Created;
        }

        public WiFiDirectAdvertisement Advertisement { get; private set; }
        /// <summary>
        /// Status changes raise no StatusChanged event in this stub, unlike the Windows Runtime
        /// publisher.
        /// </summary>
        public WiFiDirectAdvertisementPublisherStatus Status { get; private set; }

        public void Start()
        {
            WiFiDirectLegacySettings settings = Advertisement.LegacySettings;
            int ssidLength = (settings.Ssid ?? "").Length;
            int passwordLength = (settings.Passphrase.Password ?? "").Length;
            if (!settings.IsEnabled || ssidLength < 1 || ssidLength > 32 || passwordLength < 8 || passwordLength > 63)
            {
                Status = WiFiDirectAdvertisementPublisherStatus.Aborted;
                return;
            }
            string guid = Guid.NewGuid().ToString("B").ToUpper();
            _Adapter = new ManagementClass(@"\\.\ROOT\StandardCimv2:MSFT_NetAdapter").CreateInstance();
            _Adapter["InterfaceGuid"] = guid;
            _Adapter["InterfaceDescription"] = "Microsoft Wi-Fi Direct Virtual Adapter";
            _Adapter["InterfaceIndex"] = System.Threading.Interlocked.Increment(ref _LastIndex);
            _Adapter["NdisPhysicalMedium"] = 9;
            _Adapter["MediaConnectState"] = 1;
            _Adapter["State"] = 2;
            _Adapter.Put();
            _Connection = new ManagementClass(@"\\.\ROOT\Microsoft\HomeNet:HNet_ConnectionProperties").CreateInstance();
            _Connection["Connection"] = "HNet_Connection.Guid=\"" + guid + "\"";
            _Connection["IsIcsPublic"] = false;
            _Connection["IsIcsPrivate"] = false;
            _Connection.Put();
            _PowerWatcher = new ManagementEventWatcher(new WqlEventQuery("Win32_PowerManagementEvent"));
            _PowerWatcher.EventArrived += (sender, e) =>
            {
                if (Convert.ToInt32(e.NewEvent["EventType"]) == 4)
                {
                    Stop();
                }
            };
            _PowerWatcher.Start();
            Status = WiFiDirectAdvertisementPublisherStatus.Started;
        }

        public void Stop()
        {
            if (null != _PowerWatcher)
            {
                _PowerWatcher.Stop();
                _Adapter.Delete();
                _Connection.Delete();
                _PowerWatcher = null;
            }
            Status = WiFiDirectAdvertisementPublisherStatus.Stopped;
        }
    }

    public class WiFiDirectConnectionRequest
    {
        public DeviceInformation DeviceInformation { get; internal set; }
    }

    public class WiFiDirectConnectionRequestedEventArgs
    {
        private readonly WiFiDirectConnectionRequest _Request;

        internal WiFiDirectConnectionRequestedEventArgs(WiFiDirectConnectionRequest request)
        {
            _Request = request;
        }

        public WiFiDirectConnectionRequest GetConnectionRequest()
        {
            return _Request;
        }
    }

    public class WiFiDirectConnectionListener
    {
        private static readonly List<WiFiDirectConnectionListener> _Listeners = new List<WiFiDirectConnectionListener>();

        public WiFiDirectConnectionListener()
        {
            lock (_Listeners)
            {
                _Listeners.Add(this);
            }
        }

        public event TypedEventHandler<WiFiDirectConnectionListener, WiFiDirectConnectionRequestedEventArgs> ConnectionRequested;

        /// <summary>
        /// simulates a peer: raises ConnectionRequested on every listener, with the peer's DeviceInformation.Name
        /// </summary>
        public static void RaiseConnectionRequested(string deviceName)
        {
            List<WiFiDirectConnectionListener> listeners;
            lock (_Listeners)
            {
                listeners = new List<WiFiDirectConnectionListener>(_Listeners);
            }
            WiFiDirectConnectionRequest request = new WiFiDirectConnectionRequest { DeviceInformation = new DeviceInformation { Name = deviceName } };
            foreach (WiFiDirectConnectionListener listener in listeners)
            {
                TypedEventHandler<WiFiDirectConnectionListener, WiFiDirectConnectionRequestedEventArgs> handler = listener.ConnectionRequested;
                if (null != handler)
                {
                    handler(listener, new WiFiDirectConnectionRequestedEventArgs(request));
                }
            }
        }
    }
}
