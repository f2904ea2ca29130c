/*
 * Tests the uninstaller that sits in the root. A full smoke uninstall must remove the program
 * folder, the inventory, the markers, the desktop shortcut and the registry key, but keep
 * private-data and the root Uninstall.exe. A tampered inventory, a missing marker or a panel that
 * answers at the URL in instance.json must make it exit with 1 and leave every file in place.
 * Dispose also clears the shortcut and key, because they live outside the scratch folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

public class UninstallTests : Installation
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LorralioGamingAILocalPanel";
    /// <summary>
    /// This sits on the real desktop, not under Scratch, so Dispose deletes it separately.
    /// </summary>
    static readonly string Desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Lorralio Gaming AI Local Panel.lnk");

    (int code, string output) Uninstall() => Run(Path.Combine(Root, "Uninstall.exe"), "--smoke-uninstall", Root);

    /// <summary>
    /// Lines containing ".." are skipped because the tampered inventory adds an entry that was
    /// never a real file; every other listed file, plus .qa-install, must still exist.
    /// </summary>
    void AssertNothingRemoved()
    {
        foreach (string file in File.ReadAllLines(Path.Combine(Root, "installed-files.txt")).Where(line => !line.Contains(".."))) Assert.True(File.Exists(Path.Combine(Root, file)), file);
        Assert.True(File.Exists(Path.Combine(Root, ".qa-install")));
    }

    [Fact]
    public void SmokeUninstallRemovesWhatSetupMade()
    {
        Install();
        Directory.CreateDirectory(Path.Combine(Root, "private-data"));
        // The desktop folder may not exist on a test host.
        Directory.CreateDirectory(Path.GetDirectoryName(Desktop));
        // The shortcut is plain text; only its path and existence matter.
        File.WriteAllText(Desktop, "shortcut");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key)) key.SetValue("InstallLocation", Root);
        var (code, output) = Uninstall();
        // Passing output as the message shows the uninstaller's text when it fails.
        Assert.True(code == 0, output);
        Assert.False(Directory.Exists(App));
        foreach (string file in new[] { "installed-files.txt", ".ag-install-root", ".qa-install" }) Assert.False(File.Exists(Path.Combine(Root, file)), file);
        Assert.True(Directory.Exists(Path.Combine(Root, "private-data")));
        // Uninstall.exe in the root is not in the inventory, so it stays.
        Assert.True(File.Exists(Path.Combine(Root, "Uninstall.exe")));
        Assert.False(File.Exists(Desktop));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) Assert.Null(key);
    }

    [Theory]
    [InlineData("installed-files.txt", "Invalid installation inventory. No files were removed.")]
    [InlineData(".ag-install-root", "Installation marker not found")]
    public void UninstallRefusesAndRemovesNothing(string file, string message)
    {
        Install();
        string path = Path.Combine(Root, file);
        // The appended entry escapes the root: App-0.7.1/.. is Root and the next .. is Scratch, so
        // it names Scratch/x.
        if (file == ".ag-install-root") File.Delete(path); else File.AppendAllText(path, "App-0.7.1/../../x\n");
        var (code, output) = Uninstall();
        Assert.Equal(1, code);
        Assert.Contains(message, output);
        AssertNothingRemoved();
    }

    [Fact]
    public void RunningPanelStopsUpgradeAndUninstall()
    {
        Install();
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 makes the system pick a free port, which is read and released for the
        // listener below.
        probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        string url = "http://127.0.0.1:" + port + "/";
        using (HttpListener panel = new HttpListener()) {
            panel.Prefixes.Add(url); panel.Start();
            // Answer keeps this listener replying until the using block closes it.
            panel.BeginGetContext(Answer, panel);
            Directory.CreateDirectory(Path.Combine(Root, "private-data"));
            // The uninstaller and installer find the running panel through this file.
            File.WriteAllText(Path.Combine(Root, "private-data", "instance.json"), "{\"url\":\"" + url + "\"}");
            // Upgrade runs first and Uninstall second; both must refuse, and nothing may be gone
            // once the listener is closed.
            Assert.Contains("Close the AI panel", Upgrade().output);
            Assert.Contains("Quit the AI panel", Uninstall().output);
        }
        AssertNothingRemoved();
    }

    /// <summary>
    /// Re-arms BeginGetContext before replying so later requests are also accepted. After the
    /// listener stops, a pending callback still fires, and the IsListening check returns before
    /// EndGetContext.
    /// </summary>
    static void Answer(IAsyncResult result)
    {
        HttpListener panel = (HttpListener)result.AsyncState;
        if (!panel.IsListening) return;
        HttpListenerContext context = panel.EndGetContext(result);
        panel.BeginGetContext(Answer, panel);
        context.Response.AddHeader("X-AG-Panel-Version", "0.7.1");
        context.Response.Close();
    }

    public override void Dispose()
    {
        base.Dispose();
        File.Delete(Desktop);
        // With false, a missing key is not an error, and File.Delete above ignores a missing file.
        Registry.CurrentUser.DeleteSubKey(Key, false);
    }
}
