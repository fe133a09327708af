/*
 * Starts built programs for the tests with a fixed environment, and runs them to completion under
 * a time limit.
 */
using System;
using System.Diagnostics;
using System.IO;

internal static class Processes
{
    internal static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "out"));

    // Runs a program as a user would, headless, with downloads kept on this machine.
    internal static Process Start(string program, string arguments)
    {
        // EnvironmentVariables only reach the child when UseShellExecute is false.
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
        info.EnvironmentVariables["MIAOBOX_UPDATER_HEADLESS"] = "1";
        info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:9";
        return Process.Start(info);
    }

    internal static int Run(string program, string arguments)
    {
        using (var process = Start(program, arguments))
        {
            // The second WaitForExit lets ExitCode be read after a kill; a run past 2 minutes
            // returns whatever code the kill leaves.
            if (!process.WaitForExit(120000)) process.Kill();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
