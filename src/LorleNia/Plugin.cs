/*
 * Maps a command name to a method of one HotSpotAgent that lives as long as the Plugin and serves
 * every request. Only SetHotspotSetting and StartAndStopHotspot read the request XML, which is
 * deserialized into a HotspotRequest first. Whatever the agent returns is serialized with an
 * XmlSerializer built for its runtime type, so each response class keeps its own element names.
 */
using System.IO;
using System.Xml.Serialization;
using MobileHotSpotContracts = Evritra.Modern.Contracts.MobileHotSpotContracts;

namespace LorleNia
{
    /// <summary>
    /// the plug-in's start: the host sends each request here, by the name of the agent's method
    /// </summary>
    public class Plugin
    {
        private HotSpotAgent _Agent;

        public Plugin()
        {
            _Agent = new HotSpotAgent();
        }

        /// <returns>the response as XML, or null for an unknown command</returns>
        public string HandleRequest(string command, string requestXml)
        {
            // Unknown commands return null before any serializing, and their request XML is never
            // read.
            object response;
            switch (command)
            {
                case "GetCapability": response = _Agent.GetCapability(); break;
                case "GetHotspotSetting": response = _Agent.GetHotspotSetting(); break;
                case "SetHotspotSetting": response = _Agent.SetHotspotSetting(ReadRequest(requestXml)); break;
                case "GetKey": response = _Agent.GetKey(); break;
                case "StartAndStopHotspot": response = _Agent.StartAndStopHotspot(ReadRequest(requestXml)); break;
                default: return null;
            }
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(response.GetType()).Serialize(writer, response);
                return writer.ToString();
            }
        }

        private static MobileHotSpotContracts.HotspotRequest ReadRequest(string requestXml)
        {
            // A null request XML reaches the agent as a null request instead of failing in the
            // deserializer.
            if (null == requestXml)
            {
                return null;
            }
            using (StringReader reader = new StringReader(requestXml))
            {
                return (MobileHotSpotContracts.HotspotRequest)new XmlSerializer(typeof(MobileHotSpotContracts.HotspotRequest)).Deserialize(reader);
            }
        }
    }
}
