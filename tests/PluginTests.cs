/*
 * Checks what surrounds the hotspot commands: the RSA key GetKey hands out, logging switched by
 * the config file, the SleepControl.exe helper that each new host starts, power events, and
 * adapters already in WMI. HelperPids and Arguments find helper processes by reading /proc, so the
 * tests that use them expect a Linux /proc file system. Each test builds its machine through
 * NewHost or StartedHost. Where a test moves or rewrites a file beside the plug-in, it puts the
 * file back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using completionHandler;
using Example;
using Xunit;
using static LorleNia.Tests.TestMachine;

namespace LorleNia.Tests
{
    /// <summary>
    /// the plug-in's start, its log, the helper beside it and the WMI events it follows
    /// </summary>
    [Collection("Plugin")]
    public class PluginTests
    {
        [Fact]
        public void GetKeyAnswersAnRsaPublicKeyBlob()
        {
            string blob = Value(NewHost(false).Send("GetKey"), "Key");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // ImportCspBlob throws on anything that is not a CSP key blob, and PublicOnly
                // shows the blob carries no private key.
                rsa.ImportCspBlob(Convert.FromBase64String(blob));
                Assert.True(rsa.PublicOnly);
                Assert.Equal(2048, rsa.KeySize);
            }
        }

        [Fact]
        public void TheLogIsWrittenOnlyWhenTheConfigSaysYes()
        {
            string config = Path.Combine(Folder, "LorleNia.dll.config");
            string log = Path.Combine(Folder, "LorleNia.log");
            string yes = File.ReadAllText(config);
            try
            {
                // Turning YES into NO in the config switches the log off, and the config is
                // rewritten before each NewHost. The log is deleted after the host is made, so
                // only GetCapability could have written it.
                File.WriteAllText(config, yes.Replace("YES", "NO"));
                Host host = NewHost(false);
                File.Delete(log);
                host.Send("GetCapability");
                Assert.False(File.Exists(log));
                File.WriteAllText(config, yes);
                NewHost(false).Send("GetCapability");
                Assert.Contains("GetCapability: Errorcode: 0", File.ReadAllText(log));
            }
            finally
            {
                // The config beside the plug-in is shared by every test, so it is restored even
                // when an assert fails.
                File.WriteAllText(config, yes);
            }
        }

        private static List<int> HelperPids()
        {
            // Only numeric /proc entries are processes. An entry whose command line contains
            // SleepControl.exe counts as a helper.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(x => x.All(char.IsDigit) && Arguments(x).Contains("SleepControl.exe")).Select(int.Parse).ToList();
        }

        private static string Arguments(string pid)
        {
            try
            {
                // cmdline holds the arguments, each ended by a NUL character. A process that exits
                // between the directory listing and this read causes an IOException, which is
                // treated as no arguments.
                return File.ReadAllText("/proc/" + pid + "/cmdline");
            }
            catch (IOException)
            {
                return "";
            }
        }

        [Fact]
        public void TheHelperRunsWithTheWifiAdaptersFolder()
        {
            List<int> before = HelperPids();
            Host host = NewHost(false);
            // Single requires that making the host started exactly one new helper.
            int helper = HelperPids().Except(before).Single();
            // The NUL separators show that the helper's last argument must be 0001.
            Assert.EndsWith("SleepControl.exe\u00000001\u0000", Arguments(helper.ToString()));
            Assert.Equal("true,0", Result(host.Send("GetCapability")));
        }

        [Fact]
        public void EndingTheHelperStopsTheHotspot()
        {
            List<int> before = HelperPids();
            Host host = StartedHost(false);
            // Killing the helper must stop the hotspot with no command sent: Status turns False,
            // the adapter and sharing go, and GetCapability answers 1024, the code also given when
            // the helper cannot start.
            Process.GetProcessById(HelperPids().Except(before).Single()).Kill();
            WaitFor(() => "False" == (string)Setting("Status"));
            Assert.Null(Adapter("Wi-Fi Direct Virtual Adapter"));
            Assert.False(AnyShared());
            Assert.Equal("false,1024", Result(host.Send("GetCapability")));
        }

        [Fact]
        public void WithoutTheHelperTheHotspotIsUnsupported()
        {
            string helper = Path.Combine(Folder, "SleepControl.exe");
            string log = Path.Combine(Folder, "LorleNia.log");
            // The helper is moved aside so the host cannot start it, and moved back in finally for
            // later tests.
            File.Move(helper, helper + ".away");
            try
            {
                Host host = NewHost(false);
                File.Delete(log);
                Assert.Equal("false,1024", Result(host.Send("GetCapability")));
                Assert.Contains("cannot start", File.ReadAllText(log));
            }
            finally
            {
                File.Move(helper + ".away", helper);
            }
        }

        [Fact]
        public void ASuspendTurnsTheHotspotOffAndItStartsAgain()
        {
            Host host = StartedHost(false);
            // The stub publisher stops only on event type 4, so event 7 must leave the hotspot on,
            // while 4 turns it off and sets the stored Status to False.
            PowerEvent(7);
            Assert.Equal("True", Value(host.Send("GetHotspotSetting"), "IsMobileHotspotOn"));
            PowerEvent(4);
            Assert.Equal("False", Value(host.Send("GetHotspotSetting"), "IsMobileHotspotOn"));
            Assert.Equal("False", Setting("Status"));
            host.Send("GetKey");
            Assert.Equal("true,0", Result(host.Send(Start)));
            host.Send(Stop);
        }

        [Fact]
        public void MyHandlerKeepsTheLastObjectReady()
        {
            NewHost(false);
            MyHandler handler = new MyHandler();
            Assert.False(handler.IsComplete);
            Assert.Null(handler.ReturnObject);
            ManagementOperationObserver observer = new ManagementOperationObserver();
            observer.ObjectReady += handler.Done;
            // The asserts follow Get at once, with no wait, and ReturnObject is expected to hold
            // the Wi-Fi adapter.
            new ManagementObjectSearcher(new ManagementScope(@"\\.\ROOT\StandardCimv2"), new ObjectQuery("SELECT * FROM MSFT_NetAdapter")).Get(observer);
            Assert.True(handler.IsComplete);
            Assert.Equal(Machine.WifiGuid, handler.ReturnObject["InterfaceGuid"]);
        }

        [Fact]
        public void AStartWithAWiFiDirectAdapterLeftOverIsRefused()
        {
            Host host = NewHost(false);
            // An adapter carrying only the Wi-Fi Direct description is put in place before the
            // start, and the start is then refused with 1025.
            ManagementObject adapter = new ManagementClass(AdapterPath).CreateInstance();
            adapter["InterfaceDescription"] = "Microsoft Wi-Fi Direct Virtual Adapter";
            adapter.Put();
            host.Send("GetKey");
            Assert.Equal("false,1025", Result(host.Send(Start)));
        }
    }
}
