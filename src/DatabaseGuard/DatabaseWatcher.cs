/*
 * Keeps the site database and permissions files in place by pairing a polling loop with a file
 * system watcher. RunGuard starts the watcher on the engine folder. Then, every three minutes, it
 * copies each file to its backup path if the file exists, or copies the backup back if the file is
 * gone. A delete or rename of the site database raises an event that restores it straight away,
 * between polls. The loop and the watcher share only the FileHelper paths; isRunning stops the
 * loop and syncRoot guards the watcher field.
 */
using System;
using System.IO;
using System.Threading;
using GoldLimiterShared.Helpers;

namespace DatabaseGuard
{
    class DatabaseWatcher
    {
        /// <summary>
        /// Poll period for RunGuard. A stop request takes effect only after the current sleep,
        /// which can last this long, has ended.
        /// </summary>
        private const int CheckIntervalMs = 180000; //180000 i.e 3 minutes
        static DatabaseWatcher instance;
        /// <summary>
        /// Set by RunGuard and cleared by StopMonitoring; the loop reads it once per pass.
        /// </summary>
        bool isRunning;
        /// <summary>
        /// Created in StartWatching and null until RunGuard has run, so SetWatcherEnabled must not
        /// be called before that.
        /// </summary>
        FileSystemWatcher watcher;
        readonly object syncRoot = new object();

        // Single tone
        public static DatabaseWatcher GetInstance()
        {
            // Creates the instance lazily on the first call; later calls return the same object.
            if (instance == null)
            {
                instance = new DatabaseWatcher();
            }
            return instance;
        }

        //На тот случай если монитор сан перестанет работать, а LSP продолжит
        public void StopMonitoring()
        {
            // Ends only the polling loop; the file system watcher stays enabled and its handlers
            // keep restoring.
            isRunning = false;
        }

        private void BackupSitesDatabase()
        {
            try
            {
                if (File.Exists(FileHelper.SitesDatabaseLocation))
                {
                    // Overwrites the previous backup, so each poll that finds the file replaces
                    // the backup with the current copy.
                    File.Copy(FileHelper.SitesDatabaseLocation, FileHelper.BackupSitesDatabaseLocation, true);
                }
            }
            catch (Exception ex)
            {
                // Errors such as a locked file are logged and swallowed, so one failed copy does
                // not end the loop or the event handler.
                Logger.LogException(ex);
            }
        }

        private void BackupPermissions()
        {
            try
            {
                // There is no existence check here; RunGuard calls this only after finding the
                // file, and a missing file would land in the catch.
                File.Copy(FileHelper.PermissionsLocation, FileHelper.BackupPermissionLocation, true);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
        private void RestoreSitesDatabase()
        {
            try
            {
                if (File.Exists(FileHelper.BackupSitesDatabaseLocation))
                {
                    // Overwrite is allowed so the copy still succeeds if the file reappears
                    // between the check and this call.
                    File.Copy(FileHelper.BackupSitesDatabaseLocation, FileHelper.SitesDatabaseLocation, true);
                }
                else
                {
                    // With no backup to copy, the site updater's CheckForUpdate is called instead.
                    SiteUpdate.SiteDatabaseUpdater.GetInstance().CheckForUpdate();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void RestorePermissions()
        {
            try
            {
                if (File.Exists(FileHelper.BackupPermissionLocation))
                {
                    // Overwrite is false, so if the permissions file reappears before this copy,
                    // File.Copy throws, the existing file is left alone, and the error is only
                    // logged.
                    File.Copy(FileHelper.BackupPermissionLocation, FileHelper.PermissionsLocation, false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }



        public void SetWatcherEnabled(bool enabled)
        {
            lock (syncRoot)
            {
                // Turning this off stops OnDeleted and OnRenamed from firing; the three-minute
                // poll still restores the file.
                watcher.EnableRaisingEvents = enabled;
            }
        }

        private void StartWatching()
        {
            lock (syncRoot)
            {
                // Only name changes are reported because of the FileName notify filter, and the
                // Filter below narrows them to the site database file.
                watcher = new FileSystemWatcher(FileHelper.LSPEngineFolder);
                watcher.NotifyFilter = NotifyFilters.FileName;
                // Only watch sites.Database
                watcher.Filter = Strings.file_name_sites_database;
                // Add event handlers.
                watcher.Renamed += OnRenamed;
                watcher.Deleted += OnDeleted;

                // Begin watching.
                watcher.EnableRaisingEvents = true;
            }
        }

        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            // Restores at once instead of waiting up to three minutes for the next poll.
            RestoreSitesDatabase();
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            // A rename moves the file away from its watched name, so it is handled like a delete
            // and the backup is copied back to the original path.
            RestoreSitesDatabase();
        }

        public void RunGuard()
        {
            isRunning = true;
            Logger.LogNotice(Strings.db_protector_start);
            //Начать следить за папкой LSP с настройками.
            StartWatching();
            try
            {
                // Each pass sleeps before checking, so the first backup is made three minutes
                // after start, not at start.
                while (this.isRunning)
                {
                    // Sleep for defined time period and restore database if it is missing in location.
                    Thread.Sleep(CheckIntervalMs);
                    //Создадим бэкапы если файлы есть
                    if (File.Exists(FileHelper.SitesDatabaseLocation))
                    {
                        BackupSitesDatabase();
                    }
                    else
                    {
                        RestoreSitesDatabase();
                    }
                    // The permissions file has no watcher, so only this poll restores it.
                    if (File.Exists(FileHelper.PermissionsLocation))
                    {
                        BackupPermissions();
                    }
                    else
                    {
                        RestorePermissions();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes the loop ends RunGuard for good, while the watcher
                // keeps running.
                Logger.LogException(ex);
            }
        }
    }
}
