/*
 * Copies, moves, syncs or mirrors files when one or both ends are plugin transports looked up by
 * scheme in a registry. Execute picks one of three paths by which schemes are set, blocks on the
 * async work, and gathers counts, bytes, duration and success or error in one SchemeTransferResult
 * that every step adds to. The local-to-scheme and scheme-to-local paths compare size and
 * timestamp to decide what to transfer, then delete extras on the receiving side for Mirror and
 * delete what was taken from the source for Move. Scheme-to-scheme relays files through a
 * temporary local directory that is removed at the end.
 */
using KopioRapido.Core.Models;
using KopioRapido.Models;
using KopioRapido.Plugins.Api;

namespace KopioRapido.CLI.Services;

/// <summary>
/// Executes a CLI job whose source or destination is on a plugin
/// transport (ftp:/, sftp:/, s3:/, az:/, gcs:/...). The whole transfer
/// streams local↔remote via <see cref="ISchemeTransport"/> — remote→remote
/// streams a temp copy — instead of going through the SMB path calculator.
/// </summary>
public class SchemeTransferService
{
    /// <summary>
    /// Maps a scheme name to its transport; it is consulted only through Resolve, once per remote
    /// end in Execute.
    /// </summary>
    private readonly ITransportRegistry _registry;

    public SchemeTransferService(ITransportRegistry registry) => _registry = registry;

    /// <summary>
    /// Runs the job synchronously by blocking on the chosen async path. Any exception, such as an
    /// unregistered scheme, a missing source or a failed listing, is caught and reported as Success
    /// false with its message. Counts added before the failure stay in the result, and DurationMs
    /// is set in both cases.
    /// </summary>
    public SchemeTransferResult Execute(RemoteOperationAnalysis analysis,
        CopyOperationType operationType, TransferFilter filter, bool dryRun, Action<string>? log)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new SchemeTransferResult();
        try
        {
            var srcScheme = analysis.SourceScheme;
            var dstScheme = analysis.DestScheme;

            // Both schemes set means remote to remote, only a source scheme means download, and
            // otherwise the destination is taken as the remote end.
            if (srcScheme is not null && dstScheme is not null)
            {
                var src = Resolve(srcScheme);
                var dst = Resolve(dstScheme);
                ExecuteTwoScheme(analysis, src, dst, operationType, filter, dryRun, log, result).GetAwaiter().GetResult();
            }
            else if (srcScheme is not null)
            {
                var src = Resolve(srcScheme);
                ExecuteSchemeToLocal(analysis, src, operationType, filter, dryRun, log, result).GetAwaiter().GetResult();
            }
            else
            {
                var dst = Resolve(dstScheme!);
                ExecuteLocalToScheme(analysis, dst, operationType, filter, dryRun, log, result).GetAwaiter().GetResult();
            }

            result.Success = true;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Error = ex.Message;
        }

