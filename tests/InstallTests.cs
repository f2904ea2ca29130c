/*
 * Runs the built installer's smoke-install mode against a scratch root. It checks that a failed
 * download exits with 1 and leaves the root empty, and that setup refuses a folder that already
 * holds files or a path that passes through a symbolic link. Downloads come from the scratch
 * "mirror" folder through DOWNLOAD_MIRROR.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class InstallTests : Installation
{
    (int code, string output) SmokeInstall(string root) => Run(Path.Combine(Bin, "Installer.exe"), "--smoke-install \"" + root + "\"", Bin, Path.Combine(Scratch, "mirror"));

    [Theory]
    [InlineData(false, "Download could not complete")]
    [InlineData(true, "Download integrity check failed")]
    public void DownloadFailureLeavesRootClean(bool wrongEngine, string message)
    {
        // With the mirror present but empty, the curl stub reports 404, so the download itself
        // fails.
        Directory.CreateDirectory(Path.Combine(Scratch, "mirror"));
        if (wrongEngine)
            using (FileStream engine = File.Create(Path.Combine(Scratch, "mirror", "llama-b11889-bin-win-cpu-x64.zip"))) engine.SetLength(24226875);
        var (code, output) = SmokeInstall(Root);
        Assert.Equal(1, code);
        Assert.Contains(message, output);
        // GetFileSystemEntries throws if Root is missing, so setup must leave Root in place, with
        // no entries.
        Assert.Empty(Directory.GetFileSystemEntries(Root));
    }

    [Fact]
    public void SetupRefusesUnsafeRoots()
    {
        Directory.CreateDirectory(Root);
        // A file the user put there makes Root non-empty, which setup must refuse.
        File.WriteAllText(Path.Combine(Root, "notes.txt"), "mine");
        Assert.Contains("Choose an empty folder", SmokeInstall(Root).output);
        // Creating the link with ln needs a Unix-like host; "link/inner" then reaches Root through
        // a symbolic link.
        Process.Start("ln", "-s \"" + Root + "\" \"" + Path.Combine(Scratch, "link") + "\"").WaitForExit();
        var (code, output) = SmokeInstall(Path.Combine(Scratch, "link", "inner"));
        Assert.Equal(1, code);
        Assert.Contains("junctions or symbolic links", output);
    }
}
