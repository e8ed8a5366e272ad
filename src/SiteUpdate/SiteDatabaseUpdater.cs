/*
 * Keeps a local sites database current by polling a published version number and replacing the
 * file when that number increases. Run loads the last installed version from disk, then calls
 * CheckForUpdate in a loop, pausing five minutes after the first check and thirty minutes after
 * each later one. An update downloads to a temporary file, pauses the database watcher, swaps the
 * file in, resets its owner and access, and records the new version so a restart does not fetch it
 * again.
 */
using System;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using DatabaseGuard;
using GoldLimiterShared.Helpers;
using HiddenStrings;

namespace SiteUpdate
{
    internal class SiteDatabaseUpdater
    {
        /// <summary>
        /// Both values are in milliseconds: 1800000 is 30 minutes between checks and 300000 is 5
        /// minutes after the first check.
        /// </summary>
        private const int CheckInterval = 1800000;
        private const int FirstCheckInterval = 300000;
        private const string VersionUrl = "http://updates.example/software_files/sites_version.txt";
        private const string DatabaseUrl = "http://updates.example/software_files/sites.db";

        private static SiteDatabaseUpdater _instance;
        private bool isRunning;
        /// <summary>
        /// Holds the installed version, or -1 when no record exists, so any published version of 0
        /// or more counts as newer.
        /// </summary>
        private long currentVersion;

        public static SiteDatabaseUpdater GetInstance()
        {
            if (_instance == null)
            {
                _instance = new SiteDatabaseUpdater();
            }

            return _instance;
        }

        internal void CheckForUpdate()
        {
            var client = new WebClient();
            try
            {
                try
                {
                    // The version text must parse as a long. Any download or parse failure is
                    // caught below and leaves the installed database untouched.
                    long latestVersion = long.Parse(client.DownloadString(VersionUrl));

                    // A missing database file forces a download even when the version is not
                    // newer.
                    if (latestVersion > currentVersion || !File.Exists(FileHelper.SitesDatabaseLocation))
                    {
                        Logger.LogNotice(StringLookup.GetString(486));

                        // Downloading to a random name inside the data folder means the live
                        // database is replaced only after the download completes.
                        string downloadPath = Path.Combine(FileHelper.ApplicationProgramDataFolder, Path.GetRandomFileName());
                        string backupPath = Path.Combine(FileHelper.ApplicationProgramDataFolder, Path.GetRandomFileName() + StringLookup.GetString(546));

                        client.DownloadFile(DatabaseUrl, downloadPath);

                        // The watcher is disabled during the swap, and the finally block
                        // re-enables it on every path, including paths that never reached this
                        // line.
                        DatabaseWatcher.GetInstance().SetWatcherEnabled(false);

                        if (File.Exists(FileHelper.SitesDatabaseLocation))
                        {
                            // The old file is moved aside rather than deleted, and it is removed
                            // only after the new file is in place and its access is set.
                            FileHelper.Move(FileHelper.SitesDatabaseLocation, backupPath);
                        }

                        FileHelper.Move(downloadPath, FileHelper.SitesDatabaseLocation);

                        using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                        {
                            // Two separate SetAccessControl calls are made: the first sets the
                            // owner to the current account, and the second applies a FullControl
                            // allow rule for that account.
                            var ownerSecurity = new FileSecurity();
                            ownerSecurity.SetOwner(identity.User);
                            File.SetAccessControl(FileHelper.SitesDatabaseLocation, ownerSecurity);

                            var accessSecurity = new FileSecurity();
                            accessSecurity.AddAccessRule(new FileSystemAccessRule(identity.User, FileSystemRights.FullControl, AccessControlType.Allow));
                            File.SetAccessControl(FileHelper.SitesDatabaseLocation, accessSecurity);
                        }

                        File.Delete(backupPath);

                        // The version is recorded only after the swap succeeds. An exception
                        // before this point keeps the old version, so the next check tries again.
                        currentVersion = latestVersion;
                        SaveTimeStamp();

                        Logger.LogNotice(StringLookup.GetString(656));
                    }
                    else
                    {
                        Logger.LogNotice(StringLookup.GetString(746));
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }
            finally
            {
                client.Dispose();
                DatabaseWatcher.GetInstance().SetWatcherEnabled(true);
            }
        }

        private void SaveTimeStamp()
        {
            try
            {
                Logger.LogNotice(StringLookup.GetString(808));
                // Stores the version as decimal text, which LoadTimeStamp parses back with
                // long.Parse.
                File.WriteAllText(FileHelper.AutoUpdateTimeStampLocation, currentVersion.ToString());
                Logger.LogNotice(StringLookup.GetString(876));
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void LoadTimeStamp()
        {
            try
            {
                if (File.Exists(FileHelper.AutoUpdateTimeStampLocation))
                {
                    Logger.LogNotice(StringLookup.GetString(956));
                    // A read or parse failure is logged and leaves currentVersion at its existing
                    // value, which is 0 on a first load.
                    currentVersion = long.Parse(File.ReadAllText(FileHelper.AutoUpdateTimeStampLocation));
                    Logger.LogNotice(StringLookup.GetString(1022));
                }
                else
                {
                    currentVersion = -1L;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public void Run()
        {
            isRunning = true;
            bool firstCheckDone = false;
            try
            {
                Logger.LogNotice(StringLookup.GetString(1114));
                LoadTimeStamp();

                // isRunning is only checked after each sleep, so Stop can take up to 30 minutes to
                // end the loop.
                while (isRunning)
                {
                    CheckForUpdate();

                    if (firstCheckDone)
                    {
                        Thread.Sleep(CheckInterval);
                    }
                    else
                    {
                        firstCheckDone = true;
                        Thread.Sleep(FirstCheckInterval);
                    }
                }

                Logger.LogNotice(StringLookup.GetString(1178));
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
