/*
 * Makes sure the WebView2 runtime is present, using a probe delegate the caller supplies. If the
 * probe fails, a modal dialog downloads the bootstrapper into its own temp folder, checks its
 * Authenticode signature through PowerShell, runs it silently and probes again. InstallAsync runs
 * these steps in order through delegates, and the dialog supplies the download, verify, install
 * and status callbacks. The dialog keeps the launched installer process between attempts, so a
 * retry after a timeout waits on that same process. RunAsync gives true only after a successful
 * attempt; closing the dialog any other way gives false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class WebViewRuntimeSetup
{
    internal const string DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    /// <summary>
    /// Opened by the manual-download button, and shown in the message if no browser can be started.
    /// </summary>
    internal const string ManualUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    /// <summary>
    /// Returns true without showing any UI when the probe already succeeds.
    /// </summary>
    internal static async Task<bool> EnsureAsync(IWin32Window owner, Func<bool> available)
    {
        if (available()) return true;
        using (var form = new RuntimeSetupForm(available)) return await form.RunAsync(owner);
    }

    /// <summary>
    /// Only the final probe decides success. The installer's exit code appears only in the error
    /// text, so a nonzero code still succeeds if the runtime is then detected.
    /// </summary>
    internal static async Task InstallAsync(Func<bool> available, Func<Task<string>> download,
        Action<string> verify, Func<string, Task<int>> install, Action<string> status)
    {
        if (available()) return;
        status("正在下载微软 WebView2 运行环境安装程序…");
        // verify reports rejection by throwing, and runs on the thread pool because it can block
        // for up to a minute.
        string path = await download(); status("正在校验安装程序…"); await Task.Run(() => verify(path));
        status("正在安装运行环境，请稍候（首次安装可能需要几分钟）…");
        int code = await install(path);
        if (!available()) throw new InvalidOperationException("安装后仍未检测到可用的 WebView2 运行环境。安装返回码：" + code + "。请重试，或手动安装后重新打开喵Box。");
    }

    internal static async Task<string> DownloadAsync(string directory)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "MicrosoftEdgeWebview2Setup.exe");
        // OR-ing adds TLS 1.2 to the protocols already enabled for the whole process, without
        // removing any.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        using (var client = new WebClient())
        {
            var download = client.DownloadFileTaskAsync(new Uri(DownloadUrl), path);
            // Caps the whole download at two minutes. If the delay finishes first, the download is
            // cancelled and awaited, and its cancellation error is swallowed before the timeout is
            // raised.
            if (await Task.WhenAny(download, Task.Delay(TimeSpan.FromMinutes(2))) != download)
            {
                client.CancelAsync();
                try { await download; } catch (Exception) { } throw new TimeoutException("下载运行环境超时，请检查网络后重试，也可手动下载安装。");
            }
            // Awaiting again surfaces any error from the finished download.
            await download;
        }
        return path;
    }

    internal static void VerifyInstaller(string path)
    {
        // Exits 0 only when the signature status is Valid and the signer's simple name matches.
        // Any other outcome, including a script error, gives a nonzero exit. The path arrives
        // through an environment variable, so the script text stays the same whatever the path
        // contains.
        const string script = "$s=Get-AuthenticodeSignature -LiteralPath $env:MIAOBOX_RUNTIME_SETUP; if ($s.Status -eq 'Valid' -and $s.SignerCertificate.GetNameInfo([System.Security.Cryptography.X509Certificates.X509NameType]::SimpleName,$false) -eq 'Microsoft Corporation') { exit 0 }; exit 1";
        var powerShell = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"));
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        powerShell.Arguments = "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        powerShell.UseShellExecute = false; powerShell.CreateNoWindow = true; powerShell.RedirectStandardError = true;
        // Limits module lookup to the Modules folder beside this powershell.exe, ignoring any
        // module paths inherited from the user's environment.
        powerShell.EnvironmentVariables["PSModulePath"] = Path.Combine(Path.GetDirectoryName(powerShell.FileName), "Modules");
        powerShell.EnvironmentVariables["MIAOBOX_RUNTIME_SETUP"] = path;
        using (var process = Process.Start(powerShell))
        {
            // Reads redirected stderr so the child cannot stall on a full pipe.
            process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(60000))
            {
                process.Kill(); throw new TimeoutException("安装程序签名校验超时，请重试。");
            }
            if (process.ExitCode != 0) throw new InvalidOperationException("安装程序未通过微软数字签名校验，已停止安装。请重新下载或使用微软官方下载页。");
        }
    }

    private sealed class RuntimeSetupForm : Form
    {
        private readonly Func<bool> available;
        private readonly Label message;
        private readonly ProgressBar progress;
        private readonly Button retry;
        private readonly Button manual;
        private readonly Button exit;
        /// <summary>
        /// Set to true only by a successful AttemptAsync. The later TrySetResult(false) in
        /// FormClosed then has no effect.
        /// </summary>
        private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
        /// <summary>
        /// Blocks re-entry into AttemptAsync and refuses closing while an attempt runs.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Kept across attempts after a wait times out, so a retry resumes waiting on it instead of
        /// launching a second installer.
        /// </summary>
        private Process installer;
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no hyphens) gives each dialog its own download
        /// folder.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "MiaoBox-WebView2-" + Guid.NewGuid().ToString("N"));

        internal RuntimeSetupForm(Func<bool> probe)
        {
            available = probe;
            message = new Label();
            progress = new ProgressBar();
            retry = new Button();
            manual = new Button();
            exit = new Button();
            Text = "喵Box · 安装运行环境";
            ClientSize = new System.Drawing.Size(540, 215);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            message.SetBounds(22, 20, 495, 105);
            message.Text = "首次启动需要安装 Microsoft WebView2 运行环境。";
            progress.SetBounds(22, 132, 495, 18);
            progress.Style = ProgressBarStyle.Marquee;
            retry.Text = "重试";
            manual.Text = "手动下载";
            exit.Text = "退出";
            retry.SetBounds(190, 169, 100, 30);
            manual.SetBounds(302, 169, 100, 30);
            exit.SetBounds(414, 169, 100, 30);
            Controls.AddRange(new Control[] { message, progress, retry, manual, exit });
            retry.Click += async delegate { await AttemptAsync(); };
            manual.Click += delegate { OpenManualDownload(); };
            exit.Click += delegate { Close(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
            FormClosed += delegate { completion.TrySetResult(false); };
            // The first attempt starts by itself as soon as the dialog appears.
            Shown += async delegate { await AttemptAsync(); };
        }

        /// <summary>
        /// ShowDialog returns only after the form closes, so the returned task has already
        /// completed.
        /// </summary>
        internal Task<bool> RunAsync(IWin32Window owner) { ShowDialog(owner); return completion.Task; }

        private async Task AttemptAsync()
        {
            if (busy) return;
            busy = true;
            retry.Enabled = manual.Enabled = exit.Enabled = false;
            progress.Visible = true;
            bool ready = false;
            try
            {
                // A non-null installer means an earlier wait timed out. The null path is never
                // used here, because RunInstallerAsync only starts a process when installer is
                // null.
                if (installer != null) { message.Text = "正在等待运行环境安装完成…"; await RunInstallerAsync(path: null); if (!available()) throw new InvalidOperationException("安装结束，但运行环境仍不可用，请重试或手动安装。"); }
                else await InstallAsync(available,
                    () => DownloadAsync(directory),
                    path => VerifyInstaller(path),
                    path => RunInstallerAsync(path),
                    text => { message.Text = text; });
                ready = true;
            }
            catch (Exception exception) { message.Text = "运行环境安装未完成：\r\n" + exception.Message; }
            finally
            { busy = false; retry.Enabled = manual.Enabled = exit.Enabled = true; progress.Visible = false;
              // The folder is deleted only when no installer is still running from it. IO and
              // access errors are ignored so cleanup never overwrites the attempt's message.
              try { if (installer == null && Directory.Exists(directory)) Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            // The result is set before Close so the false from FormClosed is ignored.
            if (ready) { completion.TrySetResult(true); Close(); }
        }

        private async Task<int> RunInstallerAsync(string path)
        {
            if (installer == null) installer = Process.Start(new ProcessStartInfo(path, "/silent /install") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            // Waits up to 600000 ms (10 minutes) on the thread pool. On timeout the process is
            // kept undisposed for the next retry.
            bool done = await Task.Run(() => installer.WaitForExit(600000));
            if (!done) throw new TimeoutException("安装尚未结束。可稍后重试检查进度，或退出后等待安装完成再启动。不会重复启动安装程序。");
            // Clearing installer makes the next attempt download and verify a fresh copy.
            int exitCode = installer.ExitCode; installer.Dispose(); installer = null; return exitCode;
        }

        private void OpenManualDownload()
        {
            // Shell execution hands the URL to the system's default handler.
            try { Process.Start(new ProcessStartInfo(ManualUrl) { UseShellExecute = true }); }
            catch (Exception exception) { message.Text = "无法打开浏览器：" + exception.Message + "\r\n" + ManualUrl; }
        }
    }
}
