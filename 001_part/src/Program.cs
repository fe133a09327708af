using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so each user session gets
    /// its own single instance.
    /// </summary>
    private const string SingleInstanceMutex = @"Local\MiaoBox.Desktop.SingleInstance.v1";
    private const string ActivationMessageName = "MiaoBox.Desktop.Activate.v1";

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    private static readonly IntPtr HwndBroadcast = new IntPtr(0xffff);
    /// <summary>
    /// RegisterWindowMessage returns the same id in every process that registers the same string,
    /// so the running instance and a second launch agree on the message; a result of 0 means
    /// registration failed.
    /// </summary>
    internal static readonly uint ActivationMessage = RegisterWindowMessage(ActivationMessageName);

    [STAThread]
    private static int Main(string[] args)
    {
        // Runs the executable under "app" with the self-test flag and the output path argument,
        // sets the install-root environment on it, and returns that child's exit code.
        if (Array.IndexOf(args, "--update-context-self-test") >= 0)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            var info = new ProcessStartInfo(Path.Combine(root, "app", "喵Box运行程序.exe"));
            info.Arguments = "--update-context-self-test \"" + args[1] + "\"";
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            ConfigureDirectoryContext(info, root);
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        // Runs before the mutex is taken, so the check needs no window and can run while another
        // instance is open.
        if (Array.IndexOf(args, "--web-ui-self-test") >= 0)
        {
            return SelfTest(args);
        }
        bool created;
        // Requesting initial ownership means only the first process sees created as true; that
        // process holds the mutex until Application.Run returns and the using block disposes it.
        using (var singleInstance = new Mutex(true, SingleInstanceMutex, out created))
        {
            if (!created)
            {
                if (ActivationMessage != 0)
                {
                    // A later launch only signals the running instance through a broadcast post,
                    // then exits with 0 without showing any UI.
                    PostMessage(HwndBroadcast, ActivationMessage, IntPtr.Zero, IntPtr.Zero);
                }
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
        return 0;
    }

    /// <summary>
    /// Passes the absolute install root and the launcher path inside it to the child process
    /// through environment variables, so it must be called before Process.Start.
    /// </summary>
    internal static void ConfigureDirectoryContext(ProcessStartInfo info, string root)
    {
        info.EnvironmentVariables["BATTLE_SOUL_INSTALL_ROOT"] = Path.GetFullPath(root);
        info.EnvironmentVariables["BATTLE_SOUL_LAUNCHER_PATH"] = Path.Combine(Path.GetFullPath(root), "喵Box.exe");
    }

    private static int SelfTest(string[] args)
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        var ui = Path.Combine(root, "ui");
        // The && chain stops at the first missing file, and any missing file makes ok false.
        var ok = File.Exists(Path.Combine(ui, "index.html"))
            && File.Exists(Path.Combine(ui, "styles.css"))
            && File.Exists(Path.Combine(ui, "app.js"))
            && File.Exists(Path.Combine(ui, "updates.js"))
            && File.Exists(Path.Combine(ui, "xiantu_login.js"))
            && File.Exists(Path.Combine(ui, "xiantu_cloud.js"))
            && File.Exists(Path.Combine(ui, "xiantu_game_bridge.js"))
            && File.Exists(Path.Combine(ui, "xiantu_login.css"))
            && File.Exists(Path.Combine(ui, "legacy_parity.css"))
            && File.Exists(Path.Combine(ui, "legacy_parity.js"))
            && File.Exists(Path.Combine(root, "Microsoft.Web.WebView2.Core.dll"))
            && File.Exists(Path.Combine(root, "WebView2Loader.dll"));
        // The JSON is built by hand; with every file present it reads {"ok":true,...} and the
        // method returns 0.
        var result = "{\"ok\":" + (ok ? "true" : "false") + ",\"frontend\":\"webview2-native-ui\",\"version\":\"" + "4.2.68" + "\"}";
        // With a second argument, the JSON is written to that path as UTF-8 without a BOM;
        // otherwise it is printed to the console.
        if (args.Length > 1)
        {
            File.WriteAllText(args[1], result, new UTF8Encoding(false));
        }
        else
        {
            Console.WriteLine(result);
        }
        return ok ? 0 : 1;
    }
}
