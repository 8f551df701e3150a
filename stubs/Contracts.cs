// Stand-in for the host program's contract types (Evritra.Modern.Contracts.MobileHotSpotContracts): the
// request and response records that the host and the plug-in exchange as XML.
namespace Evritra.Modern.Contracts.MobileHotSpotContracts
{
    public class Item
    {
        public string Key { get; set; }
        public string value { get; set; }
    }

    public class CapabilityResponse
    {
        public Item[] CapabilityList { get; set; }
    }

    public class HotspotResponse
    {
        public Item[] SettingList { get; set; }
    }

    public class HotspotRequest
    {
        public Item[] HotspotSetting { get; set; }
    }
}
