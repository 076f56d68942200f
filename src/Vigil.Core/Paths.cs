/*
 * Builds every data file path from one base folder, which an environment variable can redirect,
 * and reads environment flags for development runs. EnsureDataDir creates that folder when it is
 * missing and gives the built-in Users group modify rights, inherited by files and subfolders.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Vigil.Core
{
    public static class Paths
    {
        // Where all data lives: a folder under ProgramData. VIGIL_DATA_DIR redirects this for scratch runs.
        public static string DataDir
        {
            get
            {
                // An empty variable counts as unset and falls back to a Vigil folder under the
                // common application data path.
                string o = Environment.GetEnvironmentVariable("VIGIL_DATA_DIR");
                return !string.IsNullOrEmpty(o) ? o : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Vigil");
            }
        }

        // Scratch = the data folder has been redirected through VIGIL_DATA_DIR.
        public static bool Scratch => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VIGIL_DATA_DIR"));

        public static string DbFile => Path.Combine(DataDir, "vigil.db");
        public static string LogFile => Path.Combine(DataDir, "vigil.log");
        public static string LicenceDir => Path.Combine(DataDir, "Licence");

        public static bool DevExpired => Environment.GetEnvironmentVariable("VIGIL_DEV_EXPIRED") == "1";
        /// <summary>
        /// Demo is true only when the data folder is also redirected, so VIGIL_DEMO=1 on its own
        /// gives false.
        /// </summary>
        public static bool Demo => Scratch && Environment.GetEnvironmentVariable("VIGIL_DEMO") == "1";

        public static void EnsureDataDir()
        {
            var di = new DirectoryInfo(DataDir);
            // An existing folder returns early, so its permissions are never changed here.
            if (di.Exists) return;
            di.Create();
            try
            {
                DirectorySecurity acl = di.GetAccessControl();
                acl.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                di.SetAccessControl(acl);
            }
            catch { /* best effort */ }
        }
    }
}
