/*
 * Defines the integer result codes used across the program. Every failure code also has a
 * lowercase second name with the same value, so either spelling can be compared against a result.
 */
namespace LorleNia
{
    /// <summary>
    /// Zero means success; every failure code runs one apart from 1000 to 1025, with no gaps, so
    /// each new code should take the next free number.
    /// </summary>
    internal class ErrorCode
    {
        /// <summary>
        /// A result counts as success only when it equals zero. Because these are const fields,
        /// their values are copied into calling code at compile time, so renumbering requires
        /// rebuilding every assembly that uses them.
        /// </summary>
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
        /// A null peer address (1012) and a zero-length one (1013) have separate codes so the two
        /// cases stay distinguishable. MAC addresses use the same split at 1017 and 1018.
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
        public const int ERROR_RPCREG_NOT_AVAILABLE = 1024;
        public const int ERROR_ADAPTER_NOT_PLUG_IN = 1025;

        /// <summary>
        /// Each name below aliases one code above, 16 in all. Codes 1010 to 1015, 1017, 1018, 1020,
        /// 1022 and 1023 have no alias.
        /// </summary>
        public const int success = ERROR_SUCCESS;
        public const int no_privilage = ERROR_NO_ADMIN_PRIVILEGE;
        public const int ics_cabled_not_privilage = ERROR_USER_NO_RIGHT;
        public const int ics_status_not_enabled = ERROR_ICS_DISABLED;
        public const int ics_init_failed = ERROR_ICS_INITIALIZE_FAIL;
        public const int adapter_status_error = ERROR_WIFI_INITIALIZE_FAIL;
        /// <summary>
        /// registry_error carries the SSID failure value 1005, and the next alias carries the key
        /// failure value 1006.
        /// </summary>
        public const int registry_error = ERROR_SET_SSID_FAILED;
        public const int passwd_null_or_decode_error = ERROR_SET_KEY_FAILED;
        public const int network_condition_not_fit = ERROR_ICS_START_FAILED;
        public const int start_hotspot_failed = ERROR_HOSTNETWORK_START_FAILED;
        public const int stop_hotspot_failed = ERROR_HOSTNETWORK_STOP_FAILED;
        /// <summary>
        /// Maps to the forced stop failure, 1016, not the ordinary stop failure 1009 on the line
        /// above.
        /// </summary>
        public const int catch_stop_hotspot_exceptioin = ERROR_HOSTNETWORK_FORCESTOP_FAILED;
        public const int hotspot_not_started = ERROR_NOHOTSPOT_RUNNING;
        public const int cabled_error = ERROR_NO_CABLE;
        public const int rpcreg_not_avaliable = ERROR_RPCREG_NOT_AVAILABLE;
        public const int adapter_not_plug_in = ERROR_ADAPTER_NOT_PLUG_IN;
    }
}
