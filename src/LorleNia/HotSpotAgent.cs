/*
 * Runs a mobile hotspot on Windows through one of two paths: the hosted network that IcsControl
 * drives, or a Wi-Fi Direct advertisement publisher. Both paths then share a connection through
 * ICS. The contract-returning public methods each check user privilege first and answer with
 * arrays of key/value items, while settings persist under one local-machine registry key. The
 * constructor wires power, address-change and registry-listener events that can force the hotspot
 * off, then initializes the hosted network on a background thread. _IsHotspotStarted is shared by
 * those callbacks and by two polling threads that move clients between _DeviceList and
 * _RollbackList under _Locker. A new password arrives AES-encrypted with an RSA-wrapped key, so
 * GetKey must run before a StartAndStopHotspot call that supplies a share name.
 */
using System;
using System.Collections.Generic;
using ICS_CORE;
using System.Configuration;
using System.Net.NetworkInformation;
using Windows.Devices.WiFiDirect;
using System.Management;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.IO;
using System.Threading;
using MobileHotSpotContracts = Evritra.Modern.Contracts.MobileHotSpotContracts;
namespace LorleNia
{
    /// <summary>
    /// HotSpot core part
    /// </summary>  
    class HotSpotAgent
    {
        /// <summary>
        /// Used only on the Wi-Fi Direct path. ResetPublisher replaces it with a fresh instance
        /// after a failed start or stop, after an exception, and on power event type 4.
        /// </summary>
        private WiFiDirectAdvertisementPublisher _wifiPublisher;
        /// <summary>
        /// Recreated on each Wi-Fi Direct start. The previous listener's handler is detached first,
        /// so OnConnectionRequest is attached to one listener at a time.
        /// </summary>
        private WiFiDirectConnectionListener _wfdListener;
        /// <summary>
        /// GetFolderNum, called from the constructor, creates this first. The null checks in the
        /// other methods repeat that lazy creation.
        /// </summary>
        private IcsControl _icsControl;
        /// <summary>
        /// Share name taken from the request, or from the registry when the request has none. It is
        /// cleared to empty after a stop, a forced stop or a failed start.
        /// </summary>
        private string _Ssid = "";
        /// <summary>
        /// After a successful decrypt this holds the machine-key-encrypted password from
        /// Encryption.Encrypt, which is the form SetInfoInRegistry writes. The plain text exists
        /// only in the local pwd of StartAndStopHotspot.
        /// </summary>
        private string _Passwd = "";
        /// <summary>
        /// Read as the exit condition of both polling loops and checked by the event callbacks. It
        /// is written without taking _Locker.
        /// </summary>
        private bool _IsHotspotStarted;
        /// <summary>
        /// Chooses the stop routine and decides whether the polling threads run. It is set at each
        /// start and reset to false on every stop path.
        /// </summary>
        private bool _IsHostedNetworkSupported;
        /// <summary>
        /// Decides whether SetInfoInRegistry writes the share name and password or deletes them.
        /// </summary>
        private bool _IsRemember;
        private bool _IsPreventSleep;
        /// <summary>
        /// Filled by m_StartIcsService. The value 1 makes MonitorNetwork watch _CabledGuid as the
        /// upstream adapter; any other value makes it watch _WifiGuid.
        /// </summary>
        private int _IsCabled;
        /// <summary>
        /// Clients reported to the UI. Entries come from OnConnectionRequest on the Wi-Fi Direct
        /// path and from GetHostedNetworkList on the hosted path.
        /// </summary>
        private List<DeviceInfo> _DeviceList;
        /// <summary>
        /// Clients whose IP could not be resolved, or whose status query failed. RollbackInfo
        /// retries them and moves them back once an IP appears.
        /// </summary>
        private List<DeviceInfo> _RollbackList;
        /// <summary>
        /// Both thread references are started only on the Wi-Fi Direct path and set to null on
        /// stop. The threads themselves end when their loop sees _IsHotspotStarted false.
        /// </summary>
        private Thread _RollbackThread;
        private Thread _UpdateThread;
        /// <summary>
        /// Guards _DeviceList and _RollbackList against the polling threads, the connection
        /// callback and GetHotspotSetting.
        /// </summary>
        private object _Locker;
        private const String passwordVaultName = "Hotspot_PasswordVault";
        private const String KEY_PASSWORD = "SecureKeyPassword";
        private const String IV_PASSWORD = "InitializationPassword";
        WqlEventQuery query;
        /// <summary>
        /// Watches Win32_PowerManagementEvent; watcher_EventArrived handles the events.
        /// </summary>
        ManagementEventWatcher _watcher;
        /// <summary>
        /// Its ProcessEvent is wired to ForceStopHotspot, and GetCapability reads its IsAvaliable
        /// value.
        /// </summary>
        private RegistryListener _RegListener;
        /// <summary>
        /// The three GUIDs come from m_StartIcsService at each start and are compared with
        /// NetworkInterface.Id in MonitorNetwork. ClearICSbyWMI also compares against _CabledGuid.
        /// </summary>
        private string _CabledGuid = "";
        private string _WifiGuid = "";
        private string _InterfaceGuid = "";
        /// <summary>
        /// Private key XML written by GetKey and read by Decrypt. StartAndStopHotspot empties it
        /// after every request, so each key pair decrypts at most one password.
        /// </summary>
        private string ProviderXmlString = "";
        private string ms_encryptionKey = string.Empty;
        private string ms_initializationVector = string.Empty;
        
        /// <summary>
        /// HotSpotAgent init
        /// </summary>
        public HotSpotAgent()
        {
            // Publisher is built up front so Set_StartHotspot can configure its Advertisement
            // directly.
            _wifiPublisher = new WiFiDirectAdvertisementPublisher();
            _DeviceList = new List<DeviceInfo>();
            _RollbackList = new List<DeviceInfo>();
            _Locker = new object();

            // Besides returning the adapter folder, this call creates _icsControl, so the ICS
            // object exists before any event can fire.
            string folder = GetFolderNum();
            query = new WqlEventQuery("Win32_PowerManagementEvent");
            _watcher = new ManagementEventWatcher(query);
            _watcher.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);
            // From here on, power events may call watcher_EventArrived on another thread, even
            // before the rest of the constructor finishes.
            _watcher.Start();

            // NetworkAddressChanged is a static event, so this handler and the instance it refers
            // to stay registered for the life of the process.
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(MonitorNetwork);
            string FilePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Cuts the assembly path at its last backslash to get its directory, where
            // SleepControl.exe is expected.
            FilePath = FilePath.Substring(0, FilePath.LastIndexOf('\\'));                  
            _RegListener = new RegistryListener(FilePath + "\\SleepControl.exe", folder);
            // Any ProcessEvent from the listener turns the hotspot off through ForceStopHotspot,
            // which does nothing when it is already off.
            _RegListener.ProcessEvent += new ProcessDelegate(ForceStopHotspot);

