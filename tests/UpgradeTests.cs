/*
 * Runs the installer's smoke-upgrade mode on a fresh installation. An intact one exits with 0 and
 * prints the path of the installed program. Each refusal case deletes a marker or appends to an
 * installed file and expects exit 1 with the matching message.
 */
using System.IO;
using Xunit;

public class UpgradeTests : Installation
{
    [Fact]
    public void IntactInstallationIsAlreadyInstalled()
    {
        Install();
        var (code, output) = Upgrade();
        Assert.Equal(0, code);
        // Trim drops the trailing newline from the printed path.
        Assert.Equal(Path.Combine(App, "Lorralio AI.exe"), output.Trim());
    }

    [Theory]
    [InlineData(".qa-install", true, "QA upgrade requires a disposable smoke installation.")]
    [InlineData(".ag-install-root", true, "A previously installed copy is required for update mode.")]
    [InlineData("App-0.7.1/Lorralio AI.exe", false, "Program files have changed.")]
    [InlineData("App-0.7.1/LICENSE.txt", false, "License terms changed or could not be verified.")]
    public void UpgradeRefuses(string file, bool delete, string message)
    {
        Install();
        string path = Path.Combine(Root, file);
        // Appending "changed" alters both the content and the length of a program or license file.
        if (delete) File.Delete(path); else File.AppendAllText(path, "changed");
        var (code, output) = Upgrade();
        Assert.Equal(1, code);
        Assert.Contains(message, output);
    }
}
