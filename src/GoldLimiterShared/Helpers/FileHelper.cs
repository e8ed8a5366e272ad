/*
 * Builds the service's paths under the common application data folder. Both folder properties
 * create their folder each time they are read, so every file path property returns a path whose
 * parent folder exists. The sites database sits in the LSP engine folder, while its backup, the
 * permissions files, the update timestamp and the log sit one level above it.
 */
using System;
using System.IO;

namespace GoldLimiterShared.Helpers
{
    /// <summary>
    /// Where the service keeps its files: a folder named after the service under the common
    /// application data folder, with the LSP engine folder inside it. Named folders exist.
    /// </summary>
    public static class FileHelper
    {
        public static string ApplicationProgramDataFolder
        {
            get { return CreatedFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Strings.GLProtector)); }
        }

        public static string LSPEngineFolder
        {
            get { return CreatedFolder(Path.Combine(ApplicationProgramDataFolder, "LSPEngine")); }
        }

        public static string SitesDatabaseLocation
        {
            // Reading this creates both the program folder and the LSP engine folder inside it.
            get { return Path.Combine(LSPEngineFolder, Strings.file_name_sites_database); }
        }

        public static string BackupSitesDatabaseLocation
        {
            // The backup lies beside the engine folder, not inside it.
            get { return Path.Combine(ApplicationProgramDataFolder, Strings.file_name_sites_database + ".bak"); }
        }

        public static string PermissionsLocation
        {
            get { return Path.Combine(ApplicationProgramDataFolder, "permissions.dat"); }
        }

        public static string BackupPermissionLocation
        {
            get { return Path.Combine(ApplicationProgramDataFolder, "permissions.dat.bak"); }
        }

        public static string AutoUpdateTimeStampLocation
        {
            get { return Path.Combine(ApplicationProgramDataFolder, "AutoUpdateTimeStamp.txt"); }
        }

        public static string ServiceLogFileLocation
        {
            get { return Path.Combine(ApplicationProgramDataFolder, "service.log"); }
        }

        public static void Move(string from, string to)
        {
            // File.Move throws if the destination already exists.
            File.Move(from, to);
        }

        private static string CreatedFolder(string folder)
        {
            // CreateDirectory does nothing when the folder already exists, so repeated reads don't
            // fail.
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
