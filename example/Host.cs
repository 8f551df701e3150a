// Stand-in for the host program that loads the plug-in: it describes the machine to the stand-ins, loads
// LorleNia.dll from its own folder as a Windows host does (by a path whose last separator is '\'), and sends
// it requests, one a line: "Command Key=value ...".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Win32;
using MobileHotSpotContracts = Evritra.Modern.Contracts.MobileHotSpotContracts;

namespace Example
{
    /// <summary>
    /// the machine's adapters: Ethernet and Wi-Fi, connected, and with "hosted" a hosted network virtual adapter
    /// </summary>
    public static class Machine
    {
        public const string EthernetGuid = "{1E1A6A3C-6F2B-4C1D-9E2A-000000000001}";
        public const string WifiGuid = "{1E1A6A3C-6F2B-4C1D-9E2A-000000000002}";
        public const string HostedGuid = "{1E1A6A3C-6F2B-4C1D-9E2A-000000000003}";
        public const int HostedIndex = 3;

        public static void Describe(bool hosted)
        {
            RegistryKey folder = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002bE10318}\0001");
            folder.SetValue("NetCfgInstanceId", WifiGuid);
            folder.Close();
            AddAdapter(EthernetGuid, "Intel(R) Ethernet Connection I219-LM", 1, 14);
            AddAdapter(WifiGuid, "Intel(R) Wi-Fi 6 AX201 160MHz", 2, 9);
            if (hosted)
            {
                AddAdapter(HostedGuid, "Microsoft Hosted Network Virtual Adapter", HostedIndex, 9);
            }
        }

        private static void AddAdapter(string guid, string description, int index, int medium)
        {
            ManagementObject adapter = new ManagementClass(@"\\.\ROOT\StandardCimv2:MSFT_NetAdapter").CreateInstance();
            adapter["InterfaceGuid"] = guid;
            adapter["InterfaceDescription"] = description;
            adapter["InterfaceIndex"] = index;
            adapter["NdisPhysicalMedium"] = medium;
            adapter["MediaConnectState"] = 1;
            adapter["State"] = 2;
            adapter.Put();
            ManagementObject connection = new ManagementClass(@"\\.\ROOT\Microsoft\HomeNet:HNet_ConnectionProperties").CreateInstance();
            connection["Connection"] = "HNet_Connection.Guid=\"" + guid + "\"";
            connection["IsIcsPublic"] = false;
            connection["IsIcsPrivate"] = false;
            connection.Put();
        }
    }

    /// <summary>
    /// the host's side of the plug-in: sends request lines and returns each response's XML
    /// </summary>
    public class Host
    {
        private readonly object _Plugin;
        private readonly MethodInfo _HandleRequest;
        private string _KeyBlob = "";

        public Host()
        {
            string folder = Path.GetDirectoryName(typeof(Host).Assembly.Location);
            Assembly plugin = Assembly.LoadFrom(folder + "\\LorleNia.dll");
            _Plugin = Activator.CreateInstance(plugin.GetType("LorleNia.Plugin"));
            _HandleRequest = _Plugin.GetType().GetMethod("HandleRequest");
        }

        /// <summary>
        /// sends "Command Key=value ..."; a ShareKey goes as the hotspot's app sends it, encrypted under the
        /// key from the last GetKey
        /// </summary>
        public string Send(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<MobileHotSpotContracts.Item> items = new List<MobileHotSpotContracts.Item>();
            foreach (string word in words.Skip(1))
            {
                int split = word.IndexOf('=');
                string key = (split < 0) ? word : word.Substring(0, split);
                string value = (split < 0) ? "" : word.Substring(split + 1);
                if (key == "ShareKey" && _KeyBlob != "")
                {
                    value = EncryptShareKey(value, items);
                }
                items.Add(new MobileHotSpotContracts.Item { Key = key, value = value });
            }
            StringWriter request = new StringWriter();
            new XmlSerializer(typeof(MobileHotSpotContracts.HotspotRequest)).Serialize(request, new MobileHotSpotContracts.HotspotRequest { HotspotSetting = items.ToArray() });
            string response = (string)_HandleRequest.Invoke(_Plugin, new object[] { words[0], request.ToString() });
            if (words[0] == "GetKey" && null != response)
            {
                MobileHotSpotContracts.HotspotResponse keyResponse = (MobileHotSpotContracts.HotspotResponse)new XmlSerializer(typeof(MobileHotSpotContracts.HotspotResponse)).Deserialize(new StringReader(response));
                _KeyBlob = (keyResponse.SettingList ?? new MobileHotSpotContracts.Item[0]).Where(x => x.Key == "Key").Select(x => x.value).FirstOrDefault() ?? "";
            }
            return response;
        }

        /// <summary>
        /// AES (random key, zero IV, PKCS7) for the password, with the AES key RSA-encrypted (PKCS#1 v1.5) in PublicKey
        /// </summary>
        private string EncryptShareKey(string password, List<MobileHotSpotContracts.Item> items)
        {
            using (Aes aes = Aes.Create())
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                aes.IV = new byte[16];
                aes.Padding = PaddingMode.PKCS7;
                byte[] plain = Encoding.UTF8.GetBytes(password);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                rsa.ImportCspBlob(Convert.FromBase64String(_KeyBlob));
                items.Add(new MobileHotSpotContracts.Item { Key = "PublicKey", value = Convert.ToBase64String(rsa.Encrypt(aes.Key, false)) });
                return Convert.ToBase64String(cipher);
            }
        }
    }

    public static class Program
    {
        /// <param name="args">"hosted": the machine has a hosted network virtual adapter</param>
        public static void Main(string[] args)
        {
            Machine.Describe(args.Contains("hosted"));
            Host host = new Host();
            string line;
            while (null != (line = Console.ReadLine()))
            {
                if (line.Trim() != "")
                {
                    Console.WriteLine(host.Send(line));
                }
            }
            // the agent's device threads run while a hotspot is on: the host's end ends them
            Environment.Exit(0);
        }
    }
}
