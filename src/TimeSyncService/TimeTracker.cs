/*
 * Runs a one-second loop that publishes a Unix time, in seconds, to a named shared memory segment.
 * Start seeds startTime from GetUnixTime, which asks a randomly chosen daytime server over TCP
 * port 13 up to five times and otherwise falls back to the system clock. Each second, the
 * tick-count time elapsed since the seed is added to it. While no network time has been received,
 * the seed is retried after 120 seconds and then every 600 seconds. Start blocks until Stop clears
 * isRunning, then closes the shared memory.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using GoldLimiterShared.Helpers;

namespace TimeSyncService
{
    /// <summary>
    /// Keeps its own clock. It is seeded from network time, or from the system clock as a
    /// fallback, at start and at each resync attempt, then advanced by tick count and published
    /// to shared memory every second.
    /// </summary>
    class TimeTracker
    {
        private const int TickIntervalMs = 1000;
        /// <summary>
        /// After a retry that still gets no network time, resyncThreshold moves from this value to
        /// ResyncIntervalSeconds.
        /// </summary>
        private const int InitialResyncSeconds = 120; //Сколько должно пройти секунд кумулятивно, что бы считалась что время слетело
        private const int ResyncIntervalSeconds = 600; //Интервал синхронизации времени с Интернет-сервером
        private const string TimerServiceName = "Global\\AxiomTimerService";
        static TimeTracker instance;
        bool isRunning;
        decimal startTime;
        decimal currentTime;
        /// <summary>
        /// Set only by a successful parse in GetNetworkTime and never cleared, so once it is true
        /// the loop stops resyncing.
        /// </summary>
        bool networkTimeReceived;
        decimal resyncThreshold;
        decimal secondsSinceSync;
        /// <summary>
        /// Fractional, because milliseconds are divided as a decimal.
        /// </summary>
        decimal elapsedSeconds;
        Timing.TickClock tickClock;
        GLProtector.Helpers.SharedMemoryHelper sharedMemory;

        public TimeTracker()
        {
            resyncThreshold = InitialResyncSeconds;
        }

        public static TimeTracker GetInstance()
        {
            if (instance == null)
            {
                instance = new TimeTracker();
            }
            return instance;
        }

        public decimal GetCurrentValue()
        {
            return currentTime;
        }

        public void SetCurrentValue(decimal value)
        {
            // The loop recomputes currentTime from startTime on each tick, so a value set here
            // lasts until the next tick at most.
            currentTime = value;
        }

        // Get the network time
        private DateTime GetNetworkTime(bool toLocalTime)
        {
            //Извлекаем список опорных серверов точного времени
            Random random = new Random(DateTime.Now.Millisecond);
            //Получаем универсальное (транзитивное на все пояса) время
            DateTime result = DateTime.UtcNow;
            string response = string.Empty;
            string[] servers = new string[10];
            servers[0] = Strings.time_nist_gov_server;
            servers[1] = Strings.ntp_nasa_gov_server;
            servers[2] = Strings.time_nist_gov_server1;
            servers[3] = Strings.nistzero_rmutp_ac_th_server;
            servers[4] = Strings._2_us_pool_ntp_org_server;
            servers[5] = Strings.ntp_gamma_thn_ac_th_server;
            servers[6] = Strings.ntp_ucsd_edu_server;
            servers[7] = Strings._2_2or3_us_pool_ntp_org_server;
            servers[8] = Strings.cronos_cis_strath_ac_uk_server;
            servers[9] = Strings.nist_time_server_com_server;
            // Each try picks a server at random, so the same server can be asked more than once.
            int attempt = 0;
            while (attempt < 5)
            {
                try
                {
                    // The daytime service sends one text line and closes the connection, so
                    // ReadToEnd returns when the server hangs up.
                    using (StreamReader reader = new StreamReader(new TcpClient(servers[random.Next(0, servers.Length)], 13).GetStream()))
                    {
                        response = reader.ReadToEnd();
                    }
                    // A reply that is too short or has a different marker at offset 38 counts as a
                    // failed attempt, and the next attempt runs.
                    if (response.Length > 47 && response.Substring(38, 9).Equals(Strings.uc_ajax_time_format))
                    {
                        // Fields are read at fixed offsets: a day number at 1 to 5, then two-digit
                        // year, month, day, hour, minute and second at 7, 10, 13, 16, 19 and 22.
                        int julianDay = int.Parse(response.Substring(1, 5));
                        int year = int.Parse(response.Substring(7, 2));
                        int month = int.Parse(response.Substring(10, 2));
                        int day = int.Parse(response.Substring(13, 2));
                        int hour = int.Parse(response.Substring(16, 2));
                        int minute = int.Parse(response.Substring(19, 2));
                        int second = int.Parse(response.Substring(22, 2));

                        // The day number decides which century offset is added to the two-digit
                        // year.
                        if (julianDay > 51544)
                            year += 2000;
                        else
                            year += 1999;

                        // Parse errors or invalid dates throw here and are swallowed below,
                        // counting as a failed attempt.
                        result = new DateTime(year, month, day, hour, minute, second);
                        if (toLocalTime)
                            result = result.ToLocalTime();
                        networkTimeReceived = true;

                        break;
                    }
                }
                catch (Exception)
                {
                }
                attempt++;
            }
            // If all five attempts fail, result is still the UtcNow captured on entry and
            // networkTimeReceived stays false.
            return result;
        }

        private double GetNetworkUnixTime()
        {
            Logger.LogNotice(Strings.nt_time_sync_init);
            DateTime networkTime = GetNetworkTime(false);
            // Logged even when every attempt failed and the system clock was used.
            Logger.LogNotice(Strings.nt_time_sync_ok);

            // For example, 1970-01-02 00:00:00 gives 86400 seconds; dates before 1970 are clamped
            // to 0.
            TimeSpan span = networkTime - new DateTime(1970, 1, 1);
            if (span.TotalSeconds < 0)
            {
                return 0;
            }
            else
            {
                return span.TotalSeconds;
            }
        }
        private decimal GetUnixTime()
        {
            try
            {
                // The fallback runs only if something here throws; network failures are already
                // absorbed inside GetNetworkTime.
                return (decimal)GetNetworkUnixTime();
            }
            catch
            {
                return tickClock.GetUnixTime();
            }
        }

        private void WriteCurrentTime()
        {
            sharedMemory.SeekToBegin();
            // Always written at offset 0, replacing the previous value, and truncated to whole
            // seconds: 12345.9 is written as 12345.
            sharedMemory.Write((long)currentTime);
        }

        public void Start()
        {
            //Подождем минимальным интервал, что б shared memory объект успел проинициализироваться в потоке службы
            Thread.Sleep(2000);

            Logger.LogNotice(Strings.timer_service_start);
            try
            {
                // The segment is 1024 bytes, but the shown code writes only one long at its start.
                sharedMemory = new GLProtector.Helpers.SharedMemoryHelper(TimerServiceName, 1024);
                sharedMemory.Create();

                tickClock = new Timing.TickClock();
                startTime = this.GetUnixTime();
                currentTime = startTime;
                secondsSinceSync = 0;
                int startTick = tickClock.CaptureTickCount();
                isRunning = true;
                while (this.isRunning)
                {
                    // Decimal division keeps fractions: 2500 ms becomes 2.5 seconds.
                    elapsedSeconds = tickClock.GetElapsedMs(startTick) / TickIntervalMs;
                    // The time is always recomputed from startTime plus tick elapsed since the
                    // last seed, so system clock changes do not move it between seeds.
                    currentTime = startTime + elapsedSeconds;
                    secondsSinceSync = elapsedSeconds;
                    Thread.Sleep(TickIntervalMs);
                    // currentTime is computed before the sleep and written after it, so the
                    // published value is about one second old.
                    WriteCurrentTime();
                    // For example, with no network at start, the tick where secondsSinceSync first
                    // exceeds 120 reseeds. If that still fails, the threshold becomes 600, so the
                    // next retry comes after more than 600 seconds.
                    if (!networkTimeReceived && secondsSinceSync > resyncThreshold)
                    {
                        currentTime = startTime = this.GetUnixTime();
                        // Sets a new tick baseline so that elapsed time counts from the new seed.
                        startTick = tickClock.CaptureTickCount();
                        if (!networkTimeReceived)
                        {
                            resyncThreshold = ResyncIntervalSeconds;
                        }
                        secondsSinceSync = 0;
                    }
                }
                // Reached only after Stop; an exception skips Close and goes to the catch.
                sharedMemory.Close();
                Logger.LogNotice(Strings.timer_service_stop);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public void Stop()
        {
            isRunning = false;
        }
    }
}
