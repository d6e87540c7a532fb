/*
 * Tests of the launcher's jobs: the integrity rules, the splash, and one launch end to end against
 * the stand-in runtime. xunit finds only public test classes, so these are public, unlike the
 * program's own types.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public sealed class IntegrityTests : IDisposable
{
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    private readonly string exe;
    private readonly string asar;
    private readonly string manifest;

    public IntegrityTests()
    {
        exe = Path.Combine(root, "vendor", "electron", "electron.exe");
        asar = Path.Combine(root, "vendor", "electron", "resources", "app.asar");
        manifest = Path.Combine(root, "release-integrity.sha256");
        Directory.CreateDirectory(Path.GetDirectoryName(asar));
        File.WriteAllText(exe, "runtime");
        File.WriteAllText(asar, "app");
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    // A null text leaves the manifest as it is. A text takes {0} and {1} for the uppercase
    // hashes of electron.exe and app.asar, and {2} for the app.asar hash one digit short.
    // Latin-1 keeps ASCII as it is and turns "é" into a byte that is not UTF-8.
    private string Verify(string manifestText)
    {
        if (manifestText != null)
        {
            using (var sha = SHA256.Create())
            {
                Func<string, string> hashOf = path => BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
                string asarHash = hashOf(asar);
                File.WriteAllText(manifest, String.Format(manifestText, hashOf(exe), asarHash, asarHash.Substring(1)), Encoding.GetEncoding("ISO-8859-1"));
            }
        }
        MethodInfo verify = typeof(Launcher).GetMethod("VerifyIntegrityManifest", BindingFlags.NonPublic | BindingFlags.Static);
        return (string)verify.Invoke(null, new object[] { root, manifest });
    }

    [Fact]
    public void GoodManifestPassesUntilAListedFileChanges()
    {
        Assert.Null(Verify("# release\n\n{0}  vendor/electron/electron.exe\n{1}  vendor/electron/resources/app.asar\n"));
        File.AppendAllText(asar, "!");
        Assert.Equal(Path.Combine("vendor", "electron", "resources", "app.asar"), Verify(null));
    }

    [Theory]
    [InlineData(null, "release-integrity.sha256")]
    [InlineData("{0}  vendor/electron/electron.exe\n{2}  vendor/electron/resources/app.asar", "integrity-manifest")]
    [InlineData("{0}  vendor/electron/electron.exe\n{1}  vendor/electron/resources/app.asar\n{1}  vendor/other.bin", "integrity-manifest")]
    [InlineData("{0}  vendor/electron/electron.exe\n{0}  vendor/electron/electron.exe\n{1}  vendor/electron/resources/app.asar", "integrity-manifest")]
    [InlineData("{0}  vendor/electron/electron.exe", "integrity-manifest")]
    [InlineData("# é\n{0}  vendor/electron/electron.exe\n{1}  vendor/electron/resources/app.asar", "integrity-manifest")]
    public void BadManifestFailsWithItsLabel(string manifestText, string label)
    {
        Assert.Equal(label, Verify(manifestText));
    }
}

// The Windows Forms tests stay in this one class, so that they never run on two threads at once.
public sealed class SplashFormTests
{
    [Theory]
    [InlineData("100|ready", false)]
    [InlineData("10|waking", true)]
    public async Task ClosesAtHundredPercentOrOnceTheRuntimeHasExited(string lastStatus, bool runtimeExited)
    {
        string statusFile = Path.GetTempFileName();
        File.WriteAllText(statusFile, "10|waking\n" + lastStatus + "\n\n", Encoding.UTF8);
        // The test's own process never exits while the test runs, so only the status can close
        // the splash in the first case.
        using (Process child = runtimeExited ? Process.Start("true") : Process.GetCurrentProcess())
        {
            child.WaitForExit(runtimeExited ? 10000 : 0);
            Task run = Task.Run(() => Application.Run(new SplashForm(child, statusFile, "missing.ico")));
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
        }
        File.Delete(statusFile);
    }
}

public sealed class LaunchTests
{
    [Fact]
    public void LaunchStartsTheRuntimeClosesTheSplashAndDeletesTheStatusFile()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        string repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        File.Copy(typeof(Launcher).Assembly.Location, Path.Combine(dir, "Launcher.exe"));
        Process.Start("sh", "\"" + Path.Combine(repo, "stubs", "stage.sh") + "\" \"" + dir + "\"").WaitForExit();
        var startInfo = new ProcessStartInfo("mono", "Launcher.exe");
        startInfo.WorkingDirectory = dir;
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardOutput = true;
        using (Process launcher = Process.Start(startInfo))
        {
            Assert.True(launcher.WaitForExit(60000));
            string output = launcher.StandardOutput.ReadToEnd();
            Assert.Equal(0, launcher.ExitCode);
            Match printed = Regex.Match(output, "args=--workbench-desktop status=(\\S+)");
            Assert.True(printed.Success, output);
            Assert.False(File.Exists(printed.Groups[1].Value));
        }
        Directory.Delete(dir, true);
    }
}
