// Stand-in for app/喵Box运行程序.exe, the app runtime: another program that this repository does
// not hold. It answers only the two self-test flags that the launcher and the updater pass, from
// what it is given.
using System;
using System.IO;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--update-context-self-test")
        {
            var root = Environment.GetEnvironmentVariable("BATTLE_SOUL_INSTALL_ROOT");
            var launcher = Environment.GetEnvironmentVariable("BATTLE_SOUL_LAUNCHER_PATH");
            File.WriteAllText(args[1], "BATTLE_SOUL_INSTALL_ROOT=" + root + "\nBATTLE_SOUL_LAUNCHER_PATH=" + launcher + "\n");
            return Directory.Exists(root) && File.Exists(launcher) ? 0 : 1;
        }
        if (args.Length == 2 && args[0] == "--configuration-self-test")
        {
            // The install root is the folder above app/, where this program runs.
            var root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location)));
            bool ok = File.Exists(Path.Combine(root, "喵Box.exe"));
            File.WriteAllText(args[1], "{\"ok\": " + (ok ? "true" : "false") + "}");
            return ok ? 0 : 1;
        }
        Console.Error.WriteLine("usage: --update-context-self-test FILE | --configuration-self-test FILE");
        return 1;
    }
}
