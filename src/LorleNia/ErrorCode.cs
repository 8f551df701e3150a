using completionHandler;
using ICSService;
using System.Management;

namespace LorleNia
{
    /// <summary>
    /// Zero means success; every failure code runs one apart from 1000 to 1023, with no gaps, so
    /// each new code should take the next free number.
    /// </summary>
    internal class ErrorCode
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_NO_ADMIN_PRIVILEGE = 1000;
        public const int ERROR_USER_NO_RIGHT = 1001;
        public const int ERROR_ICS_DISABLED = 1002;    //ICS disable error
        public const int ERROR_ICS_INITIALIZE_FAIL = 1003;
        public const int ERROR_WIFI_INITIALIZE_FAIL = 1004;
        public const int ERROR_SET_SSID_FAILED = 1005;
        public const int ERROR_SET_KEY_FAILED = 1006;
        public const int ERROR_ICS_START_FAILED = 1007;
        public const int ERROR_HOSTNETWORK_START_FAILED = 1008;//Hostnetwork start failed
        public const int ERROR_HOSTNETWORK_STOP_FAILED = 1009;//Hostnetwork stop failed
        public const int ERROR_GETPEERLIST_FAILED = 1010;
        public const int ERROR_IPRESOLVING_FAILED = 1011;
        /// <summary>
        /// Null and zero-length peer addresses get separate codes, as do MAC addresses below, so
        /// callers can tell which check failed.
        /// </summary>
        public const int ERROR_PEERIPADD_NULL = 1012;
        public const int ERROR_PEERIPADD_LEN_ZERO = 1013;
        public const int ERROR_WSA_STARTUP = 1014;
        public const int ERROR_GETNAMEINFO_FAILED = 1015;
        public const int ERROR_HOSTNETWORK_FORCESTOP_FAILED = 1016;
        public const int ERROR_MACADDR_NULL = 1017;
        public const int ERROR_MACADDR_LEN_ZERO = 1018;
        public const int ERROR_NOHOTSPOT_RUNNING = 1019;
        public const int ERROR_HOTSPOT_ALREADY_RUNNING = 1020;
        public const int ERROR_NO_CABLE = 1021;
        public const int ERROR_INDEX = 1022;
        public const int ERROR_IP_INVALID = 1023;
    }
}
