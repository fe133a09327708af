/*
 * Applies a staged update to an installed directory, either as a full update that replaces whole
 * top-level items or as a patch that swaps single files and deletes listed ones. Main parses the
 * arguments and calls Apply. Apply checks the install root and the staging manifest, waits for the
 * launching process to exit, moves the affected originals into a backup folder inside the install
 * root, moves the staged files in, and runs the new build's self-test. If a step after the backup
 * folder exists throws, the finally block removes what was installed and moves the backup back. On
 * success the backup is deleted and the main executable is relaunched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class Program {
    [STAThread]
    static int Main(string[] args) {
        try {
            // Exactly four arguments are accepted: the mode flag, the staging directory, the
            // install root and the PID of the process to wait for.
            if (args.Length != 4 || args[0] != "--apply-directory-update") throw new ArgumentException("更新器参数无效。");
            var staging = Path.GetFullPath(args[1]);
            var installRoot = Path.GetFullPath(args[2]);
            int parentPid;
            if (!int.TryParse(args[3], out parentPid)) throw new ArgumentException("主程序 PID 无效。");
            Apply(staging, installRoot, parentPid);
            return 0;
        } catch (Exception ex) {
            // Every failure ends here, including validation errors raised before any file was
            // moved. The dialog is skipped only when the variable is exactly "1", and exit code 1
            // reports the failure to the caller.
            if (!string.Equals(Environment.GetEnvironmentVariable("MIAOBOX_UPDATER_HEADLESS"), "1", StringComparison.Ordinal)) {
                MessageBox.Show("喵Box 更新失败，已尝试恢复原版本：\r\n\r\n" + ex.Message, "喵Box 更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }

    private static void Apply(string staging, string installRoot, int parentPid) {
        ValidateInstallRoot(installRoot);
        // The presence of the patch marker in staging alone selects patch mode.
        // LoadAndValidateStaging checks the same file again on its own.
        bool patch = File.Exists(Path.Combine(staging, PatchMarkerName));
        var entries = LoadAndValidateStaging(staging);
        // Only patches carry deletions. A full update replaces whole top-level items, so stale
        // files inside them disappear anyway.
        var deletions = patch ? LoadDeletions(staging, entries) : new List<string>();
        // WaitForExit's result is ignored, so after 90 s the update goes ahead even if the parent
        // is still running.
        WaitForProcess(parentPid, 90000);
        if (patch) ValidatePatchVersions(staging, installRoot);
        // The name is the prefix, a UTC timestamp to the second and a 32-hex-digit GUID, so two
        // runs in one second get separate folders. IsAllowedRelativePath never admits this prefix,
        // so manifest entries cannot name the backup. SafeDeleteTree later requires the same
        // prefix.
        var backup = Path.Combine(installRoot, ".update-backup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backup);
        // Set only after the self-test passes. Any exception before that, including a failed
        // self-test, runs the rollback in the finally block and then propagates to Main.
        // backedUp is set once every affected item is in the backup; until then the install
        // still holds originals at the listed paths, so the rollback only moves items back.
        bool installed = false, backedUp = false;
        try {
            if (patch) BackupAffectedFiles(installRoot, backup, entries, deletions);
            else MoveCurrentToBackup(installRoot, backup, entries);
            backedUp = true;
            InstallStagedFiles(staging, installRoot, entries);
            RunSelfTest(installRoot);
            installed = true;
        } finally {
            if (!installed) {
                if (patch) {
                    // RestoreBackupFiles only moves back files that existed before. Files that the
                    // patch newly added are removed here instead.
                    if (backedUp) RemoveInstalledPatchFiles(installRoot, entries);
                    RestoreBackupFiles(backup, installRoot);
                } else {
                    // The installed top-level items must be gone first, because the moves in
                    // RestoreBackup need free target names.
                    if (backedUp) RemoveInstalledFiles(installRoot, entries);
                    RestoreBackup(backup, installRoot);
                }
            }
        }
        // SafeDeleteTree throws if any link is found inside the backup. That exception reaches
        // Main as a failure even though the new files stay installed.
        SafeDeleteTree(new DirectoryInfo(backup), installRoot, ".update-backup-");
        if (Environment.GetEnvironmentVariable("MIAOBOX_UPDATER_HEADLESS") == "1") return;
        try {
            var psi = new ProcessStartInfo();
            psi.FileName = Path.Combine(installRoot, "喵Box.exe");
            psi.WorkingDirectory = installRoot;
            psi.UseShellExecute = true;
            // A failed relaunch is swallowed, because the update itself has already succeeded.
            Process.Start(psi);
        } catch {}
    }

    private static Dictionary<string, object> ReadMetadata(string path) {
        var info = new FileInfo(path);
        // The file must exist and be at most 16 MiB (16,777,216 bytes). The serializer limit is
        // raised to match.
        if (!info.Exists || info.Length > 16 * 1024 * 1024) throw new InvalidDataException("更新版本清单缺失或过大。");
        var serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = 16 * 1024 * 1024;
        // JavaScriptSerializer returns a Dictionary<string, object> only for a JSON object, so a
        // top-level array or scalar becomes null and is rejected.
        var metadata = serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
        if (metadata == null) throw new InvalidDataException("更新版本清单无效。");
        return metadata;
    }

    private static string MetadataText(Dictionary<string,object> metadata, string key) {
        object value;
        // Returns null both for a missing key and for a non-string value such as a number.
        return metadata.TryGetValue(key, out value) ? value as string : null;
    }

    private static void ValidatePatchVersions(string staging, string installRoot) {
        var patch = ReadMetadata(Path.Combine(staging, PatchMarkerName));
        var installed = ReadMetadata(Path.Combine(installRoot, "distribution-manifest.json"));
        var target = ReadMetadata(Path.Combine(staging, "distribution-manifest.json"));
        string fromVersion = MetadataText(patch, "from_version"), toVersion = MetadataText(patch, "to_version");
        Version from, to;
        object format;
        // format_version must come out of the serializer as an int equal to 1. Versions are
        // compared twice. Parsed as Version, "1.3.0" after "1.2.0" passes and an equal or lower
        // target fails. As raw strings, the manifests must match exactly, so "1.2" does not match
        // "1.2.0".
        if (MetadataText(patch, "format") != "miaobox-directory-patch" ||
            !patch.TryGetValue("format_version", out format) || !(format is int) || (int)format != 1 ||
            MetadataText(installed, "format") != "miaobox-directory-package" ||
            MetadataText(target, "format") != "miaobox-directory-package" ||
            !Version.TryParse(fromVersion, out from) || !Version.TryParse(toVersion, out to) || to <= from ||
            MetadataText(installed, "version") != fromVersion || MetadataText(target, "version") != toVersion) {
            throw new InvalidDataException("增量补丁与当前版本不匹配，请使用对应起始版本的补丁或完整目录更新包。");
        }
    }

    private static void ValidateInstallRoot(string root) {
        var dir = new DirectoryInfo(root);
        // Parent is null for a drive root such as C:\, so a whole drive is refused.
        if (!dir.Exists || dir.Parent == null) throw new InvalidDataException("安装目录范围过大或不存在。");
        if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("安装目录不能是链接。");
        if (!File.Exists(Path.Combine(root, OwnerMarker))) throw new InvalidDataException("目标不是已验证的喵Box目录。");
    }

    private static List<Entry> LoadAndValidateStaging(string staging) {
        var root = new DirectoryInfo(staging);
        if (!root.Exists || (root.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("更新暂存目录无效。");
        var manifest = Path.Combine(staging, ManifestName);
        if (!File.Exists(manifest)) throw new InvalidDataException("更新包缺少文件清单。");
        var entries = new List<Entry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in File.ReadAllLines(manifest, Encoding.UTF8)) {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var fields = line.Split(new[] { '\t' });
            long size;
            // Each non-blank line has three tab-separated fields: a relative path using '/', a
            // non-negative size, and a 64-character SHA-256 hex string. Any other shape aborts the
            // whole update.
            if (fields.Length != 3 || !long.TryParse(fields[1], out size) || size < 0 || fields[2].Length != 64) throw new InvalidDataException("更新文件清单无效。");
            string relative = fields[0].Replace('/', Path.DirectorySeparatorChar);
            // The set ignores case, so "App\x.dll" and "app\x.dll" count as duplicates, as they
            // would on a Windows file system.
            if (!IsAllowedRelativePath(relative) || !seen.Add(relative)) throw new InvalidDataException("更新包包含重复或不安全路径：" + fields[0]);
            var full = Path.GetFullPath(Path.Combine(staging, relative));
            if (!IsWithin(staging, full)) throw new InvalidDataException("更新路径越界。");
            var info = new FileInfo(full);
            // Each listed file must exist, must not be a link, and must match both size and hash.
            // Files in staging that are not listed are never installed.
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length != size || !string.Equals(Hash(full), fields[2], StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新文件校验失败：" + fields[0]);
            entries.Add(new Entry(relative, size, fields[2]));
        }
        bool patch = File.Exists(Path.Combine(staging, PatchMarkerName));
        // A full update replaces the top-level items, so it must bring both launchers. A patch
        // only needs at least one entry.
        if (entries.Count == 0 || (!patch && (!seen.Contains("喵Box.exe") || !seen.Contains(Path.Combine("app", "喵Box运行程序.exe"))))) throw new InvalidDataException("更新包缺少启动文件。");
        return entries;
    }

    private static List<string> LoadDeletions(string staging, List<Entry> entries) {
        var path = Path.Combine(staging, DeleteManifestName);
        var result = new List<string>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Seeding the set with the install entries makes a path that is both installed and deleted
        // count as a duplicate.
        foreach (var entry in entries) used.Add(entry.Path);
        if (!File.Exists(path)) return result;
        foreach (var raw in File.ReadAllLines(path, Encoding.UTF8)) {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Unlike the main manifest, delete lines are trimmed, so surrounding spaces are
            // tolerated.
            var relative = raw.Trim().Replace('/', Path.DirectorySeparatorChar);
            if (!IsAllowedRelativePath(relative) || !used.Add(relative)) throw new InvalidDataException("删除清单包含重复或不安全路径：" + raw);
            result.Add(relative);
        }
        return result;
    }

    private static bool IsAllowedRelativePath(string path) {
        // Two dots anywhere are rejected, even inside a file name such as "a..b.dll". Beyond that,
        // only paths under app\ or ui\ or one of the named top-level files pass.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains("..") || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
        return path.StartsWith("app" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("ui" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, "喵Box.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, "MiaoBoxUpdater.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, OwnerMarker, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, "distribution-manifest.json", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, "Microsoft.Web.WebView2.Core.dll", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, "Microsoft.Web.WebView2.WinForms.dll", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, "WebView2Loader.dll", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, "icon.ico", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deleting a file in a patch means moving it into the backup. The file is only really removed
    /// when the backup is deleted after a successful self-test. A path with no current file, such
    /// as a newly added file, is skipped.
    /// </summary>
    private static void BackupAffectedFiles(string root, string backup, List<Entry> entries, List<string> deletions) {
        var affected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries) affected.Add(entry.Path);
        foreach (var path in deletions) affected.Add(path);
        foreach (var relative in affected) {
            string current = Path.GetFullPath(Path.Combine(root, relative));
            if (!IsWithin(root, current)) throw new InvalidDataException("补丁路径越界。");
            // Throwing here leaves backedUp false, so the finally block only moves back the files
            // already moved.
            if (Directory.Exists(current)) throw new InvalidDataException("补丁文件路径意外指向目录：" + relative);
            if (File.Exists(current)) {
                string savePath = Path.GetFullPath(Path.Combine(backup, relative));
                if (!IsWithin(backup, savePath)) throw new InvalidDataException("备份路径越界。");
                Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                File.Move(current, savePath);
            }
        }
    }

    private static void MoveCurrentToBackup(string root, string backup, List<Entry> entries) {
        // Entries such as "app\a.dll", "app\b\c.dll" and "喵Box.exe" yield the top-level names
        // "app" and "喵Box.exe", which are moved as a whole. Other top-level items, such as Cache,
        // stay in place.
        foreach (var top in TopLevel(entries)) {
            string source = Path.Combine(root, top), target = Path.Combine(backup, top);
            if (Directory.Exists(source)) Directory.Move(source, target);
            else if (File.Exists(source)) File.Move(source, target);
        }
    }

    private static void InstallStagedFiles(string staging, string root, List<Entry> entries) {
        foreach (var entry in entries) {
            string source = Path.Combine(staging, entry.Path), target = Path.Combine(root, entry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // The staged files are moved, not copied. The target names are free because the
            // originals were moved to the backup first.
            File.Move(source, target);
        }
    }

    private static void RemoveInstalledFiles(string root, List<Entry> entries) {
        foreach (var top in TopLevel(entries)) {
            var path = Path.Combine(root, top);
            try {
                // Passing the item's own name as the required prefix makes the name check always
                // pass. Errors are swallowed so that the rollback can still reach RestoreBackup.
                if (Directory.Exists(path)) SafeDeleteTree(new DirectoryInfo(path), root, top);
                else if (File.Exists(path)) File.Delete(path);
            } catch {}
        }
    }

    private static void RemoveInstalledPatchFiles(string root, List<Entry> entries) {
        foreach (var entry in entries) {
            string path = Path.GetFullPath(Path.Combine(root, entry.Path));
            if (!IsWithin(root, path)) continue;
            try { if (File.Exists(path)) File.Delete(path); } catch {}
        }
    }

    private static void RestoreBackupFiles(string backup, string root) {
        if (!Directory.Exists(backup)) return;
        // Walks every file in the backup at any depth and rebuilds its relative path under the
        // root. Directories created by the patch stay behind, even if they end up empty.
        foreach (var file in Directory.GetFiles(backup, "*", SearchOption.AllDirectories)) {
            string relative = RelativePath(backup, file);
            string target = Path.GetFullPath(Path.Combine(root, relative));
            if (!IsWithin(root, target)) throw new InvalidDataException("恢复路径越界。");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Move(file, target);
        }
    }

    private static string RelativePath(string root, string path) {
        // The trailing separator makes Uri treat the root as a directory. Unescaping then undoes
        // percent-encoding. For example, the root "D:\M\.update-backup-x" and the file "...\app\a
        // b.dll" give "app/a%20b.dll", which becomes "app\a b.dll".
        var rootUri = new Uri(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        var pathUri = new Uri(Path.GetFullPath(path));
        return Uri.UnescapeDataString(rootUri.MakeRelativeUri(pathUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
    }

    private static void RestoreBackup(string backup, string root) {
        if (!Directory.Exists(backup)) return;
        // Only the backup's direct children are moved back by name, which restores the top-level
        // items that MoveCurrentToBackup took.
        foreach (var dir in Directory.GetDirectories(backup)) Directory.Move(dir, Path.Combine(root, Path.GetFileName(dir)));
        foreach (var file in Directory.GetFiles(backup)) File.Move(file, Path.Combine(root, Path.GetFileName(file)));
    }

    private static HashSet<string> TopLevel(List<Entry> entries) {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries) result.Add(entry.Path.Split(Path.DirectorySeparatorChar)[0]);
        return result;
    }

    private static void RunSelfTest(string root) {
        string output = Path.Combine(root, "Cache", "updates", "post-update-self-test.json");
        Directory.CreateDirectory(Path.GetDirectoryName(output));
        // A result left by an earlier update is removed, so only this run's result counts.
        File.Delete(output);
        var psi = new ProcessStartInfo();
        psi.FileName = Path.Combine(root, "app", "喵Box运行程序.exe");
        // Falls back to the top-level executable when the runner is absent.
        if (!File.Exists(psi.FileName)) psi.FileName = Path.Combine(root, "喵Box.exe");
        psi.Arguments = "--configuration-self-test \"" + output.Replace("\"", "\\\"") + "\"";
        psi.WorkingDirectory = root;
        psi.UseShellExecute = false;
        var process = Process.Start(psi);
        // If no process started, exited stays false. The check below then throws without reading
        // ExitCode.
        bool exited = process != null && process.WaitForExit(90000);
        // A self-test still running after 90 s is killed, so that it releases its files before
        // the rollback.
        if (process != null && !exited) { try { process.Kill(); process.WaitForExit(); } catch {} }
        if (!exited || process.ExitCode != 0 || !File.Exists(output)) throw new InvalidOperationException("新版本自检失败。");
        string text = File.ReadAllText(output, Encoding.UTF8);
        // This is a plain substring test. {"ok":true} without the space fails it, and the letters
        // may be in any case.
        if (text.IndexOf("\"ok\": true", StringComparison.OrdinalIgnoreCase) < 0) throw new InvalidOperationException("新版本自检未通过。");
    }

    private static void SafeDeleteTree(DirectoryInfo directory, string parent, string requiredPrefix) {
        // Returns silently unless the directory is a direct child of the given parent and its name
        // starts with the prefix. Deletion is also skipped if the directory itself is a link.
        if (directory.Parent == null || !string.Equals(directory.Parent.FullName, Path.GetFullPath(parent), StringComparison.OrdinalIgnoreCase) || !directory.Name.StartsWith(requiredPrefix, StringComparison.OrdinalIgnoreCase)) return;
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) return;
        // The whole tree is checked for links before the recursive delete, and any link aborts the
        // delete by throwing.
        ValidateNoReparsePoints(directory);
        directory.Delete(true);
    }

    private static void ValidateNoReparsePoints(DirectoryInfo directory) {
        foreach (var item in directory.GetFileSystemInfos()) {
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("更新目录中存在链接，拒绝删除。");
            var child = item as DirectoryInfo;
            if (child != null) ValidateNoReparsePoints(child);
        }
    }

    private static bool IsWithin(string root, string path) {
        // The added separator stops "C:\Miao" from matching "C:\MiaoBox\x". The root path itself
        // is not counted as within.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static string Hash(string path) {
        // Produces 64 uppercase hex characters, which the caller compares case-insensitively
        // against the manifest.
        using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    private static void WaitForProcess(int pid, int timeout) {
        if (pid <= 0) return;
        // GetProcessById throws ArgumentException when no process has that ID, which is treated as
        // already exited.
        try { Process.GetProcessById(pid).WaitForExit(timeout); } catch (ArgumentException) { }
    }

    private const string OwnerMarker = ".miaobox-install-owner";
    private const string ManifestName = ".update-manifest.tsv";
    private const string PatchMarkerName = ".directory-patch.json";
    private const string DeleteManifestName = ".delete-manifest.txt";

    /// <summary>
    /// Holds one validated manifest line. Path uses the platform separator.
    /// </summary>
    private sealed class Entry {
        public readonly string Path; public readonly long Size; public readonly string Sha256;
        public Entry(string path, long size, string sha256) { Path = path; Size = size; Sha256 = sha256; }
    }
}
