/*
 * Installs a versioned copy of a local desktop app into a per-user folder, either from a setup
 * window or from command-line update and smoke-test modes. Main loads the embedded manifest first,
 * and InstallTo relies on it in every path. InstallTo checks the chosen folder and its owner, then
 * extracts the embedded payload into a staging folder inside the root, checking every file against
 * the manifest's SHA-256 hashes. It then downloads the engine and starter model into staging, and
 * moves staging into place as App-<Version>. Only after that move does it write the owner files,
 * file log, uninstaller, shortcuts and registry entry.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Installer
{
    /// <summary>
    /// Used in the App-&lt;Version&gt; folder name, the install marker's second line, the file log
    /// prefix and the registry DisplayVersion.
    /// </summary>
    const string Version = "0.7.1";
    const string AppName = "Lorralio Gaming AI Local Panel";
    /// <summary>
    /// Lines of "&lt;64 hex hash&gt;&lt;two separator chars&gt;&lt;relative path&gt;". For example,
    /// a line's path begins at index 66 and its hash occupies indexes 0 to 63. Set once in Main
    /// before any install runs.
    /// </summary>
    static string[] manifest;
    static Form window;
    static TextBox destination;
    static CheckBox accept;
    static Button install;
    static Label status;
    /// <summary>
    /// True while the background install runs. FormClosing reads it to keep the window open until
    /// the worker completes.
    /// </summary>
    static bool installing;

    static string ResourceText(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
    }

    /// <summary>
    /// Returns the SHA-256 of the stream from its current position as 64 lowercase hex characters
    /// with no dashes, the same form as the manifest hashes and download digests.
    /// </summary>
    static string Hash(Stream raw)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Resolves relative under root and throws unless the result lies strictly inside root. The
    /// root path plus a trailing separator must be a case-insensitive prefix, so ".." segments and
    /// absolute entries that escape are rejected.
    /// </summary>
    static string Subpath(string root, string relative)
    {
        string candidate = Path.GetFullPath(Path.Combine(root, relative));
        if (!candidate.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Unsafe package path.");
        return candidate;
    }

    /// <summary>
    /// Rejects drive roots, UNC paths and any full path shorter than 8 characters once trailing
    /// separators are removed. For example, "C:\Apps" (7) is refused and "C:\Games" (8) passes. It
    /// also rejects a path in which any existing folder up to the drive is a junction or symbolic
    /// link. A folder that already exists must be empty or carry the install marker.
    /// </summary>
    static void CheckRoot(string path)
    {
        string full = Path.GetFullPath(path);
        string normalized = full.TrimEnd(Path.DirectorySeparatorChar);
        if (normalized.Length < 8 || normalized.Equals(Path.GetPathRoot(normalized).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) || normalized.StartsWith(@"\\"))
            throw new Exception("Choose a local application subfolder.");
        var probe = new DirectoryInfo(normalized);
        while (probe != null) { if (probe.Exists && (probe.Attributes & FileAttributes.ReparsePoint) != 0) throw new Exception("Choose a folder without junctions or symbolic links in its path."); probe = probe.Parent; }
        if (Directory.Exists(normalized) && !File.Exists(Path.Combine(normalized, ".ag-install-root")) && Directory.EnumerateFileSystemEntries(normalized).Any()) throw new Exception("Choose an empty folder, or an existing Lorralio AI installation.");
    }

    /// <summary>
    /// Passes when no owner file exists yet, as on a first install. Otherwise the stored SID must
    /// equal the current user's SID.
    /// </summary>
    static void CheckOwner(string root)
    {
        string marker = Path.Combine(root, ".ag-owner-sid");
        if (File.Exists(marker) && File.ReadAllText(marker).Trim() != WindowsIdentity.GetCurrent().User.Value) throw new Exception("Run setup from the Windows account that owns this installation.");
    }

    /// <summary>
    /// Treats the panel as running only if instance.json names a loopback URL and that URL answers
    /// within 1.5 seconds with the panel version header. The proxy is disabled so the request stays
    /// local. A refused connection, a timeout or an error status raises WebException, and any of
    /// these counts as not running.
    /// </summary>
    static void CheckRunning(string root)
    {
        string instance = Path.Combine(root, "private-data", "instance.json");
        if (!File.Exists(instance)) return;
        string json = File.ReadAllText(instance);
        Match match = Regex.Match(json, @"http://127\.0\.0\.1:([0-9]{4,5})/");
        if (!match.Success) return;
        bool running = false;
        try {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(match.Value); request.Proxy = null; request.Timeout = 1500;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) running = !string.IsNullOrEmpty(response.Headers["X-AG-Panel-Version"]);
        } catch (WebException) { }
        if (running) throw new Exception("Close the AI panel using its power button or tray Quit, then click Install again. Your conversations and settings will be kept.");
    }

    /// <summary>
    /// Prefers the InstallLocation recorded in the per-user uninstall key, but only while that
    /// folder still holds the install marker. Otherwise it uses the fixed path when its folder
    /// exists, or a folder under local application data.
    /// </summary>
    static string PreferredRoot()
    {
        using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorralioGamingAILocalPanel"))
        {
            string known = uninstall == null ? null : uninstall.GetValue("InstallLocation") as string;
            if (!string.IsNullOrEmpty(known) && File.Exists(Path.Combine(known, ".ag-install-root"))) return known;
        }
        return Directory.Exists(@"G:\ChatGPT Files") ? @"G:\ChatGPT Files\Projects\Lorralio AI" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorralio Gaming AI");
    }

    /// <summary>
    /// Replaces the file's ACL with an explicit one that ignores inheritance. The protection flag
    /// is on and inherited rules are not copied. The owner SID and the well-known LocalSystem and
    /// Administrators SIDs get full control, and the Users group gets read only.
    /// </summary>
    static void ProtectOwnerFile(string path, string sid)
    {
        FileSecurity security = new FileSecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (string account in new[] { sid, "S-1-5-18", "S-1-5-32-544" }) security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(account), FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-5-32-545"), FileSystemRights.Read, AccessControlType.Allow));
        File.SetAccessControl(path, security);
    }

    /// <summary>
    /// Creates a .lnk through the WScript.Shell COM object by late binding. The working directory
    /// is the target's folder, and the icon is taken from index 0 of the target itself.
    /// </summary>
    static void Shortcut(string folder, string target, string name)
    {
        Directory.CreateDirectory(folder);
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(shellType);
        dynamic link = shell.CreateShortcut(Path.Combine(folder, name + ".lnk"));
        link.TargetPath = target;
        link.WorkingDirectory = Path.GetDirectoryName(target);
        link.IconLocation = target + ",0";
        link.Save();
    }

    /// <summary>
    /// Posts the text to the UI thread with BeginInvoke, so the background installer can call it.
    /// It does nothing in the command-line modes, where no window exists, or before the window
    /// handle is created.
    /// </summary>
    static void UpdateStatus(string message)
    {
        if (status != null && window != null && window.IsHandleCreated)
            window.BeginInvoke(new Action(() => status.Text = message));
    }

    /// <summary>
    /// Deletes only folders whose full path starts with "&lt;root&gt;\.install-", which matches the
    /// staging folders InstallTo creates. It recurses depth-first, deleting files and then the
    /// folder. If it reaches a junction, it throws and leaves the remaining contents in place.
    /// </summary>
    static void CleanStage(string root, string stage)
    {
        string full = Path.GetFullPath(stage);
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + ".install-", StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid staging cleanup path.");
        if (!Directory.Exists(full)) return;
        Action<string> clean = null;
        clean = folder => {
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new Exception("Staging contains a junction; retained for manual review.");
            foreach (string file in Directory.GetFiles(folder)) File.Delete(file);
            foreach (string child in Directory.GetDirectories(folder)) clean(child);
            Directory.Delete(folder);
        };
        clean(full);
    }

    /// <summary>
    /// Runs the system curl.exe for one request. The flags allow https only, for the first request
    /// and for up to 6 redirects, with TLS 1.2 or later, a 30-second connect and 90-second total
    /// limit, and one retry. A range is passed when given. Every 300 ms it reports progress as
    /// (completed + bytes so far) / total in whole MiB, and kills curl once the file grows past
    /// expected. stderr is read asynchronously so curl cannot block on a full pipe. A nonzero exit,
    /// or a final size other than expected, throws.
    /// </summary>
    static void DownloadPart(string url, string path, long expected, string label, long completed, long total, string range)
    {
        string curl = Path.Combine(Environment.SystemDirectory, "curl.exe");
        if (!File.Exists(curl)) throw new Exception("This Windows installation does not include curl.exe. Use the Offline Ready installer instead.");
        string rangeArgument = string.IsNullOrEmpty(range) ? "" : " --range " + range;
        ProcessStartInfo info = new ProcessStartInfo(curl, "--fail --location --silent --show-error --max-redirs 6 --proto =https --proto-redir =https --tlsv1.2 --connect-timeout 30 --max-time 90 --retry 1" + rangeArgument + " --output \"" + path + "\" \"" + url + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        using (Process process = Process.Start(info)) {
            var error = process.StandardError.ReadToEndAsync();
            while (!process.WaitForExit(300)) {
                long size = File.Exists(path) ? new FileInfo(path).Length : 0;
                UpdateStatus(label + " " + ((completed + size) / 1048576) + " / " + (total / 1048576) + " MB");
                if (size > expected) { process.Kill(); throw new Exception("Unexpected download size."); }
            }
            if (process.ExitCode != 0) throw new Exception("Download could not complete. Check your internet connection and retry, or use the Offline Ready installer. " + error.Result);
        }
        if (!File.Exists(path) || new FileInfo(path).Length != expected) throw new Exception("Download was incomplete. Check your connection and retry.");
    }

    /// <summary>
    /// Assets above 64 MiB are fetched in 4 MiB ranges through a ".chunk" file appended to the
    /// output. For example, 639446688 bytes takes 153 requests: the first covers range "0-4194303"
    /// and the last is 1912480 bytes. Smaller assets use one plain request. The finally removes a
    /// leftover chunk on failure. The result must then match the expected size and SHA-256 digest,
    /// otherwise it throws.
    /// </summary>
    static void Download(string url, string path, long expected, string digest, string label)
    {
        if (expected > 67108864) {
            string part = path + ".chunk";
            try {
                using (FileStream output = File.Create(path))
                    for (long offset = 0; offset < expected; offset += 4194304) {
                        long size = Math.Min(4194304, expected - offset);
                        DownloadPart(url, part, size, label, offset, expected, offset + "-" + (offset + size - 1));
                        using (FileStream input = File.OpenRead(part)) input.CopyTo(output);
                        File.Delete(part);
                    }
            } finally { if (File.Exists(part)) File.Delete(part); }
        } else DownloadPart(url, path, expected, label, 0, expected, "");
        if (!File.Exists(path) || new FileInfo(path).Length != expected) throw new Exception("Download size did not match the verified asset.");
        UpdateStatus("Verifying " + label.ToLowerInvariant() + "…");
        using (FileStream raw = File.OpenRead(path)) if (Hash(raw) != digest) throw new Exception("Download integrity check failed. Nothing from this download will be executed.");
    }

    /// <summary>
    /// Fills staging\_internal\builtin with the CPU engine files and the starter model, plus the
    /// two license texts taken from embedded resources. root is read only to find a previous
    /// install's model.
    /// </summary>
    static void DownloadBuiltIn(string stage, string root)
    {
        string build = Path.Combine(stage, "_internal", "builtin");
        string engine = Path.Combine(build, "engine");
        Directory.CreateDirectory(engine);
        string zip = Path.Combine(build, "engine-download.zip");
        Download("https://github.com/ggml-org/llama.cpp/releases/download/b11889/llama-b11889-bin-win-cpu-x64.zip", zip, 24226875, "bf563dffb502a230ae06c9dc455b54cbc079e7e0bc270cd4d6191209b28d175d", "Downloading CPU engine");
        // Extracts only DLLs, the server executable and the runtime license, flattened by entry
        // name into the engine folder. Overwrite is off, so two entries with the same name make
        // extraction throw.
        using (ZipArchive archive = ZipFile.OpenRead(zip)) foreach (ZipArchiveEntry entry in archive.Entries)
            if (entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || entry.Name == "llama-server.exe" || entry.Name == "LICENSE-LLVM-OpenMP") entry.ExtractToFile(Subpath(engine, entry.Name), false);
        File.Delete(zip);
        string gguf = Path.Combine(build, "Qwen3-0.6B-Q8_0.gguf");
        bool reused = false;
        string marker = Path.Combine(root, ".ag-install-root");
        if (File.Exists(marker)) {
            string[] lines = File.ReadAllLines(marker);
            // The marker's second line names the previous version. It must look like
            // digits.digits.digits before it is used in a path, and Subpath keeps the path inside
            // root.
            if (lines.Length > 1 && Regex.IsMatch(lines[1].Trim(), @"^\d+\.\d+\.\d+$")) {
                string prior = Subpath(root, "App-" + lines[1].Trim() + "/_internal/builtin/Qwen3-0.6B-Q8_0.gguf");
                // Copies the prior model only if both its exact size and its hash match the values
                // used for the download. Otherwise the model is downloaded again.
                if (File.Exists(prior) && new FileInfo(prior).Length == 639446688) { UpdateStatus("Checking your existing Qwen Mini…"); using (FileStream raw = File.OpenRead(prior)) reused = Hash(raw) == "9465e63a22add5354d9bb4b99e90117043c7124007664907259bd16d043bb031"; if (reused) { File.Copy(prior, gguf); UpdateStatus("Reused your verified starter model."); } }
            }
        }
        if (!reused) Download("https://huggingface.co/Qwen/Qwen3-0.6B-GGUF/resolve/23749fefcc72300e3a2ad315e1317431b06b590a/Qwen3-0.6B-Q8_0.gguf", gguf, 639446688, "9465e63a22add5354d9bb4b99e90117043c7124007664907259bd16d043bb031", "Downloading Qwen Mini");
        File.WriteAllText(Path.Combine(build, "QWEN-LICENSE.txt"), ResourceText("QWEN-LICENSE.txt"));
        File.WriteAllText(Path.Combine(build, "LLAMA-LICENSE.txt"), ResourceText("LLAMA-LICENSE.txt"));
    }

    /// <summary>
    /// Returns the path of the GUI executable. When register is false, it skips shortcuts and the
    /// uninstall registry entry. root is normalized only after CheckRoot accepts it.
    /// </summary>
    static string InstallTo(string root, bool register)
    {
        CheckRoot(root); root = Path.GetFullPath(root); CheckOwner(root); string app = Path.Combine(root, "App-" + Version);
        // When this version's folder already exists, every manifest file must be present with a
        // matching hash. If the GUI exists too, the method returns early and rewrites nothing,
        // including the shortcuts and registry entry.
        if (Directory.Exists(app))
        {
            foreach (string item in manifest)
            {
                string relative = item.Substring(66).Replace('/', Path.DirectorySeparatorChar), file = Subpath(app, relative);
                if (!File.Exists(file)) throw new Exception("Program files are incomplete. Keep private-data and install into a new folder for repair.");
                using (FileStream raw = File.OpenRead(file)) if (Hash(raw) != item.Substring(0, 64)) throw new Exception("Program files have changed. Keep private-data and install into a new folder for repair.");
            }
            string installedGui = Path.Combine(app, "Lorralio AI.exe");
            if (File.Exists(installedGui)) { UpdateStatus("This version is already installed and ready."); return installedGui; }
        }
        // Done only after the early return, so a verified install of the same version never probes
        // the panel.
        CheckRunning(root);
        Directory.CreateDirectory(root);
        if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < 1100000000L) throw new Exception("Keep at least 1.1 GB free on the installation drive.");
        // The staging folder is created inside root so that the later Directory.Move is a rename
        // on the same volume. Its ".install-" prefix is what CleanStage requires.
        string staging = Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        bool committed = false;
        try {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (ZipArchive archive = new ZipArchive(input, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    UpdateStatus("Installing " + entry.Name + "…");
                    // Folder entries in the zip have an empty Name and are skipped, although the
                    // status was already posted for them.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    string file = Subpath(staging, relative);
                    // Every payload file must be listed in the manifest. The copy written to disk
                    // is then hashed and compared with the manifest, rather than trusting the zip
                    // stream.
                    string expected = manifest.FirstOrDefault(line => line.Substring(66).Replace('/', Path.DirectorySeparatorChar) == relative);
                    if (expected == null) throw new Exception("Unrecognized package file: " + relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    using (Stream payload = entry.Open())
                    using (FileStream output = File.Create(file)) payload.CopyTo(output, 1048576);
                    using (FileStream check = File.OpenRead(file)) if (Hash(check) != expected.Substring(0, 64)) throw new Exception("Package integrity check failed: " + relative);
                }
            // Checks the other direction as well: a manifest entry that has no file in the zip
            // fails the install.
            foreach (string item in manifest) { string file = Subpath(staging, item.Substring(66).Replace('/', Path.DirectorySeparatorChar)); if (!File.Exists(file)) throw new Exception("Package is missing a required file."); }
            DownloadBuiltIn(staging, root);
            // Lists the final file set before the move, prefixing each path with "App-<Version>/"
            // and using forward slashes, for the installed-files log.
            string[] installed = Directory.GetFiles(staging, "*", SearchOption.AllDirectories).Select(path => "App-" + Version + "/" + path.Substring(staging.Length + 1).Replace('\\', '/')).ToArray();
            Directory.Move(staging, app);
            // From here the new version is in place. The finally no longer cleans up, and later
            // failures leave the App folder as it is.
            committed = true;
            string owner = Path.Combine(root, ".ag-owner-sid"); string sid = WindowsIdentity.GetCurrent().User.Value;
            if (!File.Exists(owner)) File.WriteAllText(owner, sid);
            // Reads the owner back instead of reusing the current SID, so an existing owner file
            // keeps its original value.
            sid = File.ReadAllText(owner).Trim(); ProtectOwnerFile(owner, sid);
            string controls = Path.Combine(root, "owner-controls.json");
            // Written only if absent, so existing owner controls survive updates. Either way the
            // file's ACL is reset.
            if (!File.Exists(controls)) File.WriteAllText(controls, "{\"owner\":\"" + sid + "\",\"policy\":{},\"salt\":\"\",\"password\":\"\"}");
            ProtectOwnerFile(controls, sid);
            // Marker line one is the app name, which update mode checks. Line two is the version,
            // which DownloadBuiltIn uses on the next install to find a reusable model.
            File.WriteAllText(Path.Combine(root, ".ag-install-root"), AppName + "\r\n" + Version);
            string log = Path.Combine(root, "installed-files.txt");
            // Keeps earlier log lines only if they start with an App-x.y.z/ folder and contain no
            // "." or ".." segment. It then appends this install's files and drops duplicates.
            var priorInstalledFiles = File.Exists(log) ? File.ReadAllLines(log).Where(name => Regex.IsMatch(name, @"^App-\d+\.\d+\.\d+/") && !name.Split('/', '\\').Any(part => part == ".." || part == ".")) : Enumerable.Empty<string>();
            File.WriteAllLines(log, priorInstalledFiles.Concat(installed).Distinct().ToArray());
            string uninstaller = Path.Combine(root, "Uninstall.exe");
            // Overwrites the root copy of the uninstaller with the one from this version, so the
            // registry entry and shortcut always point at the root copy.
            File.Copy(Path.Combine(app, "Uninstall.exe"), uninstaller, true);
            string gui = Path.Combine(app, "Lorralio AI.exe");
            if (register) {
                Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), gui, AppName);
                string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", AppName);
                Shortcut(menu, gui, AppName); Shortcut(menu, uninstaller, "Uninstall");
                // Per-user uninstall entry under HKCU, which is why no administrator rights are
                // needed. NoModify and NoRepair hide those actions in the Windows apps list.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorralioGamingAILocalPanel"))
                {
                    key.SetValue("DisplayName", AppName); key.SetValue("DisplayVersion", Version); key.SetValue("Publisher", "Lorralio Gaming"); key.SetValue("InstallLocation", root); key.SetValue("DisplayIcon", gui); key.SetValue("UninstallString", "\"" + uninstaller + "\""); key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
                }
            }
            return gui;
        } finally { if (!committed) CleanStage(root, staging); }
    }

    /// <summary>
    /// Shows the embedded license followed by the third-party notices in a modal, read-only dialog
    /// owned by the setup window.
    /// </summary>
    static void ShowLicense()
    {
        using (Form dialog = new Form { Text = "License and notices", Size = new Size(730, 580), StartPosition = FormStartPosition.CenterParent }) {
            TextBox text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10), Text = ResourceText("LICENSE.txt") + "\r\n\r\n" + ResourceText("THIRD-PARTY.md") };
            dialog.Controls.Add(text); dialog.ShowDialog(window);
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        try {
            // Loaded before any mode, since InstallTo and its checks all read manifest. Blank
            // lines are dropped.
            manifest = ResourceText("manifest.txt").Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
            // Smoke mode installs without shortcuts or registry entries, then writes a .qa-install
            // marker that smoke-upgrade later requires.
            if (args.Length == 2 && args[0] == "--smoke-install") {
                Console.WriteLine(InstallTo(args[1], false));
                File.WriteAllText(Path.Combine(args[1], ".qa-install"), "Disposable QA installation");
                return 0;
            }
            // Update mode installs without a license prompt, so it first requires a recognized
            // marker and a license file in the installed version that matches the bundled text
            // exactly. If either check fails, the user is sent to interactive setup.
            if (args.Length == 2 && (args[0] == "--upgrade-existing" || args[0] == "--smoke-upgrade")) {
                string root = Path.GetFullPath(args[1]);
                bool smoke = args[0] == "--smoke-upgrade";
                if (smoke && !File.Exists(Path.Combine(root, ".qa-install"))) throw new Exception("QA upgrade requires a disposable smoke installation.");
                string marker = Path.Combine(root, ".ag-install-root");
                if (!File.Exists(marker)) throw new Exception("A previously installed copy is required for update mode.");
                string[] lines = File.ReadAllLines(marker);
                if (lines.Length < 2 || lines[0] != AppName) throw new Exception("Unrecognized installation marker.");
                string installedLicense = Path.Combine(root, "App-" + lines[1].Trim(), "LICENSE.txt");
                if (!File.Exists(installedLicense) || File.ReadAllText(installedLicense) != ResourceText("LICENSE.txt")) throw new Exception("License terms changed or could not be verified. Use interactive setup to review them.");
                string owner = Path.Combine(root, ".ag-owner-sid");
                if (File.Exists(owner) && File.ReadAllText(owner).Trim() != WindowsIdentity.GetCurrent().User.Value) throw new Exception("Run the update as the installing Windows account.");
                CheckRunning(root);
                // Registers shortcuts and the uninstall entry for a real update but not for a
                // smoke upgrade. CheckRunning runs again inside InstallTo unless that version is
                // already installed.
                Console.WriteLine(InstallTo(root, !smoke));
                return 0;
            }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            window = new Form { Text = AppName + " — Setup", ClientSize = new Size(920, 580), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, BackColor = Color.FromArgb(21, 22, 25), ForeColor = Color.FromArgb(238, 238, 240), Font = new Font("Segoe UI", 10) };
            Panel hero = new Panel { Dock = DockStyle.Left, Width = 300, BackColor = Color.FromArgb(15, 16, 20) };
            using (Stream logo = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png")) using (Image source = Image.FromStream(logo)) { hero.Controls.Add(new PictureBox { Image = new Bitmap(source), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(24, 70), Size = new Size(250, 230) }); }
            hero.Controls.Add(new Label { Text = "YOUR MODELS.\nYOUR MACHINE.\nYOUR IDEAS.", Location = new Point(36, 340), Size = new Size(240, 110), Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.FromArgb(198, 204, 230) });
            hero.Controls.Add(new Label { Text = "WINDOWS 10 / 11  •  64-BIT\nVERSION " + Version, Location = new Point(36, 502), Size = new Size(245, 50), Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(141, 145, 159) });
            window.Controls.Add(hero);
            window.Controls.Add(new Label { Text = "Make room for your ideas.", Location = new Point(338, 43), Size = new Size(545, 48), Font = new Font("Segoe UI", 24, FontStyle.Bold) });
            window.Controls.Add(new Label { Text = AppName, Location = new Point(340, 99), Size = new Size(535, 30), Font = new Font("Segoe UI", 13), ForeColor = Color.FromArgb(170, 185, 240) });
            window.Controls.Add(new Label { Text = "A local workspace for conversations, coding agents, creative tools, and the models you choose. Your app runtime is included. A compact local model is ready to use offline.", Location = new Point(340, 145), Size = new Size(525, 66), ForeColor = Color.FromArgb(154, 158, 170) });
            window.Controls.Add(new Label { Text = "INSTALL LOCATION", Location = new Point(340, 238), Size = new Size(400, 22), Font = new Font("Segoe UI", 8) });
            // Computed once. The button's Install/Update caption depends on this folder, not on a
            // folder picked later with Browse.
            string preferred = PreferredRoot();
            destination = new TextBox { Text = preferred, Location = new Point(340, 267), Size = new Size(435, 29), BackColor = Color.FromArgb(30, 31, 36), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            window.Controls.Add(destination);
            Button browse = new Button { Text = "Browse", Location = new Point(785, 264), Size = new Size(95, 31), FlatStyle = FlatStyle.Flat };
            browse.Click += (s, e) => { using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose an empty installation folder" }) if (dialog.ShowDialog() == DialogResult.OK) destination.Text = dialog.SelectedPath; };
            window.Controls.Add(browse);
            window.Controls.Add(new Label { Text = "Setup downloads ~664 MB from official sources, with hash verification.\nMedia tools connect to your local ComfyUI installation.", Location = new Point(340, 310), Size = new Size(535, 49), Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(154, 158, 170) });
            LinkLabel license = new LinkLabel { Text = "Read license & third-party notices", Location = new Point(340, 378), Size = new Size(450, 25), LinkColor = Color.FromArgb(170, 185, 240) };
            license.LinkClicked += (s, e) => ShowLicense();
            window.Controls.Add(license);
            accept = new CheckBox { Text = "I accept the included license terms.", Location = new Point(340, 412), Size = new Size(500, 30) };
            window.Controls.Add(accept);
            status = new Label { Text = "No administrator access required for this panel.", Location = new Point(340, 483), Size = new Size(300, 54), Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(154, 158, 170) };
            window.Controls.Add(status);
            install = new Button { Text = File.Exists(Path.Combine(preferred, ".ag-install-root")) ? "Update workspace" : "Install workspace", Location = new Point(665, 484), Size = new Size(215, 44), BackColor = Color.FromArgb(208, 218, 255), ForeColor = Color.FromArgb(24, 27, 40), FlatStyle = FlatStyle.Flat };
            // Blocks closing while the worker runs, so an install is not cut off halfway through.
            window.FormClosing += (s, e) => { if (installing) e.Cancel = true; };
            install.Click += (s, e) => {
                if (!accept.Checked) { MessageBox.Show(window, "Read and accept the license terms to install.", "License"); return; }
                install.Enabled = false; installing = true; destination.Enabled = false; status.Text = "Verifying and installing app files…"; window.Refresh();
                // The path is read on the UI thread before the worker starts, so the background
                // code never touches the TextBox.
                string selected = destination.Text;
                BackgroundWorker worker = new BackgroundWorker();
                // InstallTo runs on a thread-pool thread and reports through UpdateStatus. Its
                // exception arrives in RunWorkerCompleted as task.Error.
                worker.DoWork += (sender, task) => task.Result = InstallTo(selected, true);
                worker.RunWorkerCompleted += (sender, task) => {
                    installing = false;
                    // On failure the inputs are re-enabled so the user can pick another folder and
                    // retry. The exception message is shown as written.
                    if (task.Error != null) { status.Text = "Setup needs attention."; install.Enabled = true; destination.Enabled = true; MessageBox.Show(window, task.Error.Message, "Could not install", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                    string gui = (string)task.Result;
                    status.Text = "Installed. Your workspace is ready.";
                    if (MessageBox.Show(window, "Your local workspace is installed. Open it now?\n\nQwen Mini is included and can answer offline. The first-run guide introduces your workspace.", "Ready to create", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) Process.Start(new ProcessStartInfo(gui) { UseShellExecute = true });
                    window.Close();
                };
                worker.RunWorkerAsync();
            };
            window.Controls.Add(install);
            Application.Run(window); return 0;
        } catch (Exception ex) {
            // When any arguments are given the error goes to the console with exit code 1,
            // including failures in the command-line modes. Otherwise a message box is shown.
            if (args.Length > 0) { Console.Error.WriteLine(ex); return 1; }
            MessageBox.Show(ex.Message, "Setup error"); return 1;
        }
    }
}
