using System;
using System.IO;
using System.Linq;
using System.Management;
using Example;
using ICS_CORE;
using Microsoft.Win32;
using Windows.Devices.WiFiDirect;
using Xunit;
using static LorleNia.Tests.TestMachine;

namespace LorleNia.Tests
{
    /// <summary>
    /// capability, the hosted network and Wi-Fi Direct hotspots, their peers and the remembered settings
    /// </summary>
    [Collection("Plugin")]
    public class HotspotTests
    {
        /// <summary>
        /// The five-character key is shorter than the 8 to 63 characters the stub publisher
        /// accepts. The plug-in is expected to refuse it with 1006 on a hosted machine and with
        /// 1008 on a Wi-Fi Direct one.
        /// </summary>
        private const string ShortKeyStart = "StartAndStopHotspot MobileHotspotStart=true ShareName=Lorle ShareKey=short";

        [Fact]
        public void GetCapabilityFollowsTheAdaptersAndThePolicy()
        {
            Host host = NewHost(false);
            Assert.Equal("true,0", Result(host.Send("GetCapability")));
            // Each step keeps the changes made before it, so each new code shows which condition
            // is reported when several hold. With every adapter at MediaConnectState 7 the answer
            // is 1021. With the Wi-Fi adapter also gone it is 1004. With the sharing policy set to
            // 0 as well it is 1002.
            foreach (ManagementObject adapter in Instances(AdapterPath))
            {
                adapter["MediaConnectState"] = 7;
                adapter.Put();
            }
            Assert.Equal("false,1021", Result(host.Send("GetCapability")));
            Adapter("Wi-Fi").Delete();
            Assert.Equal("false,1004", Result(host.Send("GetCapability")));
            using (RegistryKey policy = Registry.LocalMachine.CreateSubKey(PolicyKey))
            {
                // The value goes under HKLM in the registry the fixture redirected, and NewHost
                // deletes the key again for the next test.
                policy.SetValue("NC_ShowSharedAccessUI", 0);
            }
            Assert.Equal("false,1002", Result(host.Send("GetCapability")));
        }

        [Fact]
        public void AHostedNetworkStartSharesTheCabledConnection()
        {
            Host host = NewHost(true);
            host.Send("GetKey");
            Assert.Equal("false,1006", Result(host.Send(ShortKeyStart)));
            // A refused start must not touch the hosted network: the state file still has no
            // started entry and no connection is shared.
            Assert.Null(Netsh("started"));
            Assert.False(AnyShared());
            // A second GetKey precedes this start as well. AStartWithNothingToStartFromIsRefused
            // shows that a start with no preceding GetKey is refused.
            host.Send("GetKey");
            Assert.Equal("true,0", Result(host.Send(Start)));
            Assert.Equal("yes", Netsh("started"));
            Assert.Equal("Lorle", Netsh("ssid"));
            // Sharing runs from the cabled adapter, marked public, to the hosted network's
            // adapter, marked private.
            Assert.True((bool)Connection(Machine.EthernetGuid)["IsIcsPublic"]);
            Assert.True((bool)Connection(Machine.HostedGuid)["IsIcsPrivate"]);
            host.Send(Stop);
        }

        [Fact]
        public void AHostedNetworkStopEndsSharing()
        {
            Host host = StartedHost(true);
            Assert.Equal("true,0", Result(host.Send(Stop)));
            Assert.Equal("no", Netsh("started"));
            Assert.False(AnyShared());
            // A second Stop finds nothing running and is expected to fail with 1019.
            Assert.Equal("false,1019", Result(host.Send(Stop)));
        }

        [Fact]
        public void HostedNetworkPeersAreListedByName()
        {
            Host host = StartedHost(true);
            AddNeighbor(Machine.HostedIndex, "AA-BB-CC-DD-EE-01");
            Assert.Equal("localhost,", Value(host.Send("GetHotspotSetting"), "DeviceList"));
            host.Send(Stop);
        }

        [Fact]
        public void GetDeviceStatusChecksTheAddressThenPings()
        {
            IcsControl ics = new IcsControl();
            int status = -1;
            // Each bad address is rejected with its own code and leaves status at -1. Only the
            // loopback address gets the answer 0 and the status Online.
            Assert.Equal(1012, ics.m_GetDeviceStatus(null, ref status));
            Assert.Equal(1013, ics.m_GetDeviceStatus("", ref status));
            Assert.Equal(1023, ics.m_GetDeviceStatus("not-an-ip", ref status));
            Assert.Equal(-1, status);
            Assert.Equal(0, ics.m_GetDeviceStatus("127.0.0.1", ref status));
            Assert.Equal((int)StatusCode.Online, status);
        }

        [Fact]
        public void PeerLookupChecksTheMacAndIgnoresItsCaseAndSeparators()
        {
            // NewHost(true) clears the neighbours left by earlier tests before this one is added.
            NewHost(true);
            AddNeighbor(Machine.HostedIndex, "AA-BB-CC-DD-EE-01");
            IcsControl ics = new IcsControl();
            // Null and empty MACs throw, and their codes are looked for in the exception message.
            // Lower-case, colon-separated input still has to match the upper-case,
            // hyphen-separated address stored in the neighbour.
            Assert.Contains("1017", Assert.ThrowsAny<Exception>(() => ics.m_GetpeerIpAndNameFromMac(null)).Message);
            Assert.Contains("1018", Assert.ThrowsAny<Exception>(() => ics.m_GetpeerIpAndNameFromMac("")).Message);
            Assert.Equal(Tuple.Create("127.0.0.1", "localhost"), ics.m_GetpeerIpAndNameFromMac("aa:bb:cc:dd:ee:01"));
        }

