using System;
using System.IO;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;

namespace App.Local.Engines
{
  public static class RepositoryCleanupEngine
  {
    private static string T(LocalStringKey key)
    {
      return LocalStrings.Get(key, LanguagePreference.English);
    }

    public static void DeleteRepository(string repoPath, int maxRetries = 10)
    {
      if (string.IsNullOrWhiteSpace(repoPath) || !Directory.Exists(repoPath))
        return;

      string path = NormalizeForWindowsLongPath(repoPath);

      // Clear attributes early to avoid Access Denied on delete
      NormalizeAttributes(path);

      for (int attempt = 1; attempt <= maxRetries; attempt++)
      {
        try
        {
          // Releases common locks (LibGit2Sharp leaves .git/index.lock sometimes)
          TryDeleteFile(Path.Combine(path, ".git", "index.lock"));

          Directory.Delete(path, true);

          if (!Directory.Exists(path))
            return;
        }
        catch (IOException)
        {
          // Common in mapped drive scenarios (file still open)
        }
        catch (UnauthorizedAccessException)
        {
          // Often caused by read-only attributes
        }

        // Re-try after normalizing attributes again (locks can appear/disappear)
        NormalizeAttributes(path);

        System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(100 * attempt));
      }

      // Final attempt failed - throw so caller can decide to skip/cleanup later
      if (Directory.Exists(path))
      {
        throw new IOException(string.Format(T(LocalStringKey.RepositoryCleanup_FailedToDeleteDirectory), path));
      }
    }

    private static void NormalizeAttributes(string path)
    {
      if (!Directory.Exists(path))
        return;

      var opts = new EnumerationOptions
      {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false
      };

      // Files: remove ReadOnly/Hidden/System (common on mapped drives after git ops)
      foreach (var file in Directory.EnumerateFiles(path, "*", opts))
      {
        try
        {
          FileAttributes attr = File.GetAttributes(file);
          if ((attr & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
            File.SetAttributes(file, FileAttributes.Normal);
        }
        catch
        {
          // skip
        }
      }

      // Directories: remove weird attributes that can block deletion
      foreach (var dir in Directory.EnumerateDirectories(path, "*", opts))
      {
        try
        {
          FileAttributes attr = File.GetAttributes(dir);
          if ((attr & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
            File.SetAttributes(dir, FileAttributes.Directory);
        }
        catch
        {
          // skip
        }
      }
    }

    private static void TryDeleteFile(string filePath)
    {
      try
      {
        if (File.Exists(filePath))
        {
          // Ensure not read-only
          FileAttributes attr = File.GetAttributes(filePath);
          if ((attr & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(filePath, FileAttributes.Normal);

          File.Delete(filePath);
        }
      }
      catch
      {
        // ignore
      }
    }

    private static string NormalizeForWindowsLongPath(string p)
    {
      if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        return p;

      if (p.StartsWith(@"\\?\") || p.StartsWith(@"\\"))
        return p;

      try
      {
        var full = System.IO.Path.GetFullPath(p);
        return @"\\?\" + full;
      }
      catch
      {
        return p;
      }
    }
  }
}
