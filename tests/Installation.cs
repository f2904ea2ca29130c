/*
 * Gives each test class a fresh scratch folder under the temp path, since xUnit builds a new
 * instance for each test and disposes it afterwards. Install lays out a root from the installer's
 * embedded payload zip, and Run starts the built programs under mono and returns their exit code
 * with their output. Dispose deletes the whole scratch folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

// A disposable installation laid out as InstallTo leaves one, and the built programs run as their users run them.
public abstract class Installation : IDisposable
{
    /// <summary>
    /// Resolves to a "bin" folder two levels above the test run's base directory.
    /// </summary>
    public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));
    /// <summary>
    /// "N" formats the Guid as 32 hex digits with no dashes, so parallel instances never share a
    /// folder.
    /// </summary>
    protected readonly string Scratch = Path.Combine(Path.GetTempPath(), "lorralio-" + Guid.NewGuid().ToString("N"));
    protected string Root => Path.Combine(Scratch, "root");
    protected string App => Path.Combine(Root, "App-0.7.1");

    /// <summary>
    /// Extraction must come first: the inventory lists what it produced, and the root Uninstall.exe
    /// is copied from it.
    /// </summary>
    protected void Install()
    {
        using (Stream payload = Assembly.LoadFile(Path.Combine(Bin, "Installer.exe")).GetManifestResourceStream("payload.zip"))
        using (ZipArchive archive = new ZipArchive(payload)) archive.ExtractToDirectory(App);
        File.WriteAllText(Path.Combine(Root, ".ag-install-root"), "Lorralio Gaming AI Local Panel\r\n0.7.1");
        // Only top-level files of App are listed, because GetFiles is not recursive, and each
        // entry uses a forward slash, as in "App-0.7.1/Uninstall.exe".
        File.WriteAllLines(Path.Combine(Root, "installed-files.txt"), Directory.GetFiles(App).Select(file => "App-0.7.1/" + Path.GetFileName(file)));
        File.Copy(Path.Combine(App, "Uninstall.exe"), Path.Combine(Root, "Uninstall.exe"));
        // Marks the installation as disposable; the upgrade tests expect a refusal without it.
        File.WriteAllText(Path.Combine(Root, ".qa-install"), "Disposable QA installation");
    }

    protected static (int code, string output) Run(string program, string arguments, string folder = null, string mirror = null)
    {
        // The working folder defaults to Bin unless a folder is given.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder ?? Bin };
        // The curl stub reads this variable to find the files it serves.
        if (mirror != null) info.EnvironmentVariables["DOWNLOAD_MIRROR"] = mirror;
        using (Process process = Process.Start(info)) {
            // Reading stderr asynchronously while stdout is read to the end keeps either pipe from
            // filling and stalling the child; the result puts stdout first and stderr after it,
            // not interleaved.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }
    }

    protected (int code, string output) Upgrade() => Run(Path.Combine(Bin, "Installer.exe"), "--smoke-upgrade \"" + Root + "\"");

    public virtual void Dispose() { if (Directory.Exists(Scratch)) Directory.Delete(Scratch, true); }
}