        [Fact]
        public void AWiFiDirectStartSharesTheCabledConnection()
        {
            Host host = NewHost(false);
            host.Send("GetKey");
            Assert.Equal("false,1008", Result(host.Send(ShortKeyStart)));
            Assert.Null(Adapter("Wi-Fi Direct Virtual Adapter"));
            host.Send("GetKey");
            Assert.Equal("true,0", Result(host.Send(Start)));
            // The stub publisher gives its adapter a new GUID on every start, so the GUID is read
            // back from WMI before its connection entry is looked up.
            string guid = Adapter("Wi-Fi Direct Virtual Adapter")["InterfaceGuid"].ToString();
            Assert.True((bool)Connection(guid)["IsIcsPrivate"]);
            Assert.True((bool)Connection(Machine.EthernetGuid)["IsIcsPublic"]);
            host.Send(Stop);
        }

        [Fact]
        public void WiFiDirectPeersAreListedByNameOrMac()
        {
            Host host = StartedHost(false);
            // Peer 02 has a neighbour entry and is listed by its address's name, localhost. Peer
            // 03 has none and is listed by the name it was raised with. The expected list keeps
            // the order in which the requests were raised.
            AddNeighbor(7, "AA-BB-CC-DD-EE-02");
            WiFiDirectConnectionListener.RaiseConnectionRequested("AA-BB-CC-DD-EE-02");
            WiFiDirectConnectionListener.RaiseConnectionRequested("AA-BB-CC-DD-EE-03");
            Assert.Equal("localhost,AA-BB-CC-DD-EE-03,", Value(host.Send("GetHotspotSetting"), "DeviceList"));
            host.Send(Stop);
        }

        [Fact]
        public void AWiFiDirectStopEndsSharingAndAllowsANewStart()
        {
            Host host = StartedHost(false);
            Assert.Equal("true,0", Result(host.Send(Stop)));
            // Stop must remove the virtual adapter, and a second start on the same host, after a
            // fresh GetKey, must succeed.
            Assert.Null(Adapter("Wi-Fi Direct Virtual Adapter"));
            Assert.False(AnyShared());
            host.Send("GetKey");
            Assert.Equal("true,0", Result(host.Send(Start)));
            host.Send(Stop);
        }

        [Fact]
        public void ARememberedStartKeepsTheSettingsWithThePasswordProtected()
        {
            Host host = NewHost(false);
            host.Send("GetKey");
            // Remember=true makes the start write its settings under the registry key NewHost
            // cleared.
            Assert.Equal("true,0", Result(host.Send(Start + " Remember=true PreventSleep=true")));
            Assert.Equal("Lorle", Setting("Ssid"));
            string passwd = (string)Setting("Passwd");
            string description;
            // The stored password differs from the one sent, and Encryption.Decrypt with a null
            // second argument turns it back into password1.
            Assert.NotEqual("password1", passwd);
            Assert.Equal("password1", Encryption.Decrypt(passwd, null, out description));
            Assert.Equal("True,True", Setting("Status") + "," + Setting("IsSleepboxChecked"));
            using (RegistryKey notify = Registry.LocalMachine.OpenSubKey(SettingsKey + @"\Notify"))
            {
                // PreventSleep is kept under the Notify subkey as the string true, while Status
                // and IsSleepboxChecked read back as True.
                Assert.Equal("true", notify.GetValue("PreventSleep"));
            }
            string setting = host.Send("GetHotspotSetting");
            Assert.Equal("True,Lorle,True,True", string.Join(",", new[] { "IsMobileHotspotOn", "ShareName", "Remember", "PreventSleep" }.Select(x => Value(setting, x))));
            host.Send(Stop);
        }

        [Fact]
        public void AStartWithoutANameUsesTheRememberedOne()
        {
            Host host = NewHost(true);
            host.Send("GetKey");
            host.Send(Start + " Remember=true");
            host.Send(Stop);
            // Overwriting the state file drops the ssid line of the first start, so the ssid check
            // below passes only if the nameless start writes it again. The line mode=allow is the
            // one NewHost waits for.
            File.WriteAllText(NetshState, "mode=allow\n");
            // A plain new Host, unlike NewHost, keeps the registry settings the remembered start
            // left.
            Host next = new Host();
            Assert.Equal("true,0", Result(next.Send("StartAndStopHotspot MobileHotspotStart=true")));
            Assert.Equal("Lorle", Netsh("ssid"));
            next.Send(Stop);
        }

        [Fact]
        public void AStartWithNothingToStartFromIsRefused()
        {
            Host host = NewHost(false);
            Assert.Equal("false,1005", Result(host.Send("StartAndStopHotspot MobileHotspotStart=true")));
            // With no GetKey at all, a start missing ShareName gives 1005, and a start with a name
            // and key gives 1006.
            Assert.Equal("false,1006", Result(host.Send(Start)));
        }

        [Fact]
        public void SetHotspotSettingForgetsOnlyWhileStarted()
        {
            Host host = NewHost(false);
            // Before a start, Remember=false is answered false. After a remembered start the same
            // request succeeds and removes Ssid and Passwd from the registry.
            Assert.Equal("false", Value(host.Send("SetHotspotSetting Remember=false"), "ActionResult"));
            host.Send("GetKey");
            host.Send(Start + " Remember=true");
            Assert.Equal("true", Value(host.Send("SetHotspotSetting Remember=false"), "ActionResult"));
            Assert.Null(Setting("Ssid"));
            Assert.Null(Setting("Passwd"));
            host.Send(Stop);
        }
    }
}
