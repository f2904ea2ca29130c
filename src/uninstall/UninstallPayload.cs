/*
 * Removes the program files of an installation, using the inventory file that sits beside this
 * executable, and leaves the private-data folder alone. It first checks for a marker file and
 * stops if a panel instance answers on its recorded loopback URL. It then checks every inventory
 * entry before it deletes anything, so a bad entry stops the run with nothing removed. Next it
 * deletes the listed files, prunes empty folders from the bottom up, and removes the shortcuts and
 * the per-user uninstall registry key, but only when the registry's install location matches this
 * folder. Errors exit with code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Net;
using Microsoft.Win32;

internal static class Uninstall
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Root is the folder that holds the running executable, and every inventory path is
            // resolved against it.
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!File.Exists(Path.Combine(root, ".ag-install-root"))) { throw new Exception("Installation marker not found. No files were removed."); }
            // Smoke mode needs exactly one argument equal to the flag; any other arguments still
            // run the normal flow, but errors go to the console.
            bool smoke = args.Length == 1 && args[0] == "--smoke-uninstall";
            if (smoke && !File.Exists(Path.Combine(root, ".qa-install"))) { throw new Exception("QA removal requires a disposable smoke installation."); }
            string infoPath = Path.Combine(root, "private-data", "instance.json");
            if (File.Exists(infoPath))
            {
                Match urlMatch = Regex.Match(File.ReadAllText(infoPath), "http://127\\.0\\.0\\.1:[0-9]{4,5}/");
                bool running = false;
                if (urlMatch.Success)
                {
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlMatch.Value);
                        request.Proxy = null; request.Timeout = 1500;
                        // The panel counts as running only if the response has the version header;
                        // refused connections, timeouts and error statuses raise WebException and
                        // leave running false.
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) { running = !String.IsNullOrEmpty(response.Headers["X-AG-Panel-Version"]); }
                    }
                    catch (WebException) { }
                }
                if (running) { throw new Exception("Quit the AI panel from its power button or tray menu before uninstalling."); }
            }

            // A missing inventory throws here, before any deletion.
            string[] files = File.ReadAllLines(Path.Combine(root, "installed-files.txt"));
            foreach (string rel in files)
            {
                // For example, "App-1.2.3/bin/a.dll" passes, while "App-1.2.3/../x" fails on its
                // ".." segment and "x/a.dll" fails the version prefix.
                if (!Regex.IsMatch(rel, "^App-\\d+\\.\\d+\\.\\d+/") || rel.Split('/', '\\').Any(part => part == ".." || part == ".") || Path.IsPathRooted(rel) || rel.Contains(":"))
                {
                    throw new Exception("Invalid installation inventory. No files were removed.");
                }
                string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
                // The appended separator stops a sibling folder such as root + "-old" from passing
                // the prefix test.
                if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("Invalid installation inventory. No files were removed.");
                }
                DirectoryInfo check = new DirectoryInfo(Path.GetDirectoryName(full));
                // Walks from the file's folder up to and including root, so a reparse point
                // anywhere on the path aborts the run.
                while (check != null && check.FullName.Length >= root.Length)
                {
                    if (check.Exists && (check.Attributes & FileAttributes.ReparsePoint) != 0) { throw new Exception("Installation contains a junction; no files were removed."); }
                    check = check.Parent;
                }
                if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) { throw new Exception("Installation contains a file link; no files were removed."); }
            }

            // Smoke mode skips the prompt; declining returns 0 with nothing changed.
            if (!smoke && MessageBox.Show(
                "Remove Lorralio Gaming AI Local Panel program files?\n\nYour private-data folder, history, approved edit backups, model engines and model files will be preserved. Close the panel first.",
                "Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return 0; }

            foreach (string rel in files)
            {
                string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
                // The path is checked again just before deletion, and a failure here can come
                // after earlier files were already deleted.
                if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !rel.StartsWith("App-", StringComparison.Ordinal))
                {
                    throw new Exception("Invalid installation inventory. No further files removed.");
                }
                DirectoryInfo ancestor = new DirectoryInfo(Path.GetDirectoryName(full));
                while (ancestor != null && ancestor.FullName.Length >= root.Length)
                {
                    if (ancestor.Exists && (ancestor.Attributes & FileAttributes.ReparsePoint) != 0) { throw new Exception("A junction was found; removal stopped."); }
                    ancestor = ancestor.Parent;
                }
                if (File.Exists(full)) { File.Delete(full); }
            }
            // Longer paths sort first, so root\App-1.2.3\bin is handled before root\App-1.2.3 and
            // child folders empty out before their parents.
            var folders = files.Select(rel => Path.GetDirectoryName(Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar))))).Distinct().OrderByDescending(p => p.Length).ToArray();
            foreach (string deepest in folders)
            {
                string folder = deepest;
                // Climbs while each folder is empty and not a reparse point; root itself fails the
                // prefix test, so root and any non-empty folder such as private-data survive.
                while (folder.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) == 0 && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                    folder = Path.GetDirectoryName(folder);
                }
            }

            string appTitle = "Lorralio Gaming AI Local Panel";
            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), appTitle + ".lnk");
            string startFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", appTitle);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LorralioGamingAILocalPanel"))
            {
                // Shortcuts are removed only when the registered location is this root, so those
                // of another installation are left.
                if (key != null && String.Equals(key.GetValue("InstallLocation") as String, root, StringComparison.OrdinalIgnoreCase))
                {
                    if (File.Exists(desktop)) { File.Delete(desktop); }
                    foreach (string shortcut in new[] { Path.Combine(startFolder, appTitle + ".lnk"), Path.Combine(startFolder, "Uninstall.lnk") })
                    {
                        if (File.Exists(shortcut)) { File.Delete(shortcut); }
                    }
                }
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LorralioGamingAILocalPanel"))
            {
                bool verified = key != null && String.Equals(key.GetValue("InstallLocation") as String, root, StringComparison.OrdinalIgnoreCase);
                // The key is closed before DeleteSubKey, and the false argument means a key that
                // is already gone does not throw.
                if (verified) { key.Close(); Registry.CurrentUser.DeleteSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\LorralioGamingAILocalPanel", false); }
            }
            // These are removed only after every earlier step succeeded, so an exception leaves
            // both in place and the uninstaller can be run again.
            File.Delete(Path.Combine(root, "installed-files.txt"));
            File.Delete(Path.Combine(root, ".ag-install-root"));
            if (smoke) { File.Delete(Path.Combine(root, ".qa-install")); return 0; }
            // The executable does not delete itself, so it stays in the folder.
            MessageBox.Show("Program files removed. Your private-data folder is preserved.\n\nThis uninstaller remains in the installation folder and can be deleted after it closes.", "Uninstalled");
            return 0;
        }
        catch (Exception ex)
        {
            // Any argument switches error reporting to standard error instead of a message box.
            if (args.Length > 0) { Console.Error.WriteLine(ex.Message); return 1; }
            MessageBox.Show(ex.Message, "Uninstall stopped"); return 1;
        }
    }
}
