/*
 * Wraps local disk access: reading a whole file, reading a 1-based inclusive range of lines,
 * writing text, and recursively copying a directory tree. Each public method creates its own
 * localizer from the factory and uses it only to build exception messages. Path and existence
 * checks run before any read or write starts.
 */
using Contracts.Domain.Logic;
using App.Local.Utilities.I18n;

namespace App.Local.Accessors;

public class FileSystemAccessor(
    ILogger<FileSystemAccessor> logger,
    IHttpClientFactory httpClientFactory,
    LocalizerFactory localizerFactory
)
{
    private readonly ILogger<FileSystemAccessor> _logger = logger;
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
    private readonly LocalizerFactory _localizerFactory = localizerFactory;

    public SimpleFile ReadFile(string filePath)
    {
        var localizer = _localizerFactory.Create();

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(localizer.T(LocalStringKey.FileSystem_FilePathRequired), nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(string.Format(localizer.T(LocalStringKey.FileSystem_FileNotFound), filePath), filePath);
        }

        return new SimpleFile
        {
            Name = Path.GetFileName(filePath),
            Path = filePath,
            Content = File.ReadAllText(filePath)
        };
    }

    /// <summary>
    /// Returns lines startLine..endLine (1-based, inclusive; a null endLine means to the end of the
    /// file), plus the real bounds used and the file's total line count.
    /// </summary>
    public FileSlice ReadFileSlice(string filePath, int startLine, int? endLine)
    {
        var localizer = _localizerFactory.Create();

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(localizer.T(LocalStringKey.FileSystem_FilePathRequired), nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(string.Format(localizer.T(LocalStringKey.FileSystem_FileNotFound), filePath), filePath);
        }

        if (startLine < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(startLine), localizer.T(LocalStringKey.FileSystem_StartLineMustBeAtLeastOne));
        }

        if (endLine.HasValue && endLine.Value < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(endLine), localizer.T(LocalStringKey.FileSystem_EndLineMustBeAtLeastOne));
        }

        // A null endLine becomes int.MaxValue, so the range check and the loop treat it as "no
        // upper limit".
        var requestedEnd = endLine ?? int.MaxValue;
        if (requestedEnd < startLine)
        {
            throw new ArgumentException(localizer.T(LocalStringKey.FileSystem_EndLineMustBeGteStart));
        }

        var content = new System.Text.StringBuilder();
        var currentLine = 0;
        int? firstIncluded = null;
        int? lastIncluded = null;
        var includedCount = 0;

        foreach (var line in File.ReadLines(filePath))
        {
            currentLine++;

            if (currentLine < startLine)
            {
                continue;
            }

            if (currentLine > requestedEnd)
            {
                continue;
            }

            // A newline is added only between included lines, so the content has no trailing
            // newline. AppendLine writes Environment.NewLine rather than the file's own line
            // endings.
            if (includedCount > 0)
            {
                content.AppendLine();
            }

            content.Append(line);
            firstIncluded ??= currentLine;
            lastIncluded = currentLine;
            includedCount++;
        }

        // An empty file yields an empty slice with StartLine 1, EndLine 0 and TotalLines 0.
        // IsTruncated is false because 1 > 1 and 0 < 0 are both false.
        if (!firstIncluded.HasValue && currentLine == 0)
        {
            firstIncluded = 1;
            lastIncluded = 0;
        }

        // A start past the last line throws, for example startLine 10 on a 5-line file.
        if (!firstIncluded.HasValue)
        {
            throw new ArgumentOutOfRangeException(nameof(startLine), string.Format(localizer.T(LocalStringKey.FileSystem_StartLineBeyondEnd), startLine));
        }

        lastIncluded ??= Math.Min(requestedEnd, currentLine);
        // The slice counts as truncated when it skips any lines at the start or the end of the
        // file.
        var isTruncated = firstIncluded.Value > 1 || lastIncluded.Value < currentLine;

        return new FileSlice
        {
            Content = content.ToString(),
            StartLine = firstIncluded.Value,
            EndLine = lastIncluded.Value,
            TotalLines = currentLine,
            IsTruncated = isTruncated
        };
    }

    /// <summary>
    /// Writes text to the file, replacing any earlier content. An empty string is allowed, but null
    /// is rejected.
    /// </summary>
    public void WriteFile(string filePath, string content)
    {
        var localizer = _localizerFactory.Create();

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(localizer.T(LocalStringKey.FileSystem_FilePathRequired), nameof(filePath));
        }

        if (content == null)
        {
            throw new ArgumentNullException(nameof(content), localizer.T(LocalStringKey.FileSystem_ContentCannotBeNull));
        }

        var directoryPath = Path.GetDirectoryName(filePath);
        // GetDirectoryName returns an empty string for a bare file name, so the file is written
        // relative to the current directory and no directory is created.
        if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        File.WriteAllText(filePath, content);
    }

    /// <summary>
    /// Copies the files at this level first, then recurses into each subdirectory. When overwrite
    /// is false, CopyTo throws if a target file already exists.
    /// </summary>
    public void CopyDirectory(string sourceDir, string destDir, bool overwrite = false)
    {
        var localizer = _localizerFactory.Create();

        var dir = new DirectoryInfo(sourceDir);
        // Relative paths resolve against the working directory, which is why both the full path
        // and the working directory are logged.
        _logger.LogInformation("Directory being copied: " + sourceDir + ", full: " + Path.GetFullPath(sourceDir));
        _logger.LogInformation("Current working directory: " + Directory.GetCurrentDirectory());

        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException(string.Format(localizer.T(LocalStringKey.FileSystem_SourceDirectoryNotFound), sourceDir));
        }

        // CreateDirectory does nothing if destDir already exists, so copying into an existing tree
        // merges the two.
        Directory.CreateDirectory(destDir);

        foreach (var file in dir.GetFiles())
        {
            string targetFilePath = Path.Combine(destDir, file.Name);
            file.CopyTo(targetFilePath, overwrite);
        }

        foreach (var subDir in dir.GetDirectories())
        {
            string targetSubDirPath = Path.Combine(destDir, subDir.Name);

            CopyDirectory(subDir.FullName, targetSubDirPath, overwrite);
        }
    }
}
