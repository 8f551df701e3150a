using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Example;
using Microsoft.Win32;
using Xunit;

namespace LorleNia.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another and shares one PluginFixture
    /// among them. This matters because every test changes the same WMI, registry and files.
    /// </summary>
    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    /// <summary>
    /// a fresh registry and temporary folder (netsh's state), and the plug-in loaded as a Windows host loads it
    /// </summary>
    public class PluginFixture
    {
        public PluginFixture()
        {
            string temp = Path.Combine(Path.GetTempPath(), "LorleNia.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            // MONO_REGISTRY_PATH moves the Registry class's storage into the new folder. TMPDIR
            // moves the temporary folder, which is where NetshState looks for the netsh state
            // file.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", temp);
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            Assembly.LoadFrom(TestMachine.Folder + "\\LorleNia.dll");
        }
    }

    /// <summary>
    /// the example's machine, made anew for each test, and what the tests read of it
    /// </summary>
    public static class TestMachine
    {
        public const string SettingsKey = @"Software\Evritra\ImController\PluginData\LorleNia";
        public const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\Network Connections";
        public const string AdapterPath = @"\\.\ROOT\StandardCimv2:MSFT_NetAdapter";
        public const string ConnectionPath = @"\\.\ROOT\Microsoft\HomeNet:HNet_ConnectionProperties";
        public const string NeighborPath = @"\\.\ROOT\StandardCimv2:MSFT_NetNeighbor";
        public const string Start = "StartAndStopHotspot MobileHotspotStart=true ShareName=Lorle ShareKey=password1";
        public const string Stop = "StartAndStopHotspot MobileHotspotStart=false";

        public static string Folder
        {
            get { return Path.GetDirectoryName(typeof(TestMachine).Assembly.Location); }
        }

        public static Host NewHost(bool hosted)
        {
            // Adapters, connections and neighbours from earlier tests are deleted before
            // Machine.Describe sets up this machine.
            foreach (string path in new[] { AdapterPath, ConnectionPath, NeighborPath })
            {
                foreach (ManagementObject instance in Instances(path))
                {
                    instance.Delete();
                }
            }
            // The false argument lets the delete pass when the key does not exist.
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(PolicyKey, false);
            // The state file is deleted so the wait below can succeed only once the new host has
            // written mode=allow.
            File.Delete(NetshState);
            Machine.Describe(hosted);
            Host host = new Host();
            WaitFor(() => Netsh("mode") == "allow");
            return host;
        }

        /// <summary>
        /// a new host whose hotspot is started with the Start line
        /// </summary>
        public static Host StartedHost(bool hosted)
        {
            Host host = NewHost(hosted);
            host.Send("GetKey");
            Assert.Equal("true,0", Result(host.Send(Start)));
            return host;
        }

        public static List<ManagementObject> Instances(string path)
        {
            using (ManagementClass classObj = new ManagementClass(path))
            {
                return classObj.GetInstances().Cast<ManagementObject>().ToList();
            }
        }

        public static ManagementObject Adapter(string description)
        {
            // Gives the first adapter whose description contains the text, or null when none does.
            return Instances(AdapterPath).FirstOrDefault(x => x["InterfaceDescription"].ToString().Contains(description));
        }

        public static ManagementObject Connection(string guid)
        {
            // The Connection property holds a path such as HNet_Connection.Guid="{...}", so a
            // substring test on the GUID finds the entry.
            return Instances(ConnectionPath).FirstOrDefault(x => x["Connection"].ToString().Contains(guid));
        }

        public static bool AnyShared()
        {
            // Both flags are cast to bool, so every connection instance must have both of them
            // set.
            return Instances(ConnectionPath).Any(x => (bool)x["IsIcsPublic"] || (bool)x["IsIcsPrivate"]);
        }

        public static void AddNeighbor(object interfaceIndex, string mac)
        {
            ManagementObject neighbor = new ManagementClass(NeighborPath).CreateInstance();
            neighbor["InterfaceIndex"] = interfaceIndex;
            neighbor["IPAddress"] = "127.0.0.1";
            neighbor["LinkLayerAddress"] = mac;
            neighbor.Put();
        }

        public static void PowerEvent(int eventType)
        {
            ManagementObject power = new ManagementClass(@"\\.\root\CIMV2:Win32_PowerManagementEvent").CreateInstance();
            power["EventType"] = eventType;
            // The suspend test relies on this put reaching the Win32_PowerManagementEvent watcher
            // that the stub publisher starts.
            power.Put();
        }

        public static string NetshState
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("TMPDIR"), "netsh-hostednetwork"); }
        }

        public static string Netsh(string name)
        {
            if (!File.Exists(NetshState))
            {
                return null;
            }
            // Lines have the form name=value; for example, a line mode=allow gives Netsh("mode") =
            // "allow". The first matching line wins, and a missing file or name gives null.
            return File.ReadAllLines(NetshState).Where(x => x.StartsWith(name + "=")).Select(x => x.Substring(name.Length + 1)).FirstOrDefault();
        }

        public static object Setting(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                return key.GetValue(name);
            }
        }

        /// <summary>
        /// the value of the response's item with that key
        /// </summary>
        public static string Value(string xml, string key)
        {
            // Answers hold Item elements, each with a Key child and a lower-case value child. A
            // key that is not found gives null.
            return XDocument.Parse(xml).Descendants("Item").Where(x => (string)x.Element("Key") == key).Select(x => (string)x.Element("value")).FirstOrDefault();
        }

        /// <summary>
        /// ActionResult or MobileHotspotFeatureSupported, then ErrorCode
        /// </summary>
        public static string Result(string xml)
        {
            // For an answer with ActionResult false and ErrorCode 1006 this gives "false,1006".
            // GetCapability answers carry MobileHotspotFeatureSupported instead of ActionResult.
            return (Value(xml, "ActionResult") ?? Value(xml, "MobileHotspotFeatureSupported")) + "," + Value(xml, "ErrorCode");
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 100 ms apart, which is about ten seconds, then asserts once
            // more so that a timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
