/*
 * Finds text in a project's source files. GetSearchableFiles limits candidates to the
 * react-app/src and Services folders, keeps allowed extensions and skips build and tooling
 * folders. SearchAsync, or a path-scoped variant chosen by ResolveSearchFiles, feeds those files
 * to FindMatchesInFiles, which yields each line containing the query case-insensitively.
 * SearchAsync then returns matches as project-relative results sorted by path and line.
 * ReplaceAllIgnoreCase is a separate static helper that rewrites every case-insensitive occurrence
 * in a string and adds the number of replacements to a caller-owned counter.
 */
using Contracts.Dto;
using System.Text;

namespace App.Local.Engines
{
    /// <summary>
    /// Low-level file search and replace rules (no LocalAppService, no throttling, no cache).
    /// </summary>
    public class FileTextEngine
    {
        /// <summary>
        /// Matching ignores case, so ".TSX" qualifies; a file with no extension never matches.
        /// </summary>
        private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".ts", ".tsx", ".js", ".jsx", ".css", ".html", ".cs"
        };

        /// <summary>
        /// Matched against every directory segment, ignoring case, so "Bin" or a nested "Debug"
        /// folder anywhere below the root is skipped.
        /// </summary>
        private static readonly HashSet<string> ExcludedFolderNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ".git", "node_modules", "obj", "bin", "Debug", "Release", ".vs", ".idea"
        };

        /// <summary>
        /// Retrieves all searchable project files with an allowed extension.
        /// </summary>
        public List<string> GetSearchableFiles(string projectRoot)
        {
            // Only these two roots are searched, and missing ones are dropped; a project with
            // neither yields an empty list.
            var searchRoots = new List<string>
            {
                Path.Combine(projectRoot, "react-app", "src"),
                Path.Combine(projectRoot, "Services")
            }.Where(Directory.Exists).ToList();

            // The exclusion test uses the path relative to projectRoot, so excluded names in
            // folders above the root have no effect.
            return searchRoots
                .SelectMany(root => Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
                .Where(path => !IsPathInExcludedFolder(Path.GetRelativePath(projectRoot, path))
                               && !string.IsNullOrWhiteSpace(Path.GetExtension(path))
                               && AllowedExtensions.Contains(Path.GetExtension(path)))
                .ToList();
        }

        /// <summary>
        /// Searches the project for lines containing the query string (no results if the query is empty).
        /// </summary>
        public async Task<List<SearchResultDto>> SearchAsync(string projectRoot, string query, string? filePath = null)
        {
            // A whitespace-only query also returns an empty list without touching the disk.
            if (string.IsNullOrWhiteSpace(query))
            {
                return new List<SearchResultDto>();
            }

            var files = ResolveSearchFiles(projectRoot, filePath);
            var results = new List<SearchResultDto>();

            // File reading runs on the thread pool; only that one worker adds to results, so the
            // list needs no locking.
            await Task.Run(() =>
            {
                foreach (var (path, lineNumber, line) in FindMatchesInFiles(files, query))
                {
                    var relative = Path.GetRelativePath(projectRoot, path);
                    // Line numbers are 1-based, and the stored text is trimmed of surrounding
                    // whitespace.
                    results.Add(new SearchResultDto
                    {
                        FilePath = relative,
                        LineNumber = lineNumber,
                        LineText = line.Trim()
                    });
                }
            });

            // Sorting by path, then line, keeps the output order independent of file enumeration
            // order.
            return results.OrderBy(r => r.FilePath).ThenBy(r => r.LineNumber).ToList();
        }

        /// <summary>
        /// Resolves which file paths should be searched based on the optional project-relative filePath parameter.
        /// </summary>
        private List<string> ResolveSearchFiles(string projectRoot, string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return GetSearchableFiles(projectRoot);
            }

            var normalized = App.Local.Utilities.PathUtility.NormalizePath(filePath).Trim();
            // Leading slashes are stripped, so "/src/app.ts" is treated as the project-relative
            // "src/app.ts".
            normalized = normalized.TrimStart('/');
            // A value made only of slashes falls back to the full default search.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return GetSearchableFiles(projectRoot);
            }

            // A path still rooted after trimming, such as a drive-letter path, is rejected.
            if (Path.IsPathRooted(normalized))
            {
                throw new InvalidOperationException($"FilePath must be a project-relative path, not an absolute path: '{filePath}'.");
            }

            // GetFullPath resolves ".." segments. With root /p and "a/../../etc", fullPath becomes
            // /etc and the relative path "../etc", which the next check rejects.
            var fullPath = Path.GetFullPath(Path.Combine(projectRoot, normalized));
            var normalizedRoot = Path.GetFullPath(projectRoot);

            var relativeToRoot = Path.GetRelativePath(normalizedRoot, fullPath);
            if (relativeToRoot.StartsWith($"..{Path.DirectorySeparatorChar}") ||
                relativeToRoot == "..")
            {
                throw new InvalidOperationException($"FilePath must be within the project root: '{filePath}'.");
            }

            // A single existing file is returned as is, without the extension or excluded-folder
            // filters.
            if (File.Exists(fullPath))
            {
                return new List<string> { fullPath };
            }

            // A directory gets the same filters as GetSearchableFiles but is not limited to the
            // two default roots. Exclusion is measured from the project root, so scoping to "bin"
            // returns nothing.
            if (Directory.Exists(fullPath))
            {
                return Directory.EnumerateFiles(fullPath, "*.*", SearchOption.AllDirectories)
                    .Where(path => !IsPathInExcludedFolder(Path.GetRelativePath(normalizedRoot, path))
                                   && !string.IsNullOrWhiteSpace(Path.GetExtension(path))
                                   && AllowedExtensions.Contains(Path.GetExtension(path)))
                    .ToList();
            }

            // A path that names neither a file nor a directory yields no files and no error.
            return new List<string>();
        }

        /// <summary>
        /// Determines whether a file path lives inside one of the excluded folders (e.g. node_modules, obj, .git).
        /// </summary>
        private static bool IsPathInExcludedFolder(string filePath)
        {
            // Only the directory part is checked, so a file directly under the root is never
            // excluded.
            var directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(directory))
            {
                return false;
            }
            // Splitting on both separator characters handles paths that mix them.
            var segments = directory.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            foreach (var segment in segments)
            {
                if (ExcludedFolderNames.Contains(segment))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Streams (file path, line number, line text) tuples for every line that contains the specified text.
        /// </summary>
        public IEnumerable<(string filePath, int lineNumber, string lineText)> FindMatchesInFiles(List<string> files, string find)
        {
            foreach (var filePath in files)
            {
                int lineNumber = 0;
                // Files are read lazily via ReadLines so huge files do not load into memory all at once.
                foreach (var line in File.ReadLines(filePath))
                {
                    lineNumber++;
                    // An empty find never matches; comparison is ordinal and ignores case.
                    if (!string.IsNullOrEmpty(find) && line.IndexOf(find, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        yield return (filePath, lineNumber, line);
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitively replaces every occurrence of find with replace and tracks how many replacements were made.
        /// </summary>
        public static string ReplaceAllIgnoreCase(string input, string find, string replace, ref int count)
        {
            // An empty find would match at every position forever, so the input is returned
            // unchanged and count is not touched.
            if (string.IsNullOrEmpty(find))
            {
                return input;
            }

            int start = 0;
            var sb = new StringBuilder();
            var workingInput = input;
            while (true)
            {
                // start stays 0 because workingInput is re-sliced after each match. For example,
                // "aXbx" with find "x" and replace "y" becomes "ayby", and count rises by 2.
                var idx = workingInput.IndexOf(find, start, StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                {
                    // The unmatched tail is appended once no further occurrence exists.
                    sb.Append(workingInput);
                    break;
                }

                sb.Append(workingInput.Substring(0, idx));
                sb.Append(replace);
                count++;
                // Scanning resumes after the match, so replacement text is never rescanned;
                // replacing "a" with "aa" does not loop.
                workingInput = workingInput.Substring(idx + find.Length);
                start = 0;
            }

            return sb.ToString();
        }
    }
}