        result.DurationMs = sw.ElapsedMilliseconds;
        return result;
    }

    /// <summary>
    /// A null from the registry becomes an exception here, so Execute reports an uninstalled or
    /// disabled plugin as a failed result.
    /// </summary>
    private ISchemeTransport Resolve(string scheme) =>
        _registry.Resolve(scheme)
        ?? throw new InvalidOperationException(
            $"Scheme '{scheme}' has no registered transport — is the plugin installed and enabled? " +
            "(see 'kp plugin list')");

    // ------------------------------------------------------------------
    // Local → scheme
    // ------------------------------------------------------------------
    private async Task ExecuteLocalToScheme(RemoteOperationAnalysis analysis, ISchemeTransport dst,
        CopyOperationType op, TransferFilter filter, bool dryRun, Action<string>? log,
        SchemeTransferResult result)
    {
        // The source is used as a local path as given, while the destination is normalized so that
        // an empty path becomes "/".
        var localPath = analysis.SourcePath;
        var remoteBase = NormalizePath(analysis.DestPath);

        if (File.Exists(localPath))
        {
            // Single file → upload to dest, dest-as-file or dest-as-dir-with-/.
            var fileName = Path.GetFileName(localPath);
            // The raw DestPath is passed so that ResolveUploadTarget can still see a trailing
            // slash.
            var targetPath = await ResolveUploadTarget(dst, analysis.DestPath, fileName);
            var fi = new FileInfo(localPath);
            // A single file excluded by the filter returns here before the Move delete below, so
            // an excluded source file is never removed.
            if (!filter.ShouldInclude(targetPath, fileName, fi.Length)) { result.FilesSkipped++; return; }

            // Stat failures are wrapped with the path and transport name; a null result means the
            // target is absent, so NeedsUpdate uploads.
            var remote = await StatAsync(dst, targetPath);
            if (NeedsUpdate(remote, fi))
            {
                result.FilesCopied++;
                log?.Invoke($"upload  {targetPath}");
                if (!dryRun)
                {
                    await EnsureParentAsync(dst, targetPath);
                    await UploadAsync(dst, localPath, targetPath, result);
                }
            }
            else result.FilesSkipped++;
            // For Move, the local file is deleted even when it was skipped as already up to date,
            // since the remote copy then matches it.
            if (op == CopyOperationType.Move && !dryRun)
                DeleteLocalTree(localPath, filter);
            return;
        }

        // A source that is neither a file nor a directory fails the whole job.
        if (!Directory.Exists(localPath))
            throw new InvalidOperationException($"Source path does not exist: {localPath}");

        // The remote base directory is created before the walk, even when no file turns out to
        // need uploading.
        if (!dryRun) await dst.CreateDirectoryAsync(remoteBase);

        foreach (var (full, rel) in WalkLocalFiles(localPath, filter))
        {
            // For example, remoteBase "/backup" and rel "a/b.txt" give "/backup/a/b.txt".
            var targetPath = CombinePath(remoteBase, rel);
            var fi = new FileInfo(full);
            var remote = await StatAsync(dst, targetPath);
            if (NeedsUpdate(remote, fi))
            {
                result.FilesCopied++;
                log?.Invoke($"upload  {targetPath}");
                if (!dryRun)
                {
                    await EnsureParentAsync(dst, targetPath);
                    await UploadAsync(dst, full, targetPath, result);
                }
            }
            else result.FilesSkipped++;
        }

        // Mirror takes a fresh local walk that includes directories, so remote folders with a
        // local counterpart survive even when they hold no copied files.
        if (op == CopyOperationType.Mirror)
            await DeleteRemoteExtrasAsync(dst, remoteBase, WalkLocalAll(localPath, filter), filter, dryRun, log, result);

        if (op == CopyOperationType.Move && !dryRun)
            DeleteLocalTree(localPath, filter);
    }

    // ------------------------------------------------------------------
    // Scheme → local
    // ------------------------------------------------------------------
    private async Task ExecuteSchemeToLocal(RemoteOperationAnalysis analysis, ISchemeTransport src,
        CopyOperationType op, TransferFilter filter, bool dryRun, Action<string>? log,
        SchemeTransferResult result)
    {
        // Only an empty source path is changed, to "/"; any other path is passed to the transport
        // as given.
        var remotePath = NormalizePath(analysis.SourcePath);
        var localDest = analysis.DestPath;

        var remoteEntry = await StatAsync(src, remotePath);
        if (remoteEntry is null)
            throw new InvalidOperationException($"Path not found in {src.DisplayName}: {remotePath}");

        if (remoteEntry.Kind == TransportEntryKind.File)
        {
            // For example, localDest "out/" or an existing directory "out" gives out/<name>, while
            // a missing "out.txt" receives the file under that name.
            var target = IsDirectoryLike(localDest)
                ? CombineLocalPath(localDest, remoteEntry.Name) : localDest;
            // The filter sees the full remote path here, not a path relative to a root.
            if (!filter.ShouldInclude(remotePath, remoteEntry.Name, remoteEntry.Size))
                { result.FilesSkipped++; return; }
            if (LocalNeedsUpdateFromRemote(remoteEntry, target))
            {
                result.FilesCopied++;
                log?.Invoke($"download {remotePath}");
                if (!dryRun)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
                    await DownloadAsync(src, remotePath, target, result);
                }
            }
            else result.FilesSkipped++;
            // For Move, the remote file is deleted and counted even when the local copy was
            // already current; an excluded file has returned above and stays.
            if (op == CopyOperationType.Move && !dryRun)
                { await src.DeleteAsync(remotePath, false); result.FilesDeleted++; }
            return;
        }

        // The filtered file list is built once and reused for downloading, the Mirror comparison
        // set and the Move deletion.
        var allFiles = await WalkRemoteFilesAsync(src, remotePath, filter);
        foreach (var f in allFiles)
        {
            // For example, remotePath "/data" and f.Path "/data/x/y.txt" give "x/y.txt".
            var rel = ToRelative(remotePath, f.Path);
            // CombineLocalPath throws if a remote name would resolve outside localDest, for
            // example "../x", and that fails the whole job.
            var localFile = CombineLocalPath(localDest, rel);
            if (LocalNeedsUpdateFromRemote(f, localFile))
            {
                result.FilesCopied++;
                log?.Invoke($"download {f.Path}");
                if (!dryRun)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localFile))!);
                    await DownloadAsync(src, f.Path, localFile, result);
                }
            }
            else result.FilesSkipped++;
        }

        if (op == CopyOperationType.Mirror)
        {
            // Relative paths of the filtered remote files, compared case-insensitively; local
            // files outside this set that pass the filter are deleted.
            var remoteSet = allFiles.Select(f => ToRelative(remotePath, f.Path))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            DeleteLocalExtras(localDest, remoteSet, filter, dryRun, log, result);
        }

        // Only the downloaded files are deleted from the remote tree, with the folders they leave
        // empty; files the filter excluded stay.
        if (op == CopyOperationType.Move && !dryRun)
            await DeleteMovedRemoteAsync(src, remotePath, allFiles.Select(f => f.Path).ToHashSet());
    }

    // ------------------------------------------------------------------
    // Scheme → scheme (stream via temp file)
    // ------------------------------------------------------------------
    private async Task ExecuteTwoScheme(RemoteOperationAnalysis analysis, ISchemeTransport src,
        ISchemeTransport dst, CopyOperationType op, TransferFilter filter, bool dryRun,
        Action<string>? log, SchemeTransferResult result)
    {
        var sourcePath = NormalizePath(analysis.SourcePath);
        var destPath = NormalizePath(analysis.DestPath);

        // Same transport instance: prefer native MoveAsync for Move.
        if (ReferenceEquals(src, dst) && op == CopyOperationType.Move)
        {
            // The native move is issued once for a file or a whole tree: the filter is not
            // applied, it counts as one file, and no bytes are added.
            if (await StatAsync(src, sourcePath) is null)
                throw new InvalidOperationException($"Path not found in {src.DisplayName}: {sourcePath}");
            result.FilesCopied++;
            log?.Invoke($"move    {sourcePath} → {destPath}");
            if (!dryRun)
            {
                await EnsureParentAsync(dst, destPath);
                await dst.MoveAsync(sourcePath, destPath);
            }
            return;
        }

        // Sync-type operations are rejected before any temp directory is created.
        if (op is CopyOperationType.Sync or CopyOperationType.Mirror or CopyOperationType.BiDirectionalSync)
            throw new InvalidOperationException(
                $"sync/mirror between two scheme paths is not supported yet " +
                $"(source {analysis.SourceScheme}: → dest {analysis.DestScheme}:). Copy or move instead.");

        // A unique directory per call, so parallel jobs don't share temp files; the finally block
        // removes it.
        var tempRoot = Path.Combine(Path.GetTempPath(), $"kp-scheme-{Guid.NewGuid():N}");
        try
        {
            var srcEntry = await StatAsync(src, sourcePath);
            if (srcEntry is null)
                throw new InvalidOperationException($"Path not found in {src.DisplayName}: {sourcePath}");

            if (srcEntry.Kind == TransportEntryKind.File)
            {
                // The destination is always treated as a directory here: file "a.txt" copied to
                // "/in" goes to "/in/a.txt". In a dry run nothing is downloaded, but the file is
                // still counted and logged.
                var tempFile = CombineLocalPath(tempRoot, srcEntry.Name);
                var targetPath = CombinePath(destPath, srcEntry.Name);
                if (!dryRun)
                {
                    Directory.CreateDirectory(tempRoot);

                    await DownloadAsync(src, sourcePath, tempFile, result);

                    await EnsureParentAsync(dst, targetPath);
                    await UploadAsync(dst, tempFile, targetPath, result);
                }
                result.FilesCopied++;
                log?.Invoke($"copy    {sourcePath} → {destPath}");
            }
            else
            {
                var remoteFiles = await WalkRemoteFilesAsync(src, sourcePath, filter);
                foreach (var f in remoteFiles)
                {
                    var rel = ToRelative(sourcePath, f.Path);
                    // Tree files go under a "tree" subfolder, and CombineLocalPath refuses remote
                    // names that escape it.
                    var tempFile = CombineLocalPath(Path.Combine(tempRoot, "tree"), rel);
                    var destFile = CombinePath(destPath, rel);

                    if (!dryRun)
                    {
                        // Each temp copy stays on disk until the finally block, so the temp folder
                        // grows to the size of the copied tree.
                        Directory.CreateDirectory(Path.GetDirectoryName(tempFile)!);
                        await DownloadAsync(src, f.Path, tempFile, result);
                        await EnsureParentAsync(dst, destFile);
                        await UploadAsync(dst, tempFile, destFile, result);
                    }
                    result.FilesCopied++;
                    log?.Invoke($"copy    {f.Path} → {destFile}");
                }
                // Of a tree, only the copied files go, with the folders they leave empty.
                if (op == CopyOperationType.Move && !dryRun)
                    await DeleteMovedRemoteAsync(src, sourcePath, remoteFiles.Select(f => f.Path).ToHashSet());
            }

            // A single-file Move deletes its source only after the upload above has completed.
            if (op == CopyOperationType.Move && !dryRun && srcEntry.Kind == TransportEntryKind.File)
                await src.DeleteAsync(sourcePath, true);
        }
        finally
        {
            // Cleanup errors are swallowed so they neither mask an earlier exception nor turn a
            // successful run into a failure.
            try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); } catch { /* best effort */ }
        }
    }

    // ------------------------------------------------------------------
    // Deletes used by Mirror and Move
    // ------------------------------------------------------------------
    private static async Task DeleteRemoteExtrasAsync(ISchemeTransport dst, string remoteBase,
        IEnumerable<(string Full, string Rel, bool IsDir)> localTree,
        TransferFilter filter, bool dryRun, Action<string>? log, SchemeTransferResult result)
    {
        // Only files that passed the filter are in localFiles, so a remote file matching an
        // excluded local file is kept only if the filter also excludes it below.
        var localFiles = localTree.Where(x => !x.IsDir).Select(x => x.Rel)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var localDirs = localTree.Where(x => x.IsDir).Select(x => x.Rel)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // enumerate remote recursively (dirs deepest-first at the end)
        var remoteFiles = new List<TransportEntry>();
        var remoteDirs = new List<TransportEntry>();
        // Depth-first listing from the base; every directory found is recorded for the second pass
        // and every file for the first.
        var stack = new Stack<string>();
        stack.Push(remoteBase);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            IReadOnlyList<TransportEntry> entries;
            try { entries = await dst.ListAsync(dir); }
            catch (Exception ex) { throw new InvalidOperationException($"Failed to list '{dir}' on {dst.DisplayName}: {ex.Message}", ex); }

            foreach (var e in entries)
            {
                if (e.Kind == TransportEntryKind.Directory)
                {
                    remoteDirs.Add(e);
                    stack.Push(e.Path);
                }
                else remoteFiles.Add(e);
            }
        }

        foreach (var f in remoteFiles)
        {
            var rel = ToRelative(remoteBase, f.Path);
            if (localFiles.Contains(rel)) continue;
            if (!filter.ShouldInclude(rel, f.Name, f.Size)) continue;
            result.FilesDeleted++;
            log?.Invoke($"delete  {f.Path}");
            if (!dryRun) await dst.DeleteAsync(f.Path, false);
        }

        // More slashes means deeper, so "/b/a/c" is handled before "/b/a" and a parent is checked
        // only after its children have been emptied.
        foreach (var d in remoteDirs.OrderByDescending(d => d.Path.Count(c => c == '/')))
        {
            var rel = ToRelative(remoteBase, d.Path);
            // A remote directory with no matching local directory is deleted once the file pass
            // above has emptied it; one still holding files the filter excluded stays.
            if (localDirs.Contains(rel)) continue;
            // In a dry run nothing was deleted, so the emptiness check is skipped and every
            // unmatched directory is reported.
            if (!dryRun && (await dst.ListAsync(d.Path)).Count > 0) continue;
            result.FilesDeleted++;
            log?.Invoke($"delete  {d.Path}/");
            if (!dryRun) await dst.DeleteAsync(d.Path, false);
        }
    }

    private static void DeleteLocalExtras(string localRoot, ISet<string> remoteSet,
        TransferFilter filter, bool dryRun, Action<string>? log, SchemeTransferResult result)
    {
        // Paths are made relative to the full root and use '/' separators so they compare with the
        // remote relative paths in remoteSet.
        var root = Path.GetFullPath(localRoot);
        // walk all files + dirs, delete local-only files, then empty dirs deepest-first
        var stack = new Stack<string>();
        stack.Push(root);
        var dirs = new List<string>();

        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            IEnumerable<string> items;
            try { items = Directory.EnumerateFileSystemEntries(dir); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or DirectoryNotFoundException) { continue; }

            foreach (var item in items)
            {
                var attrs = File.GetAttributes(item);
                // Reparse points such as symlinks and junctions are neither followed nor deleted.
                if ((attrs & FileAttributes.ReparsePoint) != 0) continue;
                var rel = Path.GetRelativePath(root, item).Replace(Path.DirectorySeparatorChar, '/');

                if ((attrs & FileAttributes.Directory) != 0)
                {
                    stack.Push(item);
                    dirs.Add(item);
                    continue;
                }

                if (remoteSet.Contains(rel)) continue;
                var fi = new FileInfo(item);
                if (!filter.ShouldInclude(rel, Path.GetFileName(item), fi.Length)) continue;
                result.FilesDeleted++;
                log?.Invoke($"delete  {rel}");
                if (!dryRun) File.Delete(item);
            }
        }

        // Deepest-first so a directory is tried only after its subdirectories; a non-empty
        // directory throws IOException and is left, and is not counted or logged as deleted.
        foreach (var d in dirs.OrderByDescending(d => d.Count(c => c == Path.DirectorySeparatorChar)))
        {
            var rel = Path.GetRelativePath(root, d).Replace(Path.DirectorySeparatorChar, '/');
            // A directory whose relative path is in remoteSet is left in place.
            if (remoteSet.Contains(rel)) continue;
            if (!dryRun)
                try { Directory.Delete(d, false); } catch (IOException) { continue; /* not empty */ }
            result.FilesDeleted++;
            log?.Invoke($"delete  {rel}/");
        }
    }

    /// <summary>
    /// Deletes what a move took from a local tree: the files the filter lets through, then the
    /// folders they leave empty, deepest first. Excluded files stay where they are.
    /// </summary>
    private static void DeleteLocalTree(string path, TransferFilter filter)
    {
        // GetAttributes works for files and directories alike, so one call picks the branch.
        if (File.GetAttributes(path).HasFlag(FileAttributes.Directory))
        {
            // The walk is materialized with ToList before any file is deleted, so deletion doesn't
            // disturb the ongoing directory enumeration.
            foreach (var (full, _) in WalkLocalFiles(path, filter).ToList()) File.Delete(full);
            KopioRapido.Core.FileCopyEngine.RemoveEmptyDirectories(path);
        }
        else
            File.Delete(path);
    }

    /// <summary>
    /// Deletes the moved files of a remote tree, then each of its folders left empty, deepest
    /// first; files the filter excluded stay. True when the folder itself was deleted.
    /// </summary>
    private static async Task<bool> DeleteMovedRemoteAsync(ISchemeTransport t, string dir, ISet<string> moved)
    {
        // Becomes true when any entry below must stay. For example, a folder with moved file a and
        // excluded file b loses a but keeps b, so it stays and its parent is kept too.
        var kept = false;
        foreach (var e in await t.ListAsync(dir))
        {
            // A subfolder that could not be removed returns false, which marks this folder as
            // kept.
            if (e.Kind == TransportEntryKind.Directory) kept |= !await DeleteMovedRemoteAsync(t, e.Path, moved);
            else if (moved.Contains(e.Path)) await t.DeleteAsync(e.Path, false);
            else kept = true;
        }
        // The folder itself, the move root included, is deleted only when everything inside it was
        // deleted.
        if (!kept) await t.DeleteAsync(dir, false);
        return !kept;
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------
    private static bool NeedsUpdate(TransportEntry? remote, FileInfo local)
    {
        // Missing remote: upload. Remote directory at that path: skip. Different size: upload.
        // With equal sizes, upload only when the remote time is more than 2 seconds older than the
        // local one; with no remote time, skip.
        if (remote is null) return true;
        if (remote.Kind == TransportEntryKind.Directory) return false;
        if (remote.Size != local.Length) return true;
        if (remote.LastModifiedUtc is { } utc)
            return utc < local.LastWriteTimeUtc.AddSeconds(-2); // FTP granularity tolerance
        return false;
    }

    /// <summary>
    /// Same rules as NeedsUpdate with the sides swapped: a missing local file or a size difference
    /// downloads, otherwise only a local copy more than 2 seconds older than the remote does.
    /// </summary>
    private static bool LocalNeedsUpdateFromRemote(TransportEntry remote, string localPath)
    {
        if (!File.Exists(localPath)) return true;
        var fi = new FileInfo(localPath);
        if (remote.Size != fi.Length) return true;
        if (remote.LastModifiedUtc is { } utc)
            return fi.LastWriteTimeUtc < utc.AddSeconds(-2);
        return false;
    }

    private static string NormalizePath(string path)
    {
        if (string.IsNullOrEmpty(path)) return "/";
        return path;
    }

    /// <summary>
    /// For example, "/a/" and "b/c" give "/a/b/c", "a" and "" give "a", and "/" and "" give "", not
    /// "/".
    /// </summary>
    private static string CombinePath(string basePath, string rel)
    {
        // Preserve the transport's path convention: a path that starts with '/'
        // stays absolute, otherwise it stays relative.
        var absolute = basePath.StartsWith('/');
        basePath = basePath.Trim('/');
        rel = rel.Trim('/');
        var combined = string.IsNullOrEmpty(basePath) ? rel : string.IsNullOrEmpty(rel) ? basePath : basePath + "/" + rel;
        return absolute && combined.Length > 0 ? "/" + combined : combined;
    }

    /// <summary>
    /// This assumes path lies under root: root "/data" and path "/data/x" give "x", and root "/"
    /// trims to empty, so the whole trimmed path is returned.
    /// </summary>
    private static string ToRelative(string root, string path)
    {
        var r = root.Trim('/');
        var p = path.Trim('/');
        return r.Length == 0 ? p : p[(r.Length + 1)..];
    }

    /// <summary>
    /// An empty base means the current directory. The result is checked against the root, so "../x"
    /// or a rooted rel throws instead of writing outside it.
    /// </summary>
    private static string CombineLocalPath(string baseDir, string rel)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        var check = Path.GetRelativePath(root, full);
        if (check == ".." || check.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(check))
            throw new InvalidOperationException($"Remote entry '{rel}' resolves outside '{root}'");
        return full;
    }

    /// <summary>
    /// A trailing separator or an existing directory means copy into it; anything else is a target
    /// file name.
    /// </summary>
    private static bool IsDirectoryLike(string localDest) =>
        localDest.EndsWith(Path.DirectorySeparatorChar) || localDest.EndsWith('/') ||
        Directory.Exists(localDest);

    /// <summary>rclone-style: trailing '/' → copy into directory; existing dir
    /// → copy into it; otherwise rename.</summary>
    private static async Task<string> ResolveUploadTarget(ISchemeTransport dst, string rawDest, string fileName)
    {
        // For example, with file "a.txt": dest "" gives "a.txt", "/up/" gives "/up/a.txt", and an
        // existing directory "/up" gives "/up/a.txt"; an existing file or missing path "/up" gives
        // "/up" itself.
        if (string.IsNullOrWhiteSpace(rawDest)) return fileName;
        var trailingSlash = rawDest.EndsWith('/');
        var dest = NormalizePath(rawDest);
        if (string.IsNullOrEmpty(dest)) return fileName;
        if (trailingSlash) return CombinePath(dest, fileName);

        // This calls the transport directly, so a stat error here reaches Execute without the path
        // and transport name added by the wrapper below.
        var entry = await dst.StatAsync(dest);
        if (entry is not null)
            return entry.Kind == TransportEntryKind.Directory ? CombinePath(dest, fileName) : dest;
        return dest;
    }

    private async Task<TransportEntry?> StatAsync(ISchemeTransport t, string path)
    {
        // An empty path stands for the transport root and gets a made-up directory entry without
        // asking the transport; a null from the transport still means not found.
        if (path.Length == 0) return new TransportEntry { Name = "/", Path = "", Kind = TransportEntryKind.Directory };
        try { return await t.StatAsync(path); }
        catch (Exception ex) { throw new InvalidOperationException($"Failed to stat '{path}' on {t.DisplayName}: {ex.Message}", ex); }
    }

    private async Task EnsureParentAsync(ISchemeTransport t, string path)
    {
        var parent = ParentOf(path);
        if (parent is not null) await t.CreateDirectoryAsync(parent);
    }

    private static string? ParentOf(string path)
    {
        // "/a/b/c.txt" gives "/a/b", while "/c.txt" and "c.txt" give null, so top-level targets
        // never call CreateDirectoryAsync.
        var slash = path.TrimEnd('/').LastIndexOf('/');
        return slash > 0 ? path[..slash] : null;
    }

    private async Task UploadAsync(ISchemeTransport t, string localPath, string remotePath, SchemeTransferResult result)
    {
        await t.UploadFileAsync(localPath, remotePath);
        // Bytes are counted from the local file's size after the transfer finishes.
        result.BytesTransferred += new FileInfo(localPath).Length;
    }

    private async Task DownloadAsync(ISchemeTransport t, string remotePath, string localPath, SchemeTransferResult result)
    {
        await t.DownloadFileAsync(remotePath, localPath);
        // The size is read from the downloaded file, so it reflects what landed on disk.
        result.BytesTransferred += new FileInfo(localPath).Length;
    }

    private static IEnumerable<(string Full, string Rel)> WalkLocalFiles(string root, TransferFilter filter)
    {
        foreach (var (full, rel, isDir) in WalkLocalAll(root, filter))
            if (!isDir) yield return (full, rel);
    }

    private static IEnumerable<(string Full, string Rel, bool IsDir)> WalkLocalAll(string root, TransferFilter filter)
    {
        // Lazy depth-first walk: directories are always yielded and entered, files only if they
        // pass the filter on their '/'-separated relative path; unreadable directories are
        // skipped.
        var stack = new Stack<(string Full, string Rel)>();
        stack.Push((root, ""));

        while (stack.Count > 0)
        {
            var (dir, rel) = stack.Pop();
            IEnumerable<string> entries;
            try { entries = Directory.EnumerateFileSystemEntries(dir); }
            catch (UnauthorizedAccessException) { continue; }

            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                var attrs = File.GetAttributes(entry);
                if ((attrs & FileAttributes.ReparsePoint) != 0) continue;
                var isDir = (attrs & FileAttributes.Directory) != 0;
                var entryRel = rel.Length == 0 ? name : rel + "/" + name;

                if (isDir)
                {
                    stack.Push((entry, entryRel));
                    yield return (entry, entryRel, true);
                }
                else
                {
                    var fi = new FileInfo(entry);
                    if (filter.ShouldInclude(entryRel, name, fi.Length))
                        yield return (entry, entryRel, false);
                }
            }
        }
    }

    /// <summary>
    /// Every directory is entered; files are filtered on their full remote path, and any listing
    /// failure aborts the walk with the directory named.
    /// </summary>
    private static async Task<List<TransportEntry>> WalkRemoteFilesAsync(ISchemeTransport t, string path, TransferFilter filter)
    {
        var files = new List<TransportEntry>();
        var stack = new Stack<string>();
        stack.Push(path);

        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            IReadOnlyList<TransportEntry> entries;
            try { entries = await t.ListAsync(dir); }
            catch (Exception ex) { throw new InvalidOperationException($"Failed to list '{dir}' on {t.DisplayName}: {ex.Message}", ex); }

            foreach (var e in entries)
            {
                if (e.Kind == TransportEntryKind.Directory)
                {
                    stack.Push(e.Path);
                }
                else if (filter.ShouldInclude(e.Path, e.Name, e.Size))
                {
                    files.Add(e);
                }
            }
        }

        return files;
    }
}
