/*
 * Runs the built launcher as its own process through its self-test flags, and calls
 * WebViewRuntimeSetup.InstallAsync directly with callbacks that append to a step list. Each test
 * writes its results into its own temporary folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public sealed class LauncherTests : IDisposable
{
    private static readonly string Launcher = Path.Combine(Processes.Out, "喵Box.exe");
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets a fresh folder with a random
    /// name.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "miaobox-launcher-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void MainWindowKeepsRunning()
    {
        using (var process = Processes.Start(Launcher, ""))
        {
            // WaitForExit returning false after 5 s means the window is still open; the finally
            // kills it either way so no process outlives the test.
            try { Assert.False(process.WaitForExit(5000)); }
            finally { if (!process.HasExited) process.Kill(); }
        }
    }

    [Fact]
    public void WebUiSelfTestChecksTheUiFilesBesideTheExe()
    {
        var result = Path.Combine(folder, "result.json");
        Assert.Equal(0, Processes.Run(Launcher, "--web-ui-self-test \"" + result + "\""));
        Assert.Contains("\"ok\":true", File.ReadAllText(result));
        var copy = Path.Combine(folder, "copy");
        foreach (var file in Directory.GetFiles(Processes.Out, "*", SearchOption.AllDirectories))
        {
            // Substring keeps the leading separator, so out/ui/index.html becomes
            // copy/ui/index.html and the whole tree is mirrored.
            var target = copy + file.Substring(Processes.Out.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        File.Delete(Path.Combine(copy, "ui", "legacy_parity.js"));
        // Removing one UI file from the copy must fail the copy's own check, which shows it looks
        // beside its own exe.
        Assert.Equal(1, Processes.Run(Path.Combine(copy, "喵Box.exe"), "--web-ui-self-test \"" + result + "\""));
        Assert.Contains("\"ok\":false", File.ReadAllText(result));
    }

    [Fact]
    public void UpdateContextSelfTestHandsTheInstallFolderToTheRuntime()
    {
        var result = Path.Combine(folder, "context.txt");
        Assert.Equal(0, Processes.Run(Launcher, "--update-context-self-test \"" + result + "\""));
        var text = File.ReadAllText(result);
        Assert.Contains(Processes.Out, text);
        Assert.Contains(Launcher, text);
    }

    [Fact]
    public async Task RuntimeInstallDownloadsVerifiesAndInstallsInOrder()
    {
        var steps = new List<string>();
        await Install(steps, before: true, after: true, signed: true);
        // A runtime that is already present skips every callback.
        Assert.Empty(steps);
        await Install(steps, before: false, after: true, signed: true);
        // The install callback returns 1603, yet nothing is thrown because the recheck finds the
        // runtime.
        Assert.Equal(new[] { "status", "download", "status", "verify setup.exe", "status", "install setup.exe" }, steps);
    }

    [Fact]
    public async Task RuntimeInstallStopsAtAFailedVerifyAndReportsAMissingRuntime()
    {
        var steps = new List<string>();
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Install(steps, before: false, after: true, signed: false));
        Assert.DoesNotContain("install setup.exe", steps);
        // When the recheck still finds no runtime, the error message carries the installer's exit
        // code.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Install(steps, before: false, after: false, signed: true));
        Assert.Contains("1603", missing.Message);
    }

    private static Task Install(List<string> steps, bool before, bool after, bool signed)
    {
        // The closures share installed: the check reads it and the install callback sets it to
        // after, which the recheck then sees.
        bool installed = before;
        return WebViewRuntimeSetup.InstallAsync(() => installed,
            () => { steps.Add("download"); return Task.FromResult("setup.exe"); },
            path => { steps.Add("verify " + path); if (!signed) throw new UnauthorizedAccessException(); },
            path => { steps.Add("install " + path); installed = after; return Task.FromResult(1603); },
            text => steps.Add("status"));
    }
}
