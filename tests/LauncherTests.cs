/*
 * Runs the launcher executable end to end against a local update host. The constructor copies both
 * executables into a fresh root and an offered folder, adds whatsnew.txt to the offered one, and
 * has the update-host script install root as 1.0.0. It then snapshots root and starts the same
 * script serving the offered folder as 1.1.0. Each test runs the launcher under mono and checks
 * its log lines, root against the snapshot, and the command lines the started program appended to
 * launched.txt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The real ZalraTix.exe in a fresh install folder of the stand-in product at 1.0.0, with stubs/update-host
/// offering 1.1.0 (one file more) on port 443; the tests of this one class run one at a time.
/// </summary>
public class LauncherTests : IDisposable
{
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory, UpdateHost = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs/update-host"));
    private readonly string root = UpdateTransactionTests.Folder(), offered = UpdateTransactionTests.Folder(), before;
    private readonly Process host;
    private readonly string web;

    public LauncherTests()
    {
        foreach (string file in new[] { "ZalraTix.exe", "TCADViewer.exe" }) { File.Copy(Path.Combine(Bin, file), Path.Combine(root, file)); File.Copy(Path.Combine(Bin, file), Path.Combine(offered, file)); }
        File.WriteAllText(Path.Combine(offered, "whatsnew.txt"), "1.1.0");
        using (Process install = Start("python3", "\"" + UpdateHost + "\" install \"" + root + "\" tcad-viewer 1.0.0 TCADViewer.exe", null)) Assert.True(install.WaitForExit(30000) && install.ExitCode == 0);
        before = Snapshot();
        host = Start("python3", "\"" + UpdateHost + "\" serve \"" + offered + "\" tcad-viewer 1.1.0 TCADViewer.exe", null);
        Task<string> serving = host.StandardOutput.ReadLineAsync();
        // Dispose is called before throwing so the host process and both folders are cleaned up
        // even though construction fails.
        if (!serving.Wait(60000) || serving.Result == null) { Dispose(); throw new TimeoutException("the update host did not start listening on port 443"); }
        // The host's first output line, minus its "serving " prefix, is the folder it serves from.
        // The third test finds the package under it, and Dispose deletes it.
        web = serving.Result.Substring("serving ".Length);
    }

    public void Dispose()
    {
        if (!host.HasExited) host.Kill();
        host.WaitForExit(); host.Dispose();
        // web is still null when the constructor gave up before reading the host's line, hence the
        // null check.
        foreach (string folder in new[] { root, offered, web }) if (folder != null) Directory.Delete(folder, true);
    }

    private Process Start(string program, string arguments, string fail)
    {
        // Running in root lets "ZalraTix.exe" and "drawing.tcad" resolve there, and the first test
        // expects drawing.tcad to arrive as a full path under root.
        ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = root };
        // Any non-null value makes the TCADViewer program exit with code 1, without a receipt, on
        // its first start after an update.
        if (fail != null) info.EnvironmentVariables["TCADVIEWER_STANDIN_FAIL"] = fail;
        return Process.Start(info);
    }

    private string Snapshot() { return UpdateTransactionTests.Snapshot(root); }

    private string[] Launch(string fail = null)
    {
        using (Process launcher = Start("mono", "ZalraTix.exe --open drawing.tcad", fail))
        {
            // The launcher is killed before failing so it does not keep running after the test.
            if (!launcher.WaitForExit(180000)) { launcher.Kill(); Assert.Fail("the launcher did not finish in time"); }
            Assert.Equal(0, launcher.ExitCode);
        }
        // Each log line is cut after its first space, so only the event and its version are
        // compared.
        return File.ReadAllLines(Path.Combine(root, ".updates", "launcher.log")).Select(line => line.Substring(line.IndexOf(' ') + 1)).ToArray();
    }

    private string[] Launched() { return File.ReadAllLines(Path.Combine(root, "launched.txt")); }

    [Fact]
    public void TheNewerReleaseIsAppliedStartedWithTheFileAndConfirmed()
    {
        Assert.Equal(new[] { "APPLIED 1.1.0", "CONFIRMED 1.1.0" }, Launch());
        Assert.Equal("1.1.0", UpdateTransactionTests.Installed(root));
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(root, "whatsnew.txt")));
        Assert.Equal(new[] { "--open " + Path.Combine(root, "drawing.tcad") + " --new-tab" }, Launched());
    }

    [Fact]
    public void ANewReleaseThatFailsToStartIsRolledBackAndThePreviousOneStarted()
    {
        Assert.Equal(new[] { "APPLIED 1.1.0", "STARTUP_ROLLBACK 1.0.0" }, Launch("1"));
        Assert.Equal(before, Snapshot());
        // Two starts: the failing 1.1.0 one, then the restored 1.0.0 one.
        Assert.Equal(2, Launched().Length);
    }

    [Fact]
    public void APackageThatDoesNotMatchItsOfferIsSkippedAndTheInstalledReleaseStarted()
    {
        string package = Directory.GetFiles(Path.Combine(web, "updates", "tcad-viewer", "beta"), "*.zip").Single();
        // Inverting every bit of the middle byte of the one package leaves its size unchanged but
        // breaks its contents, so nothing is applied and 1.0.0 starts once.
        byte[] bytes = File.ReadAllBytes(package); bytes[bytes.Length / 2] ^= 0xFF; File.WriteAllBytes(package, bytes);
        Assert.Equal(new[] { "CHECK_OR_UPDATE_SKIPPED InvalidDataException" }, Launch());
        Assert.Equal(before, Snapshot());
        Assert.Single(Launched());
    }
}
