/*
 * Holds compile-time constants: the service name, which also names its data folder, log messages,
 * the sites database file name, a marker for checking a time reply, and time server host names.
 * Because they are const, the values are compiled into each caller.
 */
namespace GoldLimiterShared.Helpers
{
    /// <summary>
    /// The resource strings that the service reads.
    /// </summary>
    public static class Strings
    {
        public const string GLProtector = "GLProtector";
        public const string service_crash = "Service crashed: ";
        /// <summary>
        /// FileHelper places this name in the LSP engine folder for the database and adds .bak to
        /// it for the backup.
        /// </summary>
        public const string file_name_sites_database = "sites.Database";
        public const string db_protector_start = "Database protector started";
        public const string timer_service_start = "Timer service started";
        public const string timer_service_stop = "Timer service stopped";
        public const string nt_time_sync_init = "Network time sync started";
        public const string nt_time_sync_ok = "Network time sync finished";
        // Marker at offset 38 of a NIST daytime reply.
        public const string uc_ajax_time_format = "UTC(NIST)";

        /// <summary>
        /// The same host appears as both time_nist_gov_server and time_nist_gov_server1.
        /// </summary>
        public const string time_nist_gov_server = "time.nist.gov";
        public const string ntp_nasa_gov_server = "ntp.nasa.gov";
        public const string time_nist_gov_server1 = "time.nist.gov";
        public const string nistzero_rmutp_ac_th_server = "nistzero.rmutp.ac.th";
        public const string _2_us_pool_ntp_org_server = "2.us.pool.ntp.org";
        public const string ntp_gamma_thn_ac_th_server = "ntp.gamma.thn.ac.th";
        public const string ntp_ucsd_edu_server = "ntp.ucsd.edu";
        public const string _2_2or3_us_pool_ntp_org_server = "2.2or3.us.pool.ntp.org";
        public const string cronos_cis_strath_ac_uk_server = "cronos.cis.strath.ac.uk";
        public const string nist_time_server_com_server = "nist.time-server.com";
    }
}
