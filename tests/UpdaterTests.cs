/*
 * Runs the built updater on a temporary install root and a staging folder, then checks the root's
 * files. The constructor builds an installed version 1.0.0 with an owner marker, an old launcher,
 * a real runtime copy and stale files. Stage writes the staged files with a size and hash list,
 * and StagePatch adds a patch descriptor, a delete list and a new version 1.1.0 manifest. Snapshot
 * turns a tree into text, so a rollback or refusal is proved by comparing before and after.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The real runtime bytes are staged so the post-update self-test can actually run.
    /// </summary>
    private static readonly byte[] Runtime = File.ReadAllBytes(Path.Combine(Processes.Out, "app", "喵Box运行程序.exe"));
    private readonly string folder = Path.Combine(Path.GetTempPath(), "miaobox-updater-" + Guid.NewGuid().ToString("N"));
    private string Root => Path.Combine(folder, "root");
    private string Staging => Path.Combine(folder, "staging");

    public UpdaterTests()
    {
        // RefusesWithNothingMoved shows the updater refuses a root without this marker.
        Write(Root, ".miaobox-install-owner", "owner");
        Write(Root, "喵Box.exe", "old launcher");
        Write(Root, "app/喵Box运行程序.exe", Runtime);
        Write(Root, "app/stale.dll", "stale");
        Write(Root, "ui/app.js", "old app");
        Write(Root, "ui/old.js", "old");
        // The installed version 1.0.0 is what a patch's from_version must match.
        Write(Root, "distribution-manifest.json", Manifest("1.0.0"));
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void FullUpdateReplacesTopLevelItemsAndRunsTheSelfTest()
    {
        // Neither app/stale.dll nor ui/old.js is staged, so their removal shows the app and ui
        // folders are replaced whole.
        Stage(("喵Box.exe", "new launcher"), ("app/喵Box运行程序.exe", Runtime), ("ui/app.js", "new app"));
        Assert.Equal(0, Apply());
        Assert.Equal("new launcher", Read("喵Box.exe"));
        Assert.Equal("new app", Read("ui/app.js"));
        Assert.False(File.Exists(Path.Combine(Root, "app", "stale.dll")));
        Assert.False(File.Exists(Path.Combine(Root, "ui", "old.js")));
        Assert.Contains("\"ok\": true", Read("Cache/updates/post-update-self-test.json"));
        // A successful update leaves no backup folders behind.
        Assert.Empty(Directory.GetDirectories(Root, ".update-backup-*"));
    }

    [Fact]
    public void PatchUpdateReplacesListedFilesAndDeletesOnlyThoseOnTheDeleteList()
    {
        StagePatch("1.0.0", "ui/old.js", ("ui/app.js", "new app"));
        Assert.Equal(0, Apply());
        Assert.Equal("new app", Read("ui/app.js"));
        Assert.False(File.Exists(Path.Combine(Root, "ui", "old.js")));
        // Files missing from a patch and not on its delete list stay as they were.
        Assert.Equal("stale", Read("app/stale.dll"));
        Assert.Equal("old launcher", Read("喵Box.exe"));
        Assert.Equal(Manifest("1.1.0"), Read("distribution-manifest.json"));
    }

    [Fact]
    public void FailedUpdatesRollBackWithNothingLost()
    {
        var before = Snapshot(Root);
        // A runtime that can't start fails the full update's self-test.
        Stage(("喵Box.exe", "new launcher"), ("app/喵Box运行程序.exe", "not a program"));
        Assert.Equal(1, Apply());
        Assert.Equal(before, Snapshot(Root));
        // Staging is cleared between cases, since files from the previous case would otherwise
        // linger in it.
        Directory.Delete(Staging, true);
        // Without 喵Box.exe the runtime's configuration self-test answers "ok": false.
        StagePatch("1.0.0", "喵Box.exe", ("ui/app.js", "new app"));
        Assert.Equal(1, Apply());
        Assert.Contains("\"ok\": false", Read("Cache/updates/post-update-self-test.json"));
        // The result file is written under Root but is absent from the first snapshot, so it is
        // removed before the comparison.
        File.Delete(Path.Combine(Root, "Cache", "updates", "post-update-self-test.json"));
        Assert.Equal(before, Snapshot(Root));
        Directory.Delete(Staging, true);
        // A folder at a listed path stops the patch's backup after ui/app.js was moved.
        Directory.CreateDirectory(Path.Combine(Root, "app", "data"));
        // app/data is a folder in the root but a file in the stage, and ui/app.js is listed first,
        // so the failure comes after a move.
        StagePatch("1.0.0", "", ("ui/app.js", "new app"), ("app/data", "file"));
        Assert.Equal(1, Apply());
        Assert.Equal(before, Snapshot(Root));
        Directory.Delete(Staging, true);
        // A self-test still running after 90 s is stopped; this one writes its PID and sleeps.
        Stage(("喵Box.exe", "new launcher"), ("app/喵Box运行程序.exe", "#!/bin/sh\necho $$ > \"$2\"\nexec sleep 300\n"));
        // The staged runtime is a shell script, so it has to be marked executable.
        Processes.Run("chmod", "+x \"" + Path.Combine(Staging, "app", "喵Box运行程序.exe") + "\"");
        Assert.Equal(1, Apply());
        var pid = int.Parse(Read("Cache/updates/post-update-self-test.json").Trim());
        // The script wrote its own PID, and exec keeps that PID for sleep; GetProcessById throwing
        // ArgumentException shows that process was stopped.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        File.Delete(Path.Combine(Root, "Cache", "updates", "post-update-self-test.json"));
        Assert.Equal(before, Snapshot(Root));
    }

    [Fact]
    public void RefusesWithNothingMoved()
    {
        StagePatch("0.9.0", "ui/old.js", ("ui/app.js", "new app"));
        var root = Snapshot(Root);
        var staging = Snapshot(Staging);
        // Every refusal must exit with 1 and leave both trees byte for byte unchanged.
        void Refused(string arguments = null)
        {
            Assert.Equal(1, Apply(arguments));
            Assert.Equal(root, Snapshot(Root));
            Assert.Equal(staging, Snapshot(Staging));
        }
        Refused();  // the patch's from_version is not the installed version
        // The default arguments end with a fourth value, 0, which this call leaves out.
        Refused("--apply-directory-update \"" + Staging + "\" \"" + Root + "\"");
        File.Delete(Path.Combine(Root, ".miaobox-install-owner"));
        // Deleting the marker changed the root, so the expected snapshot is taken again.
        root = Snapshot(Root);
        Refused();
        Write(Root, ".miaobox-install-owner", "owner");
        root = Snapshot(Root);
        // The same size, another hash.
        Write(Staging, "ui/app.js", "NEW app");
        staging = Snapshot(Staging);
        Refused();
    }

    private int Apply(string arguments = null) =>
        Processes.Run(Path.Combine(Processes.Out, "MiaoBoxUpdater.exe"), arguments ?? "--apply-directory-update \"" + Staging + "\" \"" + Root + "\" 0");

    private static string Manifest(string version) => "{\"format\":\"miaobox-directory-package\",\"version\":\"" + version + "\"}";

    private void StagePatch(string fromVersion, string deleted, params (string Path, object Content)[] files)
    {
        Write(Staging, ".directory-patch.json", "{\"format\":\"miaobox-directory-patch\",\"format_version\":1,\"from_version\":\"" + fromVersion + "\",\"to_version\":\"1.1.0\"}");
        Write(Staging, ".delete-manifest.txt", deleted);
        // The distribution manifest goes through Stage too, so it gets a hash line like any other
        // file.
        Stage(files.Concat(new (string, object)[] { ("distribution-manifest.json", Manifest("1.1.0")) }).ToArray());
    }

    // Writes the files and lists each with its size and SHA-256 in .update-manifest.tsv.
    private void Stage(params (string Path, object Content)[] files)
    {
        var manifest = new StringBuilder();
        foreach (var (path, content) in files)
        {
            var bytes = Write(Staging, path, content);
            using (var sha = SHA256.Create())
                manifest.Append(path + "\t" + bytes.Length + "\t" + BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") + "\n");
        }
        Write(Staging, ".update-manifest.tsv", manifest.ToString());
    }

    private static byte[] Write(string folder, string path, object content)
    {
        // A byte array is written as it is; any other content is cast to string and encoded as
        // UTF-8 with no byte order mark.
        var bytes = content as byte[] ?? Encoding.UTF8.GetBytes((string)content);
        var full = Path.Combine(folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllBytes(full, bytes);
        return bytes;
    }

    private string Read(string path) => File.ReadAllText(Path.Combine(Root, path));

    /// <summary>
    /// Only files are listed, so an empty folder such as app/data does not change the snapshot;
    /// paths are relative to the folder and sorted ordinally.
    /// </summary>
    private static string Snapshot(string folder) => string.Join("\n", Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
        .OrderBy(path => path, StringComparer.Ordinal).Select(path => path.Substring(folder.Length) + "=" + File.ReadAllText(path)));
}
