/*
 * Walks a folder tree iteratively with an explicit stack of pending directories, so deep trees
 * cannot overflow the call stack, and yields results lazily as the caller pulls them. Both walkers
 * read each entry's attributes, descend only into directories not flagged as reparse points, and
 * silently skip anything that cannot be listed or inspected. EnumerateFiles yields only
 * non-directory entries, while EnumerateDirectories yields every directory, links included, but
 * never descends into a link.
 */
namespace KopioRapido.Core;

/// <summary>
/// Central iterative filesystem traversal. Never follows or descends into reparse
/// points / symlinks, preventing infinite loops through circular links.
/// </summary>
public static class FileSystemWalker
{
    /// <summary>Enumerates files only, lazily, skipping symlinks/reparse points.</summary>
    public static IEnumerable<string> EnumerateFiles(string root)
    {
        // The root is pushed unchecked, so it is listed even when it is itself a link; only
        // entries below it are tested. Popping from a stack makes the order depth-first, with the
        // last-pushed subfolder visited first, and nothing is sorted.
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            var dir = stack.Pop();

            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(dir);
            }
            catch
            {
                continue; // unreadable directory
            }

            foreach (var entry in entries)
            {
                bool isDir;
                bool isLink;
                try
                {
                    var attrs = File.GetAttributes(entry);
                    isDir = (attrs & FileAttributes.Directory) != 0;
                    isLink = (attrs & FileAttributes.ReparsePoint) != 0;
                }
                catch
                {
                    // An entry whose attributes cannot be read, for example one deleted after the
                    // listing, is dropped without stopping the walk.
                    continue;
                }

                if (isDir)
                {
                    if (!isLink) stack.Push(entry);
                }
                else
                {
                    yield return entry;
                }
            }
        }
    }

    /// <summary>Enumerates directories only, lazily, without descending into symlinks/reparse points.
    /// Only real (non-link) directories are descended; links stay visible but terminal,
    /// preventing infinite loops through circular links.</summary>
    public static IEnumerable<string> EnumerateDirectories(string root)
    {
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            var dir = stack.Pop();

            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(dir);
            }
            catch
            {
                continue; // unreadable directory
            }

            foreach (var entry in entries)
            {
                bool isDir;
                bool isLink;
                try
                {
                    var attrs = File.GetAttributes(entry);
                    isDir = (attrs & FileAttributes.Directory) != 0;
                    isLink = (attrs & FileAttributes.ReparsePoint) != 0;
                }
                catch
                {
                    continue;
                }

                if (!isDir)
                    continue;

                // A link directory is still yielded here but never pushed, so a link pointing back
                // up the tree is reported once instead of looping.
                yield return entry;

                if (!isLink)
                    stack.Push(entry);
            }
        }
    }
}
