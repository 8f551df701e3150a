/*
 * Looks up network adapters and neighbours as WMI instances, switches connection sharing by
 * setting the IsIcsPublic and IsIcsPrivate flags on HNet_ConnectionProperties instances, and
 * configures the hosted network by running netsh and judging its exit code. Physical adapters are
 * chosen by NdisPhysicalMedium, leaving out any whose description contains "Virtual Adapter",
 * while virtual adapters are found by a substring of their description. An adapter is tied to its
 * sharing settings through a Connection key built from its InterfaceGuid, and to its neighbours
 * through InterfaceIndex. The class keeps no state: every call reads the instances afresh, so each
 * result follows what WMI holds at that moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using LorleNia;
using Microsoft.Win32;

namespace ICS_CORE
{
    /// <summary>
    /// Cast to int into m_GetDeviceStatus's status: Online is 0 and Offline is 1.
    /// </summary>
    public enum StatusCode
    {
        Online,
        Offline
    }

    /// <summary>
    /// reads the adapters and peers through WMI, shares the connection (ICS) and drives the hosted network with netsh;
    /// every int it returns is an ErrorCode
    /// </summary>
    public class IcsControl
    {
        private const string NetAdapterPath = @"\\.\ROOT\StandardCimv2:MSFT_NetAdapter";
        private const string NetNeighborPath = @"\\.\ROOT\StandardCimv2:MSFT_NetNeighbor";
        /// <summary>
        /// Both are matched as substrings of InterfaceDescription, so "Microsoft Hosted Network
        /// Virtual Adapter" matches the first; since both contain "Virtual Adapter", FindAdapter
        /// never takes them as physical.
        /// </summary>
        private const string HostedAdapter = "Hosted Network Virtual Adapter";
        private const string WiFiDirectAdapter = "Wi-Fi Direct Virtual Adapter";
        private const int MediumWifi = 9;
        private const int MediumEthernet = 14;

        /// <summary>
        /// the InterfaceGuid of the Wi-Fi adapter, or ""
        /// </summary>
        public string m_GetWirelessGUID()
        {
            // connected is false, so a Wi-Fi adapter is found whether or not it has a link.
            ManagementBaseObject wifi = FindAdapter(GetInstances(NetAdapterPath), MediumWifi, false);
            return (null == wifi) ? "" : wifi["InterfaceGuid"].ToString();
        }

        /// <summary>
        /// Checks in order: group policy, WMI access, the Wi-Fi adapter's State, then (only when
        /// isStarted is false) a connected uplink; the first failing check decides the code.
        /// </summary>
        public int m_GetNetworkCapability(bool isStarted)
        {
            RegistryKey policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\Network Connections");
            if (null != policy)
            {
                object showSharedAccessUI = policy.GetValue("NC_ShowSharedAccessUI");
                policy.Close();
                // A missing policy key or value passes; only a value that converts to 0 reports
                // ICS as disabled.
                if (null != showSharedAccessUI && Convert.ToInt32(showSharedAccessUI) == 0)
                {
                    return ErrorCode.ERROR_ICS_DISABLED;
                }
            }
            List<ManagementBaseObject> adapters;
            try
            {
                adapters = GetInstances(NetAdapterPath);
            }
            catch (System.Exception ex)
            {
                // A failure while reading the adapters through WMI is logged and mapped to
                // ERROR_ICS_INITIALIZE_FAIL.
                LogHelper.WriteLog("m_GetNetworkCapability exception:" + ex.Message);
                return ErrorCode.ERROR_ICS_INITIALIZE_FAIL;
            }
            ManagementBaseObject wifi = FindAdapter(adapters, MediumWifi, false);
            // A missing Wi-Fi adapter and one whose State is anything but 2 give the same code.
            if (null == wifi || GetNumber(wifi, "State") != 2)
            {
                return ErrorCode.ERROR_WIFI_INITIALIZE_FAIL;
            }
            // With isStarted true this check is skipped; otherwise some connected physical
            // Ethernet or Wi-Fi adapter must exist, so an unplugged cable with connected Wi-Fi
            // still passes.
            if (!isStarted && null == FindAdapter(adapters, MediumEthernet, true) && null == FindAdapter(adapters, MediumWifi, true))
            {
                return ErrorCode.ERROR_NO_CABLE;
            }
            return ErrorCode.ERROR_SUCCESS;
        }

        public int m_InitHotstedNetwork()
        {
            // RunNetsh is true only when netsh exits with code 0.
            return RunNetsh("wlan set hostednetwork mode=allow") ? ErrorCode.ERROR_SUCCESS : ErrorCode.ERROR_WIFI_INITIALIZE_FAIL;
        }

        public int m_GetHostedNetworkSupported()
        {
            // Support is judged only by a hosted network adapter appearing among the WMI adapters;
            // netsh is not asked.
            if (null == FindVirtualAdapter(GetInstances(NetAdapterPath), HostedAdapter))
            {
                return ErrorCode.ERROR_HOSTNETWORK_START_FAILED;
            }
            return ErrorCode.ERROR_SUCCESS;
        }

        /// <summary>
        /// Runs three netsh commands in order and stops at the first that fails, so a failed start
        /// leaves the new SSID and key already set; each step has its own failure code.
        /// </summary>
        public int m_StartHostedNetwork(string ssid, string key)
        {
            if (!RunNetsh("wlan set hostednetwork ssid=\"" + ssid + "\""))
            {
                return ErrorCode.ERROR_SET_SSID_FAILED;
            }
            if (!RunNetsh("wlan set hostednetwork key=\"" + key + "\""))
            {
                return ErrorCode.ERROR_SET_KEY_FAILED;
            }
            if (!RunNetsh("wlan start hostednetwork"))
            {
                return ErrorCode.ERROR_HOSTNETWORK_START_FAILED;
            }
            return ErrorCode.ERROR_SUCCESS;
        }

        public int m_StopHotstedNetwork()
        {
            return RunNetsh("wlan stop hostednetwork") ? ErrorCode.ERROR_SUCCESS : ErrorCode.ERROR_HOSTNETWORK_STOP_FAILED;
        }

        /// <summary>
        /// shares a connected Ethernet adapter (isCabled 1), else the connected Wi-Fi adapter (isCabled 0),
        /// with the hosted network or Wi-Fi Direct virtual adapter
        /// </summary>
        /// <returns>(cabled GUID or "", Wi-Fi GUID, virtual adapter GUID)</returns>
        public Tuple<string, string, string> m_StartIcsService(ref int errorCode, ref int isCabled)
        {
            // All three GUIDs start empty and are returned even on failure, holding whatever was
            // found before it.
            string cabledGuid = "";
            string wifiGuid = "";
            string privateGuid = "";
            try
            {
                List<ManagementBaseObject> adapters = GetInstances(NetAdapterPath);
                ManagementBaseObject wifi = FindAdapter(adapters, MediumWifi, false);
                if (null != wifi)
                {
                    // The Wi-Fi GUID is reported even when that adapter is not connected.
                    wifiGuid = wifi["InterfaceGuid"].ToString();
                }
                // A connected Ethernet adapter is preferred as the shared uplink: with Ethernet
                // and Wi-Fi both connected, isCabled is 1 and cabledGuid is the Ethernet GUID.
                ManagementBaseObject publicAdapter = FindAdapter(adapters, MediumEthernet, true);
                if (null != publicAdapter)
                {
                    isCabled = 1;
                    cabledGuid = publicAdapter["InterfaceGuid"].ToString();
                }
                else
                {
                    isCabled = 0;
                    // Falls back to a connected physical Wi-Fi adapter; cabledGuid stays "".
                    publicAdapter = FindAdapter(adapters, MediumWifi, true);
                }
                // No uplink is connected: ERROR_NO_CABLE is returned before any sharing flag is
                // touched.
                if (null == publicAdapter)
                {
                    errorCode = ErrorCode.ERROR_NO_CABLE;
                    return Tuple.Create(cabledGuid, wifiGuid, privateGuid);
                }
                // The hosted network adapter is preferred over a Wi-Fi Direct one; if neither
                // exists, privateAdapter is null, FindConnection gives null and the start fails
                // just below.
                ManagementBaseObject privateAdapter = FindVirtualAdapter(adapters, HostedAdapter) ?? FindVirtualAdapter(adapters, WiFiDirectAdapter);
                List<ManagementObject> connections = GetConnections();
                ManagementObject publicConnection = FindConnection(connections, publicAdapter);
                ManagementObject privateConnection = FindConnection(connections, privateAdapter);
                if (null == publicConnection || null == privateConnection)
                {
                    errorCode = ErrorCode.ERROR_ICS_START_FAILED;
                    return Tuple.Create(cabledGuid, wifiGuid, privateGuid);
                }
                // privateGuid is filled only once both sides have sharing settings, so after any
                // earlier failure the third item is "".
                privateGuid = privateAdapter["InterfaceGuid"].ToString();
                // The public side is written before the private side; each Put stores one
                // instance's flag.
                publicConnection["IsIcsPublic"] = true;
                publicConnection.Put();
                privateConnection["IsIcsPrivate"] = true;
                privateConnection.Put();
                errorCode = ErrorCode.ERROR_SUCCESS;
            }
            catch (System.Exception ex)
            {
                // Any WMI exception, including one from Put, is logged and reported as
                // ERROR_ICS_START_FAILED.
                LogHelper.WriteLog("m_StartIcsService exception:" + ex.Message);
                errorCode = ErrorCode.ERROR_ICS_START_FAILED;
            }
            return Tuple.Create(cabledGuid, wifiGuid, privateGuid);
        }

        /// <summary>
        /// clears every IsIcsPublic and IsIcsPrivate that is set
        /// </summary>
        public int m_StopIcsService()
        {
            try
            {
                // Clears every connection whose flags are set, not only the pair set by
                // m_StartIcsService; a missing flag converts to false and that connection is left
                // alone.
                foreach (ManagementObject connection in GetConnections())
                {
                    if (Convert.ToBoolean(connection["IsIcsPublic"]) || Convert.ToBoolean(connection["IsIcsPrivate"]))
                    {
                        connection["IsIcsPublic"] = false;
                        connection["IsIcsPrivate"] = false;
                        connection.Put();
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog("m_StopIcsService exception:" + ex.Message);
                return ErrorCode.ERROR_ICS_INITIALIZE_FAIL;
            }
            return ErrorCode.ERROR_SUCCESS;
        }

        /// <summary>
        /// the MAC addresses of the neighbours on the hosted network
        /// </summary>
        public string[] m_GetDeviceList(ref int count)
        {
            List<string> macList = new List<string>();
            // Only neighbours of the hosted network adapter are listed; without that adapter count
            // is 0 and the array is empty.
            ManagementBaseObject hosted = FindVirtualAdapter(GetInstances(NetAdapterPath), HostedAdapter);
            if (null != hosted)
            {
                foreach (ManagementBaseObject neighbor in GetInstances(NetNeighborPath))
                {
                    if (GetNumber(neighbor, "InterfaceIndex") == GetNumber(hosted, "InterfaceIndex"))
                    {
                        // Addresses are returned as WMI stores them, without PlainMac's
                        // normalising.
                        macList.Add(neighbor["LinkLayerAddress"].ToString());
                    }
                }
            }
            count = macList.Count;
            return macList.ToArray();
        }

        /// <returns>(IP address, host name) of the neighbour with that MAC address, "" for what is not known</returns>
        public Tuple<string, string> m_GetpeerIpAndNameFromMac(string mac)
        {
            // Unlike the other methods this one throws for null or empty input, carrying the
            // ErrorCode in the message.
            if (null == mac)
            {
                throw new System.Exception("m_GetpeerIpAndNameFromMac: Errorcode: " + ErrorCode.ERROR_MACADDR_NULL);
            }
            if (mac == "")
            {
                throw new System.Exception("m_GetpeerIpAndNameFromMac: Errorcode: " + ErrorCode.ERROR_MACADDR_LEN_ZERO);
            }
            string ip = "";
            string name = "";
            foreach (ManagementBaseObject neighbor in GetInstances(NetNeighborPath))
            {
                // Compared after PlainMac, so "aa-bb-cc-dd-ee-ff" matches "AA:BB:CC:DD:EE:FF"; the
                // first matching neighbour on any interface wins.
                if (PlainMac(neighbor["LinkLayerAddress"].ToString()) == PlainMac(mac))
                {
                    ip = neighbor["IPAddress"].ToString();
                    break;
                }
            }
            if (ip != "")
            {
                try
                {
                    // Reverse lookup of the peer's address; a failure is only logged and the name
                    // stays "".
                    name = Dns.GetHostEntry(ip).HostName ?? "";
                }
                catch (System.Exception ex)
                {
                    LogHelper.WriteLog("m_GetpeerIpAndNameFromMac: no name for " + ip + ": " + ex.Message);
                }
            }
            return Tuple.Create(ip, name);
        }

        /// <summary>
        /// pings the peer for one second
        /// </summary>
        public int m_GetDeviceStatus(string ip, ref int status)
        {
            if (null == ip)
            {
                return ErrorCode.ERROR_PEERIPADD_NULL;
            }
            if (ip == "")
            {
                return ErrorCode.ERROR_PEERIPADD_LEN_ZERO;
            }
            IPAddress address;
            if (!IPAddress.TryParse(ip, out address))
            {
                return ErrorCode.ERROR_IP_INVALID;
            }
            try
            {
                using (Ping ping = new Ping())
                {
                    // Waits up to 1000 ms; any other status falls through to Offline with
                    // ERROR_IPRESOLVING_FAILED, the same result as a ping exception.
                    if (ping.Send(address, 1000).Status == IPStatus.Success)
                    {
                        status = (int)StatusCode.Online;
                        return ErrorCode.ERROR_SUCCESS;
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog("m_GetDeviceStatus exception:" + ex.Message);
            }
            status = (int)StatusCode.Offline;
            return ErrorCode.ERROR_IPRESOLVING_FAILED;
        }

        private static bool RunNetsh(string arguments)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true };
                using (Process netsh = Process.Start(startInfo))
                {
                    // Blocks with no timeout until netsh ends, so the caller waits for the whole
                    // command.
                    netsh.WaitForExit();
                    return netsh.ExitCode == 0;
                }
            }
            catch (System.Exception ex)
            {
                LogHelper.WriteLog("netsh exception:" + ex.Message);
                return false;
            }
        }

        private static List<ManagementBaseObject> GetInstances(string path)
        {
            using (ManagementClass classObj = new ManagementClass(path))
            {
                // ToList reads all instances while the ManagementClass is still open, before using
                // disposes it.
                return classObj.GetInstances().Cast<ManagementBaseObject>().ToList();
            }
        }

        private static List<ManagementObject> GetConnections()
        {
            // Sharing settings are read from the HomeNet namespace and cast to ManagementObject
            // because writing them back needs Put.
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\Microsoft\HomeNet");
            ObjectQuery query = new ObjectQuery("SELECT * FROM HNet_ConnectionProperties");
            return new ManagementObjectSearcher(scope, query).Get().Cast<ManagementObject>().ToList();
        }

        private static ManagementObject FindConnection(List<ManagementObject> connections, ManagementBaseObject adapter)
        {
            // A null adapter gives null, so a missing virtual adapter shows up as a missing
            // connection.
            if (null == adapter)
            {
                return null;
            }
            // The Connection value has the form HNet_Connection.Guid="<InterfaceGuid>" and is
            // compared as an exact string.
            string connection = "HNet_Connection.Guid=\"" + adapter["InterfaceGuid"] + "\"";
            return connections.FirstOrDefault(x => Convert.ToString(x["Connection"]) == connection);
        }

        /// <summary>
        /// the first physical adapter of that medium (connected, when asked)
        /// </summary>
        private static ManagementBaseObject FindAdapter(List<ManagementBaseObject> adapters, int medium, bool connected)
        {
            // A missing numeric property converts to 0 and a missing description to "", so such an
            // adapter never matches medium 9 or 14 but is not excluded as virtual.
            return adapters.FirstOrDefault(x => GetNumber(x, "NdisPhysicalMedium") == medium
                && !Convert.ToString(x["InterfaceDescription"]).Contains("Virtual Adapter")
                && (!connected || GetNumber(x, "MediaConnectState") == 1));
        }

        private static ManagementBaseObject FindVirtualAdapter(List<ManagementBaseObject> adapters, string description)
        {
            return adapters.FirstOrDefault(x => Convert.ToString(x["InterfaceDescription"]).Contains(description));
        }

        /// <summary>
        /// Convert.ToInt32 turns an absent (null) property into 0.
        /// </summary>
        private static int GetNumber(ManagementBaseObject instance, string propertyName)
        {
            return Convert.ToInt32(instance[propertyName]);
        }

        private static string PlainMac(string mac)
        {
            // Drops dashes and colons and upper-cases, e.g. "a0-b1:c2" becomes "A0B1C2".
            return mac.Replace("-", "").Replace(":", "").ToUpperInvariant();
        }
    }
}
