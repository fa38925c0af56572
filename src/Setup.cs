using System.IO;

namespace SfCheck
{
    /// <summary>
    /// Registers the link scheme that the join page opens, with an Apps &amp; features entry, and takes
    /// both away again. Everything is per user, so no administrator is needed.
    /// </summary>
    public static class Setup
    {
        public static void Install(IRegistry registry, IInstallFiles files, string exePath, string localAppData,
            string scheme)
        {
            // The link must keep working after the downloaded file is deleted, so it points at a copy.
            string dir = Path.Combine(localAppData, "SfCheck");
            string copy = Path.Combine(dir, "SfCheck.exe");
            files.CreateDirectory(dir);
            if (!files.Exists(copy) || !files.SameBytes(exePath, copy)) { files.Copy(exePath, copy); }
            files.RemoveZoneMark(copy);

            string classes = ClassesKey(scheme);
            registry.SetString(classes, "", "URL:SfCheck");
            registry.SetString(classes, "URL Protocol", "");
            registry.SetString(classes + @"\shell\open\command", "", "\"" + copy + "\" \"%1\"");

            string entry = UninstallKey(scheme);
            registry.SetString(entry, "DisplayName", "SfCheck");
            registry.SetString(entry, "DisplayVersion", ReportEnv.Current().Version);
            registry.SetString(entry, "UninstallString", "\"" + copy + "\" --uninstall " + scheme);
            registry.SetDword(entry, "EstimatedSize", (int)((files.Length(copy) + 1023) / 1024));
            registry.SetDword(entry, "NoModify", 1);
            registry.SetDword(entry, "NoRepair", 1);
        }

        public static void Uninstall(IRegistry registry, string scheme)
        {
            registry.DeleteTree(ClassesKey(scheme));
            registry.DeleteTree(UninstallKey(scheme));
        }

        private static string ClassesKey(string scheme) => @"Software\Classes\" + scheme;

        private static string UninstallKey(string scheme) => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + scheme;
    }
}