            // Reads the WriteLog switch; log calls made before this line use LogHelper's default
            // setting.
            GetConfig();
            // Hosted-network initialization runs on its own thread, so the constructor returns
            // without waiting. InitHostedNetwork logs its own exceptions.
            Thread Thd = new Thread(()=>{InitHostedNetwork();});
            Thd.Start();
        }
        /// <summary>
        /// Get netadapter's device folder                     
        /// </summary>
        /// <returns>the num of Folder, it may 0001,0002,......</returns>
        public string GetFolderNum()
        {
            if (null == _icsControl)
            {
                _icsControl = new IcsControl();
            }
            // The GUID returned here is compared as an exact string with each adapter's
            // NetCfgInstanceId value.
            string wirelessId = _icsControl.m_GetWirelessGUID();
            // Each numbered subkey of this class key holds one adapter's settings, including its
            // NetCfgInstanceId.
            RegistryKey NetAdapter = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002bE10318}");
            string[] foldernames = NetAdapter.GetSubKeyNames();
            foreach (string s in foldernames)
            {
                // A subkey that throws while being opened or read is skipped by the empty catch,
                // and the scan moves on to the next one.
                try
                {
                    RegistryKey adapterKey = NetAdapter.OpenSubKey(s);
                    string[] keynames = adapterKey.GetValueNames();
                    foreach (string y in keynames)
                    {
                        // On a match, both keys are closed before the folder name (for example
                        // "0001") is returned.
                        if (y == "NetCfgInstanceId" && adapterKey.GetValue(y).ToString() == wirelessId)
                        {
                            adapterKey.Close();
                            NetAdapter.Close();
                            return s;
                        }
                    }
                    adapterKey.Close();
                }
                catch { }
            }
            NetAdapter.Close();
            // No matching adapter gives an empty string, which the constructor still passes to
            // RegistryListener.
            return "";
        }
        /// <summary>
        /// get the capability of the Evritra hotspot
        /// </summary>
        /// <returns>CapabilityResponse</returns>
        public MobileHotSpotContracts.CapabilityResponse GetCapability()
        {
            string errorDescription = "";
            // Without privilege, the reply reports the feature as unsupported with the
            // no_privilage code, and no ICS call is made.
            if (!RunAsUser.GetUserPrivilege())
            {
                MobileHotSpotContracts.CapabilityResponse Ret = new MobileHotSpotContracts.CapabilityResponse();
                MobileHotSpotContracts.Item item1 = new MobileHotSpotContracts.Item { Key = "MobileHotspotFeatureSupported", value = "false" };
                MobileHotSpotContracts.Item item2 = new MobileHotSpotContracts.Item { Key = "ErrorCode", value = ErrorCode.no_privilage.ToString() };
                errorDescription = GetErrorDescription(ErrorCode.no_privilage);
                LogHelper.WriteLog("GetCapability: Errorcode: " + ErrorCode.no_privilage.ToString() + " description: " + errorDescription);
                Ret.CapabilityList = new MobileHotSpotContracts.Item[2] { item1, item2 };
                return Ret;
            }
            string SupportStatus = "";
            MobileHotSpotContracts.CapabilityResponse xmlResponse = new MobileHotSpotContracts.CapabilityResponse();
            if (null == _icsControl)
            {
                _icsControl = new IcsControl();
            }
            // The current started flag is passed in; success from IcsControl maps to "true", and
            // any other code maps to "false".
            int result = _icsControl.m_GetNetworkCapability(_IsHotspotStarted);
            if (result == ErrorCode.success)
            {
                SupportStatus = "true";
            }
            else
            {
                SupportStatus = "false";
            }
            // A success result from the listener's IsAvaliable overrides the ICS answer. Support
            // becomes "false" and the code becomes rpcreg_not_avaliable.
            if (_RegListener.IsAvaliable == ErrorCode.success)
            {
                SupportStatus = "false";
                result = ErrorCode.rpcreg_not_avaliable;
            }
            MobileHotSpotContracts.Item item3 = new MobileHotSpotContracts.Item { Key = "MobileHotspotFeatureSupported", value = SupportStatus };
            MobileHotSpotContracts.Item item4 = new MobileHotSpotContracts.Item { Key = "ErrorCode", value = result.ToString() };
            errorDescription = GetErrorDescription(result);
            LogHelper.WriteLog("GetCapability: Errorcode: " + result.ToString() + " description: " + errorDescription);
            // The reply always carries exactly two items, support first and error code second.
            xmlResponse.CapabilityList = new MobileHotSpotContracts.Item[2] { item3, item4 };
            return xmlResponse;
        }

        /// <summary>
        /// get the Evritra hotspot's status include :name,password,client mac address
        /// </summary>
        /// <returns>HotspotResponse</returns>
        public MobileHotSpotContracts.HotspotResponse GetHotspotSetting()
        {
            string errorDescription = "";
            // Without privilege, an empty response is returned with SettingList left unset.
            if (!RunAsUser.GetUserPrivilege())
            {
                errorDescription = GetErrorDescription(ErrorCode.no_privilage);
                LogHelper.WriteLog("GetHotspotSetting: Errorcode: " + ErrorCode.no_privilage.ToString() + " description: " + errorDescription);
                return new MobileHotSpotContracts.HotspotResponse();
            }
            MobileHotSpotContracts.HotspotResponse xmlResponse = new MobileHotSpotContracts.HotspotResponse();
            string ssid = "";
            string passwd = "";
            bool isOpen = false;
            // Reads the saved settings, writing straight into _IsRemember and _IsPreventSleep; the
            // status output is not used. ssid and passwd stay empty when nothing is remembered,
            // and passwd is the stored encrypted form.
            GetInfoInRegistry(ref ssid, ref passwd, ref _IsRemember, ref _IsPreventSleep,ref isOpen);
            if (_IsHostedNetworkSupported)
            {
                // On the hosted path, _DeviceList is refilled from IcsControl on every call and
                // cleared again below, so entries do not pile up across calls.
                GetHostedNetworkList();              
            }
            string DeviceList = "";

            if (_IsHotspotStarted)
            {
                // The lock is held while GetInformation queries each peer, so the polling threads
                // wait for the whole pass.
                lock (_Locker)
                {
                    int count = _DeviceList.Count;
                    if (count > 0)
                    {
                        foreach (DeviceInfo item in _DeviceList)
                        {
                            GetInformation(item);
                            if (item.peerName == "" && item.peerIP == "")
                            {
                                DeviceList = DeviceList + item.peerMac + ",";
                            }
                            else if (item.peerName == "")
                            {
                                DeviceList = DeviceList + item.peerIP + ",";
                            }
                            else
                            {
                                DeviceList = DeviceList + item.peerName + ",";
                            }
                        }
                        LogHelper.WriteLog("count = " + count.ToString() + "Getdevicelist = " + DeviceList);
                    }
                }
            }
            if (_IsHostedNetworkSupported)
            {
                // Empties the list filled by GetHostedNetworkList, so the next call starts from
                // nothing.
                _DeviceList.Clear(); 
            }
            MobileHotSpotContracts.Item item1 = new MobileHotSpotContracts.Item { Key = "IsMobileHotspotOn", value = _IsHotspotStarted.ToString() };
            MobileHotSpotContracts.Item item2 = new MobileHotSpotContracts.Item { Key = "ShareName", value = ssid };
            MobileHotSpotContracts.Item item3 = new MobileHotSpotContracts.Item { Key = "ShareKey", value = passwd };
            MobileHotSpotContracts.Item item4 = new MobileHotSpotContracts.Item { Key = "Remember", value = _IsRemember.ToString() };
            MobileHotSpotContracts.Item item5 = new MobileHotSpotContracts.Item { Key = "PreventSleep", value = _IsPreventSleep.ToString() };
            MobileHotSpotContracts.Item item6 = new MobileHotSpotContracts.Item { Key = "DeviceList", value = DeviceList };
            // Six items in fixed order; ShareKey carries the registry value as stored, not plain
            // text.
            xmlResponse.SettingList = new MobileHotSpotContracts.Item[6] { item1, item2, item3, item4, item5, item6 };

            return xmlResponse;
        }

        /// <summary>
        /// set the Evritra hotspot's persistence information(use for restore hostspot's status while reboot)
        /// </summary>
        /// <returns>HotspotResponse</returns>
        public MobileHotSpotContracts.HotspotResponse SetHotspotSetting(MobileHotSpotContracts.HotspotRequest requestXml)
        {
            string errorDescription = "";
            // Without privilege, an empty response is returned and no flag changes.
            if (!RunAsUser.GetUserPrivilege())
            {
                errorDescription = GetErrorDescription(ErrorCode.no_privilage);
                LogHelper.WriteLog("SetHotspotSettings: Errorcode: " + ErrorCode.no_privilage.ToString() + " description: " + errorDescription);
                return new MobileHotSpotContracts.HotspotResponse();
            }
            MobileHotSpotContracts.HotspotResponse xmlResponse = new MobileHotSpotContracts.HotspotResponse();
            string IsPreventSleep = "";
            string IsRemember = "";
            string Result = "";
            if (requestXml != null)
            {
                // Unknown keys are ignored, and a repeated key keeps its last value.
                foreach (MobileHotSpotContracts.Item item in requestXml.HotspotSetting)
                {
                    switch (item.Key)
                    {
                        case "PreventSleep":
                            IsPreventSleep = item.value;
                            break;
                        case "Remember":
                            IsRemember = item.value;
                            break;
                    }
                }
                // Only "true" or "false", in any case, changes a flag. An empty or other value
                // leaves the current setting alone.
                if (IsRemember.ToLower() == "true")
                {
                    _IsRemember = true;
                }
                else if (IsRemember.ToLower() == "false")
                {
                    _IsRemember = false;
                }
                if (IsPreventSleep.ToLower() == "true")
                {
                    _IsPreventSleep = true;
                }
                else if (IsPreventSleep.ToLower() == "false")
                {
                    _IsPreventSleep = false;
                }
                // The flags above change in memory either way, but they are written to the
                // registry only while the hotspot runs; otherwise the result is "false".
                if (_IsHotspotStarted == false)
                {
                    Result = "false";
                }
                else if (SetInfoInRegistry())
                {
                    Result = "true";
                }
                else
                {
                    Result = "false";
                }
            }
            else
            {
                Result = "false";
            }
            MobileHotSpotContracts.Item SetResult = new MobileHotSpotContracts.Item { Key = "ActionResult", value = Result };
            xmlResponse.SettingList = new MobileHotSpotContracts.Item[1] { SetResult };
            return xmlResponse;
        }
        /// <summary>
        /// get the public key ,use for encrypt the KEY
        /// </summary>
        /// <returns>KEYResponse</returns>
        public MobileHotSpotContracts.HotspotResponse GetKey()
        {
            string errorDescription = "";
            if (!RunAsUser.GetUserPrivilege())
            {
                errorDescription = GetErrorDescription(ErrorCode.no_privilage);
                LogHelper.WriteLog("GetKey: Errorcode: " + ErrorCode.no_privilage.ToString() + " description: " + errorDescription);
                return new MobileHotSpotContracts.HotspotResponse();
            }
            // Provider type 1 selects the full RSA provider, as the inline note says.
            CspParameters cspParams = new CspParameters {
                ProviderType = 1, // PROV_RSA_FULL
            };
            // Every call makes a new 2048-bit pair, replacing the previous one, so only the latest
            // public key can wrap a key that Decrypt accepts.
            RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider(2048, cspParams);
            // The private part is kept as XML for Decrypt.
            ProviderXmlString = rsaKey.ToXmlString(true);
            // Only the public key leaves, as a base64 CSP blob under the key "Key".
            MobileHotSpotContracts.Item item1 = new MobileHotSpotContracts.Item { Key = "Key", value = Convert.ToBase64String(rsaKey.ExportCspBlob(false)) };
            MobileHotSpotContracts.HotspotResponse xmlResponse = new MobileHotSpotContracts.HotspotResponse();
            xmlResponse.SettingList = new MobileHotSpotContracts.Item[1] { item1 };
            return xmlResponse;
        }
        /// <summary>
        /// start hotspot
        /// </summary>
        public MobileHotSpotContracts.HotspotResponse StartAndStopHotspot(MobileHotSpotContracts.HotspotRequest requestXml)
        {
            string errorDescription = "";
            if (!RunAsUser.GetUserPrivilege())
            {
                errorDescription = GetErrorDescription(ErrorCode.no_privilage);
                LogHelper.WriteLog("StartandStopHotspot: Errorcode: " + ErrorCode.no_privilage.ToString() + " description: " + errorDescription);
                return new MobileHotSpotContracts.HotspotResponse();
            }            
            MobileHotSpotContracts.HotspotResponse xmlResponse = new MobileHotSpotContracts.HotspotResponse();
            string HotspotStart = "";
            string IsRemember = "";
            string IsPreventSleep = "";
            int errorCode = 0;
            string encryptedKey = "";
            // A null request returns a response with no SettingList.
            if (requestXml != null)
            {
                // ShareName and ShareKey overwrite the fields directly. PublicKey carries the
                // RSA-wrapped AES key, not a public key.
                foreach (MobileHotSpotContracts.Item item in requestXml.HotspotSetting)
                {
                    switch (item.Key)
                    {
                        case "ShareName":
                            _Ssid = item.value;
                            break;
                        case "ShareKey":
                            _Passwd = item.value;
                            break;
                        case "MobileHotspotStart":
                            HotspotStart = item.value;
                            break;
                        case "PublicKey":
                            encryptedKey = item.value;
                            break;
                        case "Remember":
                            IsRemember = item.value;
                            break;
                        case "PreventSleep":
                            IsPreventSleep = item.value;
                            break;
                    }
                }
                string pwd = "";
                // With no share name in the request, the saved name and encrypted password are
                // loaded and the password is decrypted with Encryption.Decrypt. If nothing is
                // remembered, _Ssid stays empty and a start fails with registry_error.
                if (_Ssid == null || _Ssid == String.Empty)
                {
                    bool isopen = false;
                    GetInfoInRegistry(ref _Ssid, ref _Passwd, ref _IsRemember, ref _IsPreventSleep,ref isopen);
                    if (_Passwd != "")
                    {
                        pwd = Encryption.Decrypt(_Passwd, null, out errorDescription);
                    }
                }
                else
                {
                    //encrypt the password send from ui,which user input in ui
                    pwd = Decrypt(_Passwd, encryptedKey);
                    // Decrypt gives "" when no key pair is held or AES fails. In that case _Passwd
                    // keeps the client's ciphertext and a start fails with
                    // passwd_null_or_decode_error.
                    if (pwd != "")
                    {
                        _Passwd = Encryption.Encrypt(Encryption.KeyType.MachineKey, pwd, null, null);
                    }
                }
                // The key pair is dropped whether or not it was used, so a later request with a
                // new password needs a fresh GetKey.
                ProviderXmlString = "";
               
                // Same rule as in SetHotspotSetting: only "true" or "false", in any case, changes
                // a flag.
                if (IsRemember.ToLower() == "true")
                {
                    _IsRemember = true;
                }
                else if (IsRemember.ToLower() == "false")
                {
                    _IsRemember = false;
                }
                if (IsPreventSleep.ToLower() == "true")
                {
                    _IsPreventSleep = true;
                }
                else if (IsPreventSleep.ToLower() == "false")
                {
                    _IsPreventSleep = false;
                }
                // Any value other than "true", including a missing key, is treated as a stop
                // request.
                if (HotspotStart.ToLower() == "true")
                {
                    if (_IsHotspotStarted == false)
                    {
                        // When ResetVirtualAdapter returns false, the start is refused with
                        // adapter_not_plug_in.
                        if (!ResetVirtualAdapter())
                        {
                            errorCode = ErrorCode.adapter_not_plug_in;
                        }
                        else
                        {
                            // Both name and plain password must be present. Hosted-network support
                            // is checked again at each start and picks the path.
                            if (_Ssid != "" && pwd != "")
                            {
                                _IsHostedNetworkSupported = GetHostedNetworkSupported();
                                LogHelper.WriteLog("Get HostedNetwork Supported: " + _IsHostedNetworkSupported.ToString());
                                if (_IsHostedNetworkSupported)
                                {
                                    errorCode = Set_StartHostedNetwork(_Ssid, pwd);
                                }
                                else
                                {
                                    errorCode = Set_StartHotspot(_Ssid, pwd);
                                }
                            }
                            else if (_Ssid == "")
                            {
                                errorCode = ErrorCode.registry_error;
                            }
                            else
                            {
                                errorCode = ErrorCode.passwd_null_or_decode_error;
                            }
                            errorDescription = GetErrorDescription(errorCode);
                            LogHelper.WriteLog("StartandStopHotspot: Errorcode " + errorCode.ToString() + " description: " + errorDescription);
                            // On success, only the Wi-Fi Direct path starts the polling threads,
                            // and each only when its reference is null. Stops null the references,
                            // so each session starts a new pair.
                            if (errorCode == ErrorCode.success)
                            {
                                _IsHotspotStarted = true;
                                if (!_IsHostedNetworkSupported)
                                {
                                    if (_UpdateThread == null)
                                    {
                                        _UpdateThread = new Thread(UpdateDeviceInfo);
                                        _UpdateThread.Start();
                                    }
                                    if (_RollbackThread == null)
                                    {
                                        _RollbackThread = new Thread(RollbackInfo);
                                        _RollbackThread.Start();
                                    }
                                }
                                SetInfoInRegistry();
                            }
                            else
                            {
                                // A failed start writes the off status and forgets the credentials
                                // held in memory.
                                _IsHotspotStarted = false;
                                SetInfoInRegistry();
                                _Ssid = "";
                                _Passwd = "";
                            }
                        }
                    }
                    else
                    {
                        // A start while already running counts as success and only saves the
                        // current flags.
                        errorCode = ErrorCode.success;
                        SetInfoInRegistry();
                    }
                }
                else
                {
                    if (_IsHotspotStarted == true)
                    {
                        if (_IsHostedNetworkSupported)
                        {
                            // The stop routine follows the path chosen at start; its code becomes
                            // the reply.
                            errorCode = Set_StopHostedNetwork();
                        }
                        else
                        {
                            errorCode = Set_StopHotspot();
                        }
                        // The polling loops end once they wake from their 10-second sleep and see
                        // the flag false.
                        _IsHotspotStarted = false;
                        _IsHostedNetworkSupported = false;
                        _UpdateThread = null;
                        _RollbackThread = null;
                        _DeviceList.Clear();
                        _RollbackList.Clear();

                    }
                    else
                    {
                        // Stopping when nothing runs reports hotspot_not_started, but the flags
                        // are still saved below.
                        errorCode = ErrorCode.hotspot_not_started;
                    }
                    errorDescription = GetErrorDescription(errorCode);
                    LogHelper.WriteLog("StartandStopHotspot: Errorcode " + errorCode.ToString() + " description: " + errorDescription);
                    // Saving runs before the fields are cleared, so remembered credentials stay in
                    // the registry after a stop.
                    SetInfoInRegistry();
                    _Ssid = "";
                    _Passwd = "";
                }
                MobileHotSpotContracts.Item item1 = null;
                // ActionResult is "true" only for the success code; the numeric code follows as a
                // second item.
                if (errorCode == ErrorCode.success)
                {
                    item1 = new MobileHotSpotContracts.Item { Key = "ActionResult", value = "true" };
                }
                else
                {
                    item1 = new MobileHotSpotContracts.Item { Key = "ActionResult", value = "false" };
                }
                MobileHotSpotContracts.Item item2 = new MobileHotSpotContracts.Item { Key = "ErrorCode", value = errorCode.ToString() };
                xmlResponse.SettingList = new MobileHotSpotContracts.Item[2] { item1, item2 };
            }
            return xmlResponse;
        }

        /// <summary>
        /// reset the WiFiDirectAdvertisementPublisher
        /// </summary>
        private void ResetPublisher()
        {
            // The old publisher is replaced, not stopped, by this method.
            _wifiPublisher = new WiFiDirectAdvertisementPublisher();
        }
        /// <summary>
        /// when Dll start,read the config
        /// </summary>
        private void GetConfig()
        {
            try
            {
                // The config file sits beside the assembly and is named after its simple name; for
                // example, an assembly named LorleNia reads LorleNia.dll.config.
                string folder = System.IO.Path.GetDirectoryName(new System.Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
                configFileMap.ExeConfigFilename = System.IO.Path.Combine(folder, System.Reflection.Assembly.GetExecutingAssembly().FullName.Split(',')[0] + ".dll.config");
                Configuration config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
                if (config.HasFile)
                {
                    // Logging is on only when WriteLog equals "YES" in any case. A missing
                    // WriteLog entry throws here and is logged by the catch.
                    LogHelper.isWriteLog = ((AppSettingsSection)config.GetSection("appSettings")).Settings["WriteLog"].Value.ToUpper() == "YES";
                }
            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog("GetConfig exception:" + ex.Message);
            }

        }
        /// <summary>
        /// get the error description to show in the log file
        /// </summary>
        /// <param name="errorCode">error code</param>
        /// <returns>return the error description which match the error code</returns>
        private string GetErrorDescription(int errorCode)
        {
            string errorDescription = "";
            // Codes with a text return it; the grouped peer and address codes below return an
            // empty string, and any unlisted code returns "Unkown Error".
            switch (errorCode)
            {
                case ErrorCode.success: errorDescription = "Successful."; break;
                case ErrorCode.no_privilage: errorDescription = "Agent: Current user has no admin privilege."; break;
                case ErrorCode.ics_init_failed: errorDescription = "ICS init: Failed to initialize ICS."; break;

                case ErrorCode.adapter_status_error: errorDescription = "ICS get adapter status: Wifi adapter is disabled or not running."; break;
                case ErrorCode.cabled_error: errorDescription = "ICS get adapter status: cabled network isn't connected"; break;
                case ErrorCode.registry_error: errorDescription = "Agent start hotspot :registry value is null."; break;
                case ErrorCode.passwd_null_or_decode_error: errorDescription = "Agent start hotspot :decrypt passwd failed or registry value is null."; break;
                case ErrorCode.network_condition_not_fit: errorDescription = "ICS start ics: network condition are not fitted"; break;

                case ErrorCode.start_hotspot_failed: errorDescription = "WifiDirect Start failed or Enable ICS failed"; break;
                case ErrorCode.stop_hotspot_failed: errorDescription = "Agent stop hotspot: stop hotspot failed"; break;
                case ErrorCode.catch_stop_hotspot_exceptioin: errorDescription = "Agent stop hotspot: catch exception"; break;
                case ErrorCode.hotspot_not_started: errorDescription = "Agent stop hotspot: no hotspot is running"; break;
                case ErrorCode.ics_cabled_not_privilage: errorDescription = "ICS init: The application is not running with Admin privilege, user will not have access to ICS controls."; break;

                case ErrorCode.ics_status_not_enabled: errorDescription = "ICS init: is disabled by domain administrator, user will not have access to ICS controls."; break;
                case ErrorCode.ERROR_GETPEERLIST_FAILED: case ErrorCode.ERROR_IPRESOLVING_FAILED: case ErrorCode.ERROR_PEERIPADD_NULL:
                case ErrorCode.ERROR_PEERIPADD_LEN_ZERO: case ErrorCode.ERROR_WSA_STARTUP: case ErrorCode.ERROR_GETNAMEINFO_FAILED:
                case ErrorCode.ERROR_MACADDR_NULL: case ErrorCode.ERROR_MACADDR_LEN_ZERO: case ErrorCode.ERROR_HOTSPOT_ALREADY_RUNNING:
                case ErrorCode.ERROR_INDEX: case ErrorCode.ERROR_IP_INVALID: break;
                default: errorDescription = "Unkown Error"; break;
            }
            return errorDescription;
        }
        /// <summary>
        /// WIFIDirect connection callback,Is used to record mobile that is connected.
        /// </summary>
        private void OnConnectionRequest(WiFiDirectConnectionListener sender, WiFiDirectConnectionRequestedEventArgs arg)
        {
            WiFiDirectConnectionRequest connectionRequest = arg.GetConnectionRequest();
            DeviceInfo device = new DeviceInfo();
            // The device name reported by the request is stored as the MAC. IP and name stay empty
            // until GetInformation or RollbackInfo fills them.
            device.peerMac = connectionRequest.DeviceInformation.Name;
            device.peerName = "";
            device.peerIP = "";
            device.peerStatus = (int)StatusCode.Online;
            device.Count = 0;
            try
            {
                lock (_Locker)
                {
                    if (_DeviceList.Count > 0)
                    {
                        // A known MAC is marked online again and its miss counter reset, so no
                        // duplicate is added. Returning inside the lock releases it.
                        foreach (DeviceInfo item in _DeviceList)
                        {
                            if (item.peerMac == device.peerMac)
                            {
                                item.peerStatus = (int)StatusCode.Online;
                                item.Count = 0;
                                return;
                            }
                        }
                    }
                    // A new entry starts with Count 0, which UpdateDeviceInfo uses to time out
                    // peers without an IP.
                    _DeviceList.Add(device);
                }

            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog("OnConnectionRequest exception:" + ex.Message);
            }


        }
        /// <summary>
        /// power event callback,Is used to monitor new power event,
        /// is mostly about the Evritra mobile hotspot's status.
        /// </summary>
        private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // The WMI event's EventType property is converted to an integer; a missing or
                // non-numeric value throws and is logged.
                int evntType = Convert.ToInt32(e.NewEvent.Properties["EventType"].Value);
                // Only type 4 is acted on. It marks the hotspot off, saves that state and replaces
                // the publisher, calling neither stop routine.
                if (evntType == 4) //systemsdk 4 win8 18
                {
                    _IsHotspotStarted = false;
                    _IsHostedNetworkSupported = false;
                    SetInfoInRegistry();
                    ResetPublisher();
                }
            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog("watcher_EventArrived exception:" + ex.Message);
            }
        }
        /// <summary>
        /// network status callback, is used to monitor if network status is 
        /// changed, then force stop evritra hotspot,
        /// and update evritra hotspot status in the registry
        /// </summary>
        private void MonitorNetwork(object sender, EventArgs e)
        {
            try
            {
                // Each address change triggers a full scan, but only while the hotspot is marked
                // on.
                if (_IsHotspotStarted)
                {
                    NetworkInterface[] NICs = NetworkInterface.GetAllNetworkInterfaces();
                    bool interfaceDown = true;
                    bool adapterMissing = true;
                    foreach (NetworkInterface n in NICs)
                    {
                        // The upstream adapter is the cabled one when _IsCabled is 1, otherwise
                        // the Wi-Fi one. If it is found but not Up, the hotspot is forced off and
                        // the scan stops.
                        if (_IsCabled == 1)
                        {
                            if (n.Id == _CabledGuid)
                            {
                                adapterMissing = false;
                                if (n.OperationalStatus != OperationalStatus.Up)
                                {
                                    ForceStopHotspot();
                                    LogHelper.WriteLog("MonitorNetwork:ForceStopHotspot, Cabled, status: " + n.OperationalStatus.ToString());
                                    break;
                                }

                            }
                        }
                        else
                        {
                            if (n.Id == _WifiGuid)
                            {
                                adapterMissing = false;
                                if (n.OperationalStatus != OperationalStatus.Up)
                                {
                                    ForceStopHotspot();
                                    LogHelper.WriteLog("MonitorNetwork:ForceStopHotspot, WIFI, status: " + n.OperationalStatus.ToString());
                                    break;
                                }
                            }
                        }
                        // The shared interface counts as alive only when it is found and Up.
                        if (n.Id == _InterfaceGuid && n.OperationalStatus == OperationalStatus.Up)
                        {
                            interfaceDown = false;
                        }
                    }
                    // A missing upstream adapter or a down shared interface also forces a stop.
                    // After a break above, this second call does nothing because the flag is
                    // already false.
                    if (interfaceDown || adapterMissing)
                    {
                        ForceStopHotspot();
                        LogHelper.WriteLog("MonitorNetwork: ForceStopHotspot, Interface be killed");
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog("Network Monitor exception:" + ex.Message);
            }
        }
        /// <summary>
        /// get mobile device'info from mac
        /// contains IP address and device name.
        /// </summary>
        private void GetInformation(DeviceInfo peer)
        {
            try
            {
                string mac = peer.peerMac;
                if (null == _icsControl)
                {
                    _icsControl = new IcsControl();
                }
                // Item1 of the tuple is the IP and Item2 the name. If the call throws, the peer
                // keeps its previous values.
                Tuple<string, string> ipAndname = _icsControl.m_GetpeerIpAndNameFromMac(mac);
                peer.peerIP = ipAndname.Item1;
                peer.peerName = ipAndname.Item2;
            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog("GetInformation exception:" + ex.Message);
            }
        }
        /// <summary>
        /// because of the destribution of the WIFIDirect advertisement, Finding IP address that the device connect may spend more than two second, 
        /// so first return the Mac address of the device, then start a thread to do rollback to returen the name and IP address
        /// of the device that connect to Evritra Hotspot.
        /// </summary>
        /// <returns>name+IP</returns>
        private string UnpackInfo(string info)
        {
            // Drops the first 9 characters and the last 15. For a 30-character input this leaves
            // characters 9 through 14; input shorter than 24 characters throws.
            string name = info.Remove(0, 9);
            name = name.Substring(0, name.Length - 15);
            return name;
        }
        /// <summary>
        /// Win8 needs to clear ICS by using WMI
        /// </summary>
        private void ClearICSbyWMI()
        {
            // Reads connection-sharing properties from the HomeNet WMI namespace.
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\Microsoft\HomeNet");
            ObjectQuery query = new ObjectQuery("SELECT * FROM HNet_ConnectionProperties ");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject queryObj in searcher.Get())
            {
                try
                {
                    // Takes the text after the first '=' and strips its first and last characters.
                    // For example, X="{A1}" gives {A1}, which is then compared with _CabledGuid.
                    string guid = queryObj["Connection"].ToString().Split('=')[1];
                    guid = guid.Substring(1, guid.Length - 2);
                    // _CabledGuid holds the value from the previous start, empty before the first,
                    // so only that connection is touched.
                    if (guid != _CabledGuid)
                    {
                        continue;
                    }
                    foreach (PropertyData item in queryObj.Properties)
                    {
                        if (item.Name == "IsIcsPublic")
                        {
                            // A connection still marked as the public ICS side has the flag set to
                            // false, and Put writes it back. Errors for one object are logged and
                            // the loop continues.
                            if ((bool)item.Value)
                            {
                                item.Value = false;
                                queryObj.Put();
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    LogHelper.WriteLog("StartandStopHotspot: Clear ICS, " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Initialize evritra mobile hotspot when Publish dll load.
        /// </summary>
        private void InitHostedNetwork()
        {
            try
            {
                if (null == _icsControl)
                {
                    _icsControl = new IcsControl();
                }
                // Exceptions are caught and logged, since this runs on the constructor's
                // background thread.
                _icsControl.m_InitHotstedNetwork();
            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog("InitHostedNetwork exception:" + ex.Message);
            }
        }
        /// <summary>
        /// if curreny OS support HostedNetwork
        /// </summary>
        /// <returns> true means support</returns>
        private bool GetHostedNetworkSupported()
        {
            try
            {
                if (null == _icsControl)
                {
                    _icsControl = new IcsControl();
                }
                // Any code other than success, or any exception, counts as unsupported.
                if (_icsControl.m_GetHostedNetworkSupported() != ErrorCode.success)
                {
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog("GetHostedNetworkSupported exception:" + ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// start hostednetwork
        /// </summary>
        /// <returns>error code</returns>
        private int Set_StartHostedNetwork(string ssid, string passwd)
        {
            int errorCode = ErrorCode.success;
            try
            {
                // Public sharing left from an earlier session is cleared before the new start.
                ClearICSbyWMI();
                if (null == _icsControl)
                {
                    _icsControl = new IcsControl();
                }
                errorCode = _icsControl.m_StartHostedNetwork(ssid, passwd);
                if (errorCode == ErrorCode.success)
                {
                    // Returns the cabled, Wi-Fi and shared-interface GUIDs, and sets errorCode and
                    // _IsCabled through ref.
                    Tuple<string, string, string> output = _icsControl.m_StartIcsService(ref errorCode, ref _IsCabled);
                    _CabledGuid = output.Item1;
                    _WifiGuid = output.Item2;
                    _InterfaceGuid = output.Item3;
                    if (errorCode != ErrorCode.success)
                    {
                        // If ICS fails, the hosted network just started is stopped again, and the
                        // ICS error is returned.
                        _icsControl.m_StopHotstedNetwork();
                    }
                }
                
            }
            catch (System.Exception ex)
            {
                errorCode = ErrorCode.start_hotspot_failed;
                LogHelper.WriteLog("StartHostedNetwork exception:" + ex.Message);
            }         
            return errorCode;
        }
        private int Set_StopHostedNetwork()
        {
            int errorCode = ErrorCode.success;
            try
            {
                if (null == _icsControl)
                {
                    _icsControl = new IcsControl();
                }
                // The reply carries the ICS stop code; the result of the hosted-network stop is
                // not checked.
                errorCode = _icsControl.m_StopIcsService();
                _icsControl.m_StopHotstedNetwork();
            }
            catch (System.Exception ex)
            {
                errorCode = ErrorCode.catch_stop_hotspot_exceptioin;
                LogHelper.WriteLog("StopHostedNetwork exception:" + ex.Message);
            }
            return errorCode;
        }
        /// <summary>
        /// Force stop hotspot.
        /// </summary>
        private void ForceStopHotspot()
        {
            // The guard makes repeated calls from the power, network and registry callbacks do
            // nothing once the hotspot is off.
            if (_IsHotspotStarted == true)
            {
                // The flag is cleared before the stop routine, so the polling loops end on their
                // next check.
                _IsHotspotStarted = false;
                if (_IsHostedNetworkSupported)
                {
                    Set_StopHostedNetwork();
                }
                else
                {
                    Set_StopHotspot();
                }
                _IsHostedNetworkSupported = false;
                _UpdateThread = null;
                _RollbackThread = null;
                _DeviceList.Clear();
                _RollbackList.Clear();
                // Saves the off status before the credentials in memory are cleared, keeping any
                // remembered values in the registry.
                SetInfoInRegistry();
                _Ssid = "";
                _Passwd = "";
            }
        }

        /// <summary>
        /// start hotspot
        /// </summary>
        private int Set_StartHotspot(string ssid, string passwd)
        {
            int errorCode = ErrorCode.success;
            try
            {
                ClearICSbyWMI();
                // Autonomous group owner and legacy settings let ordinary Wi-Fi clients join with
                // this SSID and passphrase; the SSID doubles as the passphrase user name.
                _wifiPublisher.Advertisement.IsAutonomousGroupOwnerEnabled = true;
                _wifiPublisher.Advertisement.ListenStateDiscoverability = WiFiDirectAdvertisementListenStateDiscoverability.None;
                _wifiPublisher.Advertisement.LegacySettings.IsEnabled = true;
                _wifiPublisher.Advertisement.LegacySettings.Ssid = ssid;
                _wifiPublisher.Advertisement.LegacySettings.Passphrase.Password =passwd;
                _wifiPublisher.Advertisement.LegacySettings.Passphrase.UserName = ssid;
                _wifiPublisher.Start();

                // The old listener's handler is removed so a single listener feeds
                // OnConnectionRequest.
                if (null != _wfdListener)
                {
                    _wfdListener.ConnectionRequested -= OnConnectionRequest;
                }
                _wfdListener = new WiFiDirectConnectionListener();
                _wfdListener.ConnectionRequested += OnConnectionRequest;

                // Success is judged by the publisher's status text right after Start; anything
                // other than "Started" fails and replaces the publisher.
                if (_wifiPublisher.Status.ToString() != "Started")
                {
                    errorCode = ErrorCode.start_hotspot_failed;
                    LogHelper.WriteLog("StartandStopHotspot: WIFIDirect Start Failed");
                    ResetPublisher();
                }
            }
            catch (System.Exception ex)
            {
                errorCode = ErrorCode.start_hotspot_failed;
                LogHelper.WriteLog("Start hotspot : Catch exception: " + ex.Message);
                ResetPublisher();
            }
            // ICS starts only after the publisher has started. If ICS fails or throws, the
            // publisher is stopped and the failure code is returned.
            if (errorCode == ErrorCode.success)
            {
                try
                {
                    if (null == _icsControl)
                    {
                        _icsControl = new IcsControl();
                    }
                    Tuple<string, string,string> output = _icsControl.m_StartIcsService(ref errorCode, ref _IsCabled);
                    _CabledGuid = output.Item1;
                    _WifiGuid = output.Item2;
                    _InterfaceGuid = output.Item3;
                    if (errorCode != ErrorCode.success)
                    {
                        _wifiPublisher.Stop();
                    }
                }
                catch (System.Exception ex)
                {
                    errorCode = ErrorCode.start_hotspot_failed;
                    LogHelper.WriteLog("Start hotspot-ics : Catch exception: " + ex.Message);
                    _wifiPublisher.Stop();
                }
            }
            return errorCode;
        }

        /// <summary>
        /// stop hotspot
        /// </summary>
        private int Set_StopHotspot()
        {
            int errorCode = ErrorCode.success;
            try
            {
                if (null == _icsControl)
                {
                    _icsControl = new IcsControl();
                }
                // The ICS stop result is not checked; the code comes from the publisher steps
                // below.
                _icsControl.m_StopIcsService();
                //stop WifiDirect
                if (_wifiPublisher != null)
                {
                    // A running publisher must read "Stopped" after Stop; otherwise the code is
                    // stop_hotspot_failed and the publisher is replaced.
                    if ("Started" == _wifiPublisher.Status.ToString())
                    {
                        _wifiPublisher.Stop();
                        if (_wifiPublisher.Status.ToString() != "Stopped")
                        {
                            errorCode = ErrorCode.stop_hotspot_failed;                          
                            ResetPublisher();
                        }
                    }
                    else
                    {
                        // A publisher that was not running gives hotspot_not_started and is
                        // replaced.
                        errorCode = ErrorCode.hotspot_not_started;
                        ResetPublisher();
                    }
                }
                
            }
            catch (System.Exception ex)
            {
                errorCode = ErrorCode.catch_stop_hotspot_exceptioin;
                LogHelper.WriteLog("Stop hotspot: catch exception: " + ex.Message);
                ResetPublisher();
            }
            return errorCode;
        }
        /// <summary>
        /// get HotspotNetworkList
        /// </summary>
        public string[] GetHostedNetworkList()
        {
            string[] MacList = null;
            int Count = 0;
            if (_IsHotspotStarted)
            {
                try
                {
                    if (null == _icsControl)
                    {
                        _icsControl = new IcsControl();
                    }
                    // IcsControl sets Count through ref, and that many MACs are read from the
                    // array.
                    MacList = _icsControl.m_GetDeviceList(ref Count);
                    for (int i = 0; i < Count; i++)
                    {
                        DeviceInfo item = new DeviceInfo();
                        item.peerMac = MacList[i];
                        // Entries are appended without duplicate checks and without _Locker;
                        // GetHotspotSetting clears them after use.
                        _DeviceList.Add(item);
                    }
                }
                catch (System.Exception e)
                {
                    LogHelper.WriteLog("GetHostedNetworkList exception:" + e.Message);
                }
            }
            // Returns null when the hotspot is off.
            return MacList;
        }
        /// <summary>
        /// store the name and password and other information
        /// </summary>
        private bool SetInfoInRegistry()
        {
            string subkey = @"Software\Evritra\ImController\PluginData\LorleNia";
            try
            {
                // CreateSubKey opens the key or creates it under HKLM, which needs the admin
                // rights the public methods check for.
                RegistryKey rKey = Registry.LocalMachine.CreateSubKey(subkey);
                if (_IsRemember == true)
                {
                    rKey.SetValue("Ssid", _Ssid);
                    rKey.SetValue("Passwd", _Passwd);
                }
                else
                {
                    // With remembering off, the saved name and password are removed; false means a
                    // missing value does not throw.
                    rKey.DeleteValue("Ssid", false);
                    rKey.DeleteValue("Passwd", false);
                }
                // bool.ToString writes "True" or "False", which GetInfoInRegistry lowercases
                // before comparing.
                rKey.SetValue("Status", _IsHotspotStarted.ToString());
                rKey.SetValue("IsSleepboxChecked", _IsPreventSleep.ToString());
                RegistryKey rKeySub = rKey.CreateSubKey("Notify");
                // The Notify subkey gets "true" only when prevent-sleep is chosen and the hotspot
                // is running.
                if (_IsPreventSleep && _IsHotspotStarted)
                {
                    rKeySub.SetValue("PreventSleep", "true");
                }
                else
                {
                    rKeySub.SetValue("PreventSleep", "false");
                }
                rKeySub.Close();
                rKey.Close();
            }
            catch (System.Exception e)
            {
                LogHelper.WriteLog("Set Registry exception:" + e.Message);
                // Any registry error is logged and reported as false; SetHotspotSetting passes
                // this on as its result.
                return false;
            }
            return true;
        }
        /// <summary>
        /// get the name and password and other information
        /// </summary>
        private void GetInfoInRegistry(ref string ssid, ref string passwd,ref bool remember,ref bool preventSleep,ref bool status)
        {
            string subkey = @"Software\Evritra\ImController\PluginData\LorleNia";
            try
            {
                // A missing key returns at once, leaving every ref argument as the caller set it.
                RegistryKey rKey = Registry.LocalMachine.OpenSubKey(subkey);
                if (rKey == null)
                {
                    return;
                }
                object obj = rKey.GetValue("Ssid");
                // Remember is inferred from the values present. A saved Ssid without a Passwd
                // still fills ssid but sets remember to false.
                if (obj == null)
                {
                    remember = false;
                }
                else
                {
                    remember = true;                    
                    ssid = obj.ToString();
                    obj = rKey.GetValue("Passwd");
                    if (obj == null)
                    {
                        remember = false;
                    }
                    else
                    {
                        passwd = obj.ToString();
                    }
                }
                obj = rKey.GetValue("Status");
                if (obj == null)
                {
                    status  = false;
                }
                else
                {
                    // Status and prevent-sleep count as true only for the text "true" in any case;
                    // a missing value gives false.
                    status = obj.ToString().ToLower() == "true";
                }
                obj = rKey.GetValue("IsSleepboxChecked");
                if (obj == null)
                {
                    preventSleep = false;
                }
                else
                {
                    preventSleep = obj.ToString().ToLower() == "true";
                }
                rKey.Close();
            }
            catch (System.Exception e)
            {
                LogHelper.WriteLog("Get Registry exception:" + e.Message);
                return;
            }
            return;
        }
        /// <summary>
        /// do rollback if mobile clients can't get information which it need
        /// </summary>
        private void RollbackInfo()
        {
            try
            {
                // Polls every 10 seconds while the hotspot is on; the first pass runs straight
                // away.
                while (_IsHotspotStarted)
                {
                    // The count is read before the lock, and the indices below are used under the
                    // lock.
                    int count = _RollbackList.Count;
                    if (count > 0)
                    {
                        lock (_Locker)
                        {
                            // The walk runs backwards so removing an entry does not shift the ones
                            // not yet visited.
                            for (int i = count - 1; i >= 0; i--)
                            {
                                DeviceInfo item = _RollbackList[i];
                                GetInformation(item);
                                // Once an IP is found, the peer leaves the rollback list and
                                // rejoins _DeviceList, unless that MAC is already listed there.
                                if (item.peerIP != "")
                                {
                                    _RollbackList.Remove(item);
                                    int listed = 0;
                                    for (int j = 0; j < _DeviceList.Count; j++)
                                    {
                                        if (_DeviceList[j].peerMac == item.peerMac)
                                        {
                                            listed = 1;
                                        }
                                    }
                                    if (listed == 0)
                                    {
                                        _DeviceList.Add(item);
                                    }
                                }
                            }
                        }
                    }
                    Thread.Sleep(10 * 1000);
                }
            }
            catch (System.Exception e)
            {
                LogHelper.WriteLog("RollbackInfo exception:" + e.Message);
            }
        }
        /// <summary>
        /// monitor the mobile client's status
        /// when mobile client connect 10 seconds and cant't connect Evritra hotspot
        /// then remove the mobile client in the _devicelist
        /// </summary>
        private void UpdateDeviceInfo()
        {
            try
            {
                while (_IsHotspotStarted)
                {
                    // The count and entries are read outside the lock; only the moves below take
                    // _Locker.
                    int count = _DeviceList.Count;
                    int listed;
                    int deviceStatus;
                    if (count > 0)
                    {
                        for (int i = count - 1; i >= 0; i--)
                        {
                            DeviceInfo item = _DeviceList[i];
                            // A peer with an IP has its status queried. A failed query moves it to
                            // the rollback list, skipping the add when its MAC is already there.
                            if (item.peerIP != "")
                            {
                                item.Count = 0;
                                deviceStatus = item.peerStatus;
                                // This uses _icsControl without a null check; it was created
                                // during construction.
                                int returnCode = _icsControl.m_GetDeviceStatus(item.peerIP, ref deviceStatus);
                                item.peerStatus = deviceStatus;
                                if (returnCode != ErrorCode.success)
                                {
                                    if (_IsHotspotStarted == false)
                                    {
                                        return;
                                    }
                                    listed = 0;
                                    for (int j = 0; j < _RollbackList.Count; j++)
                                    {
                                        if (_RollbackList[j].peerMac == item.peerMac)
                                        {
                                            listed = 1;
                                        }
                                    }
                                    lock (_Locker)
                                    {
                                        _DeviceList.Remove(item);
                                        if (listed == 0)
                                        {
                                            _RollbackList.Add(item);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A peer without an IP is moved after passing more than one check:
                                // Count goes 0 to 1 to 2, and on the third pass, about 20 seconds
                                // after the first, it moves. A new connection request resets Count
                                // to 0.
                                if (item.Count > 1)
                                {
                                    if (_IsHotspotStarted == false)
                                    {
                                        return;
                                    }
                                    listed = 0;
                                    for (int j = 0; j < _RollbackList.Count; j++)
                                    {
                                        if (_RollbackList[j].peerMac == item.peerMac)
                                        {
                                            listed = 1;
                                        }
                                    }
                                    lock (_Locker)
                                    {
                                        _DeviceList.Remove(item);
                                        if (listed == 0)
                                        {
                                            _RollbackList.Add(item);
                                        }
                                    }                             
                                }
                                else
                                {
                                    item.Count++;
                                }
                            }
                        }
                    }                   
                    Thread.Sleep(10 * 1000);
                }
            }
            catch (System.Exception e)
            {
                LogHelper.WriteLog("UpdateDeviceInfo exception: " + e.Message);
            }
        }
        /// <summary>
        /// decrypt input with Aes and appropriate key which is encrypted by RSAProvier with public key
        /// </summary>
        private string Decrypt(string input, string encryptedKeyText)
        {
            // Without the key pair from GetKey, nothing can be decrypted and "" is returned.
            if (ProviderXmlString == "")
            {
                return "";
            }
            RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider(new CspParameters {ProviderType=1, });
            rsaKey.FromXmlString(ProviderXmlString);
            byte[] encrytedKey = Convert.FromBase64String(encryptedKeyText);
            // The AES key is unwrapped with RSA PKCS#1 v1.5 padding, since false means no OAEP.
            // Base64 or RSA errors here come before the try and reach the caller.
            byte[] byte_key=rsaKey.Decrypt(encrytedKey, false);
            
                // Convert the input string to a byte array and decrypt the array.
            byte[] byte_cipherText = Convert.FromBase64String(input);
            try
            {
                AesManaged aesKey = new AesManaged();
                aesKey.Padding = PaddingMode.PKCS7;
                // The unwrapped key must be a valid AES length (16, 24 or 32 bytes), otherwise the
                // catch returns "".
                aesKey.Key = byte_key;
                byte[] arrayIVByte = new byte[16];
                // The IV is 16 zero bytes, so the client must encrypt with the same IV.
                aesKey.IV = arrayIVByte;
                ICryptoTransform decryptor = aesKey.CreateDecryptor();
                MemoryStream memoryStream_Decrypt = new MemoryStream();
                CryptoStream cryptoStream_Decrypt = new CryptoStream(memoryStream_Decrypt, decryptor, CryptoStreamMode.Write);
                cryptoStream_Decrypt.Write(byte_cipherText, 0, byte_cipherText.Length);
                // Closing the stream flushes the last block and removes the PKCS7 padding; the
                // result is read as UTF-8 text.
                cryptoStream_Decrypt.Close();
                byte[] decryptByte = memoryStream_Decrypt.ToArray();
                return System.Text.Encoding.UTF8.GetString(decryptByte);
            }
            catch (System.Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// reset and start microsoft wifi direct virtual adapter if stoped
        /// </summary>
        private bool ResetVirtualAdapter()
        {
            // The check runs only while the hotspot is off; when it is on, true is returned at
            // once.
            if (!_IsHotspotStarted)
            {
                try
                {
                    string Path = "\\\\.\\ROOT\\StandardCimv2";
                    string Class_Name = "MSFT_NetAdapter";
                    using (ManagementClass classObj = new ManagementClass(Path + ":" + Class_Name))
                    {

                        // Any MSFT_NetAdapter instance whose description contains the Wi-Fi Direct
                        // virtual adapter text makes this return false, which the caller reports
                        // as adapter_not_plug_in.
                        foreach (ManagementBaseObject inst in classObj.GetInstances())
                        {
                            if (inst["InterfaceDescription"].ToString().Contains("Microsoft Wi-Fi Direct Virtual Adapter"))
                            {
                                return false;
                            }
                        }
                    }                   
                }
                catch (System.Exception ex)
                {
                    // A WMI failure is logged and the method falls through to true.
                    LogHelper.WriteLog(ex.Message);
                }
            }
            return true;
        }
    }
}
