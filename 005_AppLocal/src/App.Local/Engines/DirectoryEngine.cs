using Contracts.Domain.Database;
using Ignore;
namespace App.Local.Engines
{
    public class DirectoryEngine
    {
        private static readonly HashSet<string> AlwaysExcludeExtensions = new HashSet<string>
        {
            ".exe", ".dll", ".tmp", ".log"
        };

        public DirectoryNode ParseDirectory(string dirPath, string rootDirectory)
        {
            var ignore = BuildIgnoreMatcher(rootDirectory);
            return ParseDirectoryInternal(dirPath, rootDirectory, ignore);
        }

        private static Ignore.Ignore BuildIgnoreMatcher(string rootDirectory)
        {
            var ignore = new Ignore.Ignore();
            var gitignorePath = Path.Combine(rootDirectory, ".gitignore");
            if (File.Exists(gitignorePath))
            {
                var lines = File.ReadAllLines(gitignorePath);
                ignore.Add(lines);
            }
            return ignore;
        }

        private static DirectoryNode ParseDirectoryInternal(string dirPath, string rootDirectory, Ignore.Ignore ignore)
        {
            var dirInfo = new DirectoryInfo(dirPath);
            var node = new DirectoryNode
            {
                Name = dirInfo.Name,
                RelativePath = Path.GetRelativePath(rootDirectory, dirPath).Replace(Path.DirectorySeparatorChar, '/'),
                Subdirectories = [],
                Files = []
            };

            foreach (var entry in dirInfo.EnumerateFileSystemInfos())
            {
                // Calculate the relative path for gitignore matching
                var relativePath = Path.GetRelativePath(rootDirectory, entry.FullName).Replace(Path.DirectorySeparatorChar, '/');
                // If it's a directory, add a trailing slash for gitignore
                if (entry is DirectoryInfo)
                    relativePath += "/";
                // Always exclude entries whose name starts with a dot
                if (entry.Name.StartsWith("."))
                {
                    continue;
                }
                if (ignore.IsIgnored(relativePath))
                    continue;

                if (entry is DirectoryInfo subDirInfo)
                {
                    node.Subdirectories.Add(ParseDirectoryInternal(subDirInfo.FullName, rootDirectory, ignore));
                }
                else if (entry is FileInfo fileInfo)
                {
                    // Always exclude known non-user-editable extensions
                    if (AlwaysExcludeExtensions.Contains(fileInfo.Extension.ToLowerInvariant()))
                        continue;

                    node.Files.Add(new FileEntry
                    {
                        Name = fileInfo.Name,
                        RelativePath = Path.GetRelativePath(rootDirectory, entry.FullName).Replace(Path.DirectorySeparatorChar, '/')
                    });
                }
            }

            return node;
        }

    }
}
