/*
 * Applies a unified diff to a file's text and returns the patched text. ApplyUnifiedDiff
 * normalizes the original's line endings and splits it into lines, PrepareDiffLines strips
 * patch-envelope lines from the diff, and ParseHunks turns the rest into hunks. ApplyHunks then
 * walks the original once from top to bottom, copying untouched lines and replaying each hunk's
 * context, delete and add lines in order. LocateHunkStart lets a hunk drift from its header
 * position by matching its old-side lines nearby, and any mismatch, overlap or malformed header
 * throws InvalidOperationException with nearby lines for diagnosis. The result is rejoined with
 * the original's newline style, and its trailing newline follows the diff's marker or else the
 * original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using App.Local.Utilities.I18n;

namespace App.Local.Engines
{
     /// <summary>Engine that applies unified diffs to existing source files.</summary>
     public class UnifiedDiffEngine
     {
          /// <summary>
          /// Captures old start, optional old length, new start and optional new length; "@@ -12,3
          /// +12,4 @@" gives 12, 3, 12, 4, while "@@ -5 +5 @@" leaves both lengths empty, which
          /// ParseLength turns into 1. The pattern is not anchored, so text after the closing "@@"
          /// is allowed.
          /// </summary>
          private static readonly Regex HunkHeaderRegex = new Regex(@"@@ -(\d+)(?:,(\d+))? \+(\d+)(?:,(\d+))? @@", RegexOptions.Compiled);
          /// <summary>
          /// How many lines before and after a hunk's header position LocateHunkStart may try when
          /// matching its old-side lines.
          /// </summary>
          private const int ContextSearchRadius = 40;
          /// <summary>
          /// Being a constant true, every comparison in LinesEqual trims trailing whitespace from
          /// both sides.
          /// </summary>
          private const bool IgnoreTrailingWhitespace = true;

          private readonly LocalizerFactory _localizerFactory;

          public UnifiedDiffEngine(LocalizerFactory localizerFactory)
          {
               _localizerFactory = localizerFactory;
          }

          /// <summary>
          /// Returns originalContent unchanged when the diff is null, empty or whitespace; filePath
          /// only feeds error messages. Throws InvalidOperationException when no hunk parses or any
          /// hunk fails to apply, so the caller either gets the full patched text or nothing.
          /// </summary>
          public string ApplyUnifiedDiff(string originalContent, string diff, string filePath)
          {
               var t = _localizerFactory.Create();
               if (string.IsNullOrWhiteSpace(diff))
               {
                    return originalContent;
               }

               // A single CRLF anywhere makes CRLF the newline for the whole output; otherwise LF
               // is used.
               var normalizedOriginal = NormalizeNewLines(originalContent, out var hadTrailingNewLine, out var newline);
               var originalLines = SplitIntoLines(normalizedOriginal, hadTrailingNewLine);
               var preparation = PrepareDiffLines(diff);
               var diffHunks = ParseHunks(preparation.Lines, filePath, t);
               // A diff holding only file headers or envelope lines reaches this point with zero
               // hunks.
               if (diffHunks.Count == 0)
               {
                    throw new InvalidOperationException(
                         $"{string.Format(t.T(LocalStringKey.UnifiedDiff_NoHunks), filePath)}\n" +
                         $"Details: No '@@ ... @@' hunks were parsed from the diff input.\n" +
                         $"Tip: Ensure the diff has '---'/'+++' headers and '@@ -a,b +c,d @@' hunk headers, and that it targets the current version of the file."
                    );
               }

               var updatedLines = ApplyHunks(originalLines, diffHunks, filePath, t);
               // Because the split keeps a final empty element for a trailing newline, "a\nb\n"
               // becomes ["a","b",""] and joins back to "a\nb\n".
               var updated = string.Join(newline, updatedLines);

               // NewFileEndsWithNewline is null when the diff adds no lines, so the original's
               // trailing newline is kept; it is false only when a "\ No newline at end of file"
               // marker followed an added line.
               var desiredTrailingNewLine = preparation.NewFileEndsWithNewline ?? hadTrailingNewLine;
               if (desiredTrailingNewLine && !updated.EndsWith(newline, StringComparison.Ordinal))
               {
                    updated += newline;
               }
               else if (!desiredTrailingNewLine && updated.EndsWith(newline, StringComparison.Ordinal))
               {
                    // Removes exactly one trailing newline; "x\n\n" would become "x\n".
                    updated = updated[..^newline.Length];
               }

               return updated;
          }

          /// <summary>
          /// Makes one forward pass: searchIndex is the first original line not yet copied or
          /// consumed, so hunks must come in ascending file order. Lines between hunks and after
          /// the last are copied unchanged.
          /// </summary>
          private static List<string> ApplyHunks(List<string> originalLines, List<DiffHunk> hunks, string filePath, ILocalizer t)
          {
               var resultLines = new List<string>();
               var searchIndex = 0;

               foreach (var hunk in hunks)
               {
                    // Header starts are 1-based, but a zero-length old range names the line after
                    // which text is inserted. So "-5,3" expects index 4, "-5,0" expects index 5,
                    // and "-0,0" expects index 0.
                    var expectedIndex = Math.Max(hunk.OriginalLength == 0 ? hunk.OriginalStart : hunk.OriginalStart - 1, 0);
                    var hunkStart = LocateHunkStart(originalLines, hunk, expectedIndex, searchIndex);

                    if (hunkStart < searchIndex)
                    {
                         throw new InvalidOperationException(string.Format(
                              t.T(LocalStringKey.UnifiedDiff_OverlapsPreviouslyAppliedHunks), filePath));
                    }

                    // Copies the untouched original lines that sit before this hunk's located
                    // start.
                    while (searchIndex < hunkStart && searchIndex < originalLines.Count)
                    {
                         resultLines.Add(originalLines[searchIndex]);
                         searchIndex++;
                    }

                    // A start equal to the line count is allowed so a hunk can append at the end;
                    // only a start past it, reachable through LocateHunkStart's fallback, is
                    // rejected.
                    if (hunkStart > originalLines.Count)
                    {
                         throw new InvalidOperationException(string.Format(
                              t.T(LocalStringKey.UnifiedDiff_TargetsLineBeyondFile),
                              filePath,
                              hunk.OriginalStart,
                              originalLines.Count));
                    }

                    var cursor = hunkStart;
                    var linesConsumed = 0;
                    var linesGenerated = 0;

                    foreach (var diffLine in hunk.Lines)
                    {
                         switch (diffLine.Operation)
                         {
                              // A context line must equal the original line at the cursor,
                              // ignoring trailing whitespace, or the patch stops with an excerpt
                              // around that line.
                              case DiffOperation.Context:
                                   if (cursor >= originalLines.Count)
                                   {
                                        throw new InvalidOperationException(string.Format(
                                             t.T(LocalStringKey.UnifiedDiff_ReferencesLineBeyondEnd), filePath, cursor + 1));
                                   }

                                   if (!LinesEqual(originalLines[cursor], diffLine.Content))
                                   {
                                        var actual = originalLines[cursor];
                                        var around = FormatNearbyLines(originalLines, cursor);
                                        var msg =
                                             $"{string.Format(t.T(LocalStringKey.UnifiedDiff_ContextLineMismatch), filePath, diffLine.Content, cursor + 1)}\n" +
                                             $"Details: Hunk @@ -{hunk.OriginalStart},{hunk.OriginalLength} +{hunk.NewStart},{hunk.NewLength} @@\n" +
                                             $"Expected: {diffLine.Content}\n" +
                                             $"Actual:   {actual}\n" +
                                             $"Nearby (file):\n{around}\n" +
                                             $"Tip: Regenerate the diff against the latest file contents and include a few unchanged context lines around the edit so the patch can be located reliably.";
                                        throw new InvalidOperationException(msg);
                                   }

                                   // The original line is copied rather than the diff's text, so
                                   // its own trailing whitespace survives.
                                   resultLines.Add(originalLines[cursor]);
                                   cursor++;
                                   linesConsumed++;
                                   linesGenerated++;
                                   break;

                              // A delete line is checked the same way as context but is not
                              // copied, so it drops out of the result.
                              case DiffOperation.Delete:
                                   if (cursor >= originalLines.Count)
                                   {
                                        throw new InvalidOperationException(string.Format(
                                             t.T(LocalStringKey.UnifiedDiff_DeleteLineBeyondFile), filePath, cursor + 1));
                                   }

                                   if (!LinesEqual(originalLines[cursor], diffLine.Content))
                                   {
                                        var actual = originalLines[cursor];
                                        var around = FormatNearbyLines(originalLines, cursor);
                                        var msg =
                                             $"{string.Format(t.T(LocalStringKey.UnifiedDiff_DeletionLineMismatch), filePath, diffLine.Content, cursor + 1)}\n" +
                                             $"Details: Hunk @@ -{hunk.OriginalStart},{hunk.OriginalLength} +{hunk.NewStart},{hunk.NewLength} @@\n" +
                                             $"Expected deletion line: {diffLine.Content}\n" +
                                             $"Actual file line:       {actual}\n" +
                                             $"Nearby (file):\n{around}\n" +
                                             $"Tip: The file likely changed since the diff was generated. Regenerate the diff against the current file, and include more context around the deleted lines.";
                                        throw new InvalidOperationException(msg);
                                   }

                                   cursor++;
                                   linesConsumed++;
                                   break;

                              // Added lines are taken from the diff as-is and never compared with
                              // the original.
                              case DiffOperation.Add:
                                   resultLines.Add(diffLine.Content);
                                   linesGenerated++;
                                   break;

                              default:
                                   throw new InvalidOperationException(t.T(LocalStringKey.UnifiedDiff_UnknownOperation));
                         }
                    }

                    // Count mismatches with the header are tolerated unless the header claims old
                    // lines and none were consumed; for example "-10,4" backed by only three
                    // context or delete lines still applies.
                    if (hunk.OriginalLength != linesConsumed)
                    {
                         if (!(hunk.OriginalLength == 0 && linesConsumed == 0))
                         {
                              if (linesConsumed == 0 && hunk.OriginalLength > 0)
                              {
                                   throw new InvalidOperationException(string.Format(
                                        t.T(LocalStringKey.UnifiedDiff_ExpectedToTouchOriginalLinesNoneMatched), filePath, hunk.OriginalLength));
                              }
                         }
                    }

                    // Likewise the new-side count only fails when the header promises new lines
                    // and the hunk produced none at all.
                    if (hunk.NewLength != linesGenerated)
                    {
                         if (!(hunk.NewLength == 0 && linesGenerated == 0))
                         {
                              if (linesGenerated == 0 && hunk.NewLength > 0)
                              {
                                   throw new InvalidOperationException(string.Format(
                                        t.T(LocalStringKey.UnifiedDiff_ExpectedToAddNewLinesNoneProvided), filePath, hunk.NewLength));
                              }
                         }
                    }

                    // The next hunk may only start at or after the last original line this hunk
                    // touched.
                    searchIndex = cursor;
               }

               // Copies every original line after the last hunk.
               while (searchIndex < originalLines.Count)
               {
                    resultLines.Add(originalLines[searchIndex]);
                    searchIndex++;
               }

               return resultLines;
          }

          /// <summary>
          /// Finds where a hunk's old-side lines, meaning its context and delete lines in order,
          /// occur in the original. A hunk with no old side, or an empty original, goes straight to
          /// the expected index, never below currentIndex.
          /// </summary>
          private static int LocateHunkStart(List<string> originalLines, DiffHunk hunk, int expectedIndex, int currentIndex)
          {
               var context = hunk.Lines.Where(l => l.Operation != DiffOperation.Add).Select(l => l.Content).ToList();
               if (context.Count == 0 || originalLines.Count == 0)
               {
                    return Math.Max(expectedIndex, currentIndex);
               }

               // The window is the expected index plus or minus 40, clipped so it never starts
               // before currentIndex and never ends where the old side would overrun the file. For
               // 500 lines, expected 100, current 0 and 5 old-side lines it spans 60 to 140; when
               // the old side is longer than the file the window shrinks to one start that
               // SequenceMatches rejects.
               var searchStart = Math.Max(currentIndex, Math.Max(0, expectedIndex - ContextSearchRadius));
               var searchEnd = Math.Max(searchStart, Math.Min(originalLines.Count - context.Count, expectedIndex + ContextSearchRadius));
               if (searchEnd < searchStart)
               {
                    return Math.Max(expectedIndex, currentIndex);
               }

               // Tries positions nearest the expected index first, breaking ties toward the lower
               // index; for expected 10 the order is 10, 9, 11, 8, 12 and so on.
               var orderedCandidates = Enumerable.Range(searchStart, searchEnd - searchStart + 1)
                                                 .OrderBy(i => Math.Abs(i - expectedIndex))
                                                 .ThenBy(i => i);

               foreach (var candidate in orderedCandidates)
               {
                    if (SequenceMatches(originalLines, candidate, context))
                    {
                         return candidate;
                    }
               }

               // With no match the header position is used, so ApplyHunks reports the exact
               // mismatching line there.
               return Math.Max(expectedIndex, currentIndex);
          }

          /// <summary>
          /// Returns false when the sequence would start before the file or run past its end, so
          /// callers need no bounds checks.
          /// </summary>
          private static bool SequenceMatches(List<string> originalLines, int startIndex, List<string> expected)
          {
               if (startIndex < 0 || startIndex + expected.Count > originalLines.Count)
               {
                    return false;
               }

               for (int i = 0; i < expected.Count; i++)
               {
                    if (!LinesEqual(originalLines[startIndex + i], expected[i]))
                    {
                         return false;
                    }
               }

               return true;
          }

          /// <summary>
          /// Ordinal comparison; two nulls count as equal, one null does not.
          /// </summary>
          private static bool LinesEqual(string? left, string? right)
          {
               if (IgnoreTrailingWhitespace)
               {
                    left = left?.TrimEnd();
                    right = right?.TrimEnd();
               }

               return string.Equals(left, right, StringComparison.Ordinal);
          }

          /// <summary>
          /// Scans the prepared diff lines for "@@" headers; anything outside a hunk, such as "---"
          /// and "+++" file headers, is skipped. Each hunk collects lines until the next "@@" or a
          /// line that looks like the start of another file.
          /// </summary>
          private static List<DiffHunk> ParseHunks(List<string> diffLines, string filePath, ILocalizer t)
          {
               var hunks = new List<DiffHunk>();
               int index = 0;

               while (index < diffLines.Count)
               {
                    var currentLine = diffLines[index];
                    if (!currentLine.StartsWith("@@", StringComparison.Ordinal))
                    {
                         index++;
                         continue;
                    }

                    // A line starting with "@@" that does not fit the header pattern throws with a
                    // marked excerpt of the diff.
                    var match = HunkHeaderRegex.Match(currentLine);
                    if (!match.Success)
                    {
                         throw new InvalidOperationException(
                              $"{string.Format(t.T(LocalStringKey.UnifiedDiff_MalformedHunkHeader), currentLine, filePath)}\n" +
                              $"Details: Invalid hunk header at diff line {index + 1}.\n" +
                              $"Expected: @@ -<start>[,<len>] +<start>[,<len>] @@\n" +
                              $"Nearby (diff):\n{FormatNearbyDiffLines(diffLines, index)}\n" +
                              $"Tip: Ensure the diff uses standard unified diff headers and includes numeric hunk ranges (no placeholders)."
                         );
                    }

                    var hunk = new DiffHunk(
                         ParseNumber(match.Groups[1].Value),
                         ParseLength(match.Groups[2].Value),
                         ParseNumber(match.Groups[3].Value),
                         ParseLength(match.Groups[4].Value));

                    // Stepping back one line before each break lets the outer index++ land on that
                    // same line, so the next header or stop line is looked at again by the outer
                    // loop.
                    index++;
                    while (index < diffLines.Count)
                    {
                         var line = diffLines[index];
                         if (line.StartsWith("@@", StringComparison.Ordinal))
                         {
                              index--;
                              break;
                         }

                         // Lines starting with "***" or "diff --git" always end the hunk. A "--- "
                         // or "+++ " line ends it only once the hunk already holds as many
                         // old-side and new-side lines as its header claims. Before that, in a
                         // hunk headed "-1,2" with one line collected, "--- x" is still read as
                         // deleting "-- x".
                         if (line.StartsWith("***", StringComparison.Ordinal) || line.StartsWith("diff --git", StringComparison.Ordinal) ||
                             ((line.StartsWith("--- ", StringComparison.Ordinal) || line.StartsWith("+++ ", StringComparison.Ordinal)) &&
                              hunk.Lines.Count(l => l.Operation != DiffOperation.Add) >= hunk.OriginalLength &&
                              hunk.Lines.Count(l => l.Operation != DiffOperation.Delete) >= hunk.NewLength))
                         {
                              index--;
                              break;
                         }

                         if (line == "\\ No newline at end of file")
                         {
                              index++;
                              continue;
                         }

                         // An empty line is taken as an empty context line, covering diffs whose
                         // blank context lines lost their leading space.
                         if (line.Length == 0)
                         {
                              hunk.Lines.Add(new DiffLine(DiffOperation.Context, string.Empty));
                              index++;
                              continue;
                         }

                         // The first character is the operation and the rest is the content; a
                         // lone "+" adds an empty line.
                         var prefix = line[0];
                         var content = line.Length > 1 ? line[1..] : string.Empty;

                         switch (prefix)
                         {
                              case ' ':
                                   hunk.Lines.Add(new DiffLine(DiffOperation.Context, content));
                                   break;
                              case '-':
                                   hunk.Lines.Add(new DiffLine(DiffOperation.Delete, content));
                                   break;
                              case '+':
                                   hunk.Lines.Add(new DiffLine(DiffOperation.Add, content));
                                   break;
                              // Any other first character, such as a tab or a letter, aborts the
                              // whole patch.
                              default:
                                   throw new InvalidOperationException(string.Format(
                                        t.T(LocalStringKey.UnifiedDiff_UnexpectedLinePrefix), prefix, filePath));
                         }

                         index++;
                    }

                    // A header followed directly by another header still yields a hunk, with no
                    // lines.
                    hunks.Add(hunk);
                    index++;
               }

               return hunks;
          }

          /// <summary>
          /// Splits the diff into lines, drops envelope and metadata lines, and works out whether
          /// the new file should end with a newline. Returns the kept lines together with that
          /// setting, which is null when the diff adds nothing.
          /// </summary>
          private static DiffParseResult PrepareDiffLines(string diff)
          {
               var normalizedDiff = diff.Replace("\r\n", "\n");
               var rawLines = normalizedDiff.Split('\n');

               var filtered = new List<string>();
               var seenAddition = false;
               // Stays true unless a no-newline marker follows an added line.
               var newFileHasTrailingNewLineOverride = true;
               var currentSection = DiffOperation.Context;

               foreach (var line in rawLines)
               {
                    // These lines carry no hunk content and are dropped before ParseHunks sees
                    // them; other lines starting with "***" are kept and end a hunk there.
                    if (line.StartsWith("*** Begin Patch", StringComparison.Ordinal) ||
                        line.StartsWith("*** End Patch", StringComparison.Ordinal) ||
                        line.StartsWith("*** Update File:", StringComparison.Ordinal) ||
                        line.StartsWith("index ", StringComparison.Ordinal) ||
                        line.StartsWith("diff --git", StringComparison.Ordinal))
                    {
                         continue;
                    }

                    // The marker describes the line before it; only after an added line does it
                    // concern the new file, while after a deleted line it describes the old file
                    // and is ignored.
                    if (line == "\\ No newline at end of file")
                    {
                         if (currentSection == DiffOperation.Add)
                         {
                              newFileHasTrailingNewLineOverride = false;
                         }
                         continue;
                    }

                    filtered.Add(line);

                    // An empty line counts as context for tracking which side a later marker
                    // refers to.
                    if (line.Length == 0)
                    {
                         currentSection = DiffOperation.Context;
                         continue;
                    }

                    // Anything other than "+", "-" or " ", headers included, resets the tracked
                    // side to context.
                    switch (line[0])
                    {
                         case '+':
                              currentSection = DiffOperation.Add;
                              seenAddition = true;
                              break;
                         case '-':
                              currentSection = DiffOperation.Delete;
                              break;
                         case ' ':
                              currentSection = DiffOperation.Context;
                              break;
                         default:
                              currentSection = DiffOperation.Context;
                              break;
                    }
               }

               // Drops trailing empty lines, including the one Split leaves after a final "\n", so
               // they do not become empty context lines that must match the file's end.
               while (filtered.Count > 0 && filtered[^1].Length == 0)
               {
                    filtered.RemoveAt(filtered.Count - 1);
               }

               bool? newFileEndsWithNewline = seenAddition ? newFileHasTrailingNewLineOverride : null;

               return new DiffParseResult(filtered, newFileEndsWithNewline);
          }

          /// <summary>
          /// Splits normalized text on "\n", keeping a final empty element when the text ends with
          /// a newline; null or empty text yields no lines.
          /// </summary>
          private static List<string> SplitIntoLines(string content, bool hadTrailingNewLine)
          {
               if (string.IsNullOrEmpty(content))
               {
                    return new List<string>();
               }

               var parts = content.Split('\n').ToList();
               if (parts.Count == 1 && parts[0].Length == 0 && !hadTrailingNewLine)
               {
                    return new List<string>();
               }

               return parts;
          }

          private static string FormatNearbyLines(List<string> lines, int index, int radius = 2)
          {
               if (lines.Count == 0) return string.Empty;
               var start = Math.Max(0, index - radius);
               var end = Math.Min(lines.Count - 1, index + radius);
               var numberedLines = new List<string>();
               for (int i = start; i <= end; i++)
               {
                    numberedLines.Add($"{i + 1,5}: {lines[i]}");
               }
               return string.Join("\n", numberedLines);
          }

          /// <summary>
          /// Same as FormatNearbyLines with a wider default radius, marking the offending diff line
          /// with "&gt;".
          /// </summary>
          private static string FormatNearbyDiffLines(List<string> lines, int index, int radius = 3)
          {
               if (lines.Count == 0) return string.Empty;
               var start = Math.Max(0, index - radius);
               var end = Math.Min(lines.Count - 1, index + radius);
               var numberedLines = new List<string>();
               for (int i = start; i <= end; i++)
               {
                    var prefix = i == index ? ">" : " ";
                    numberedLines.Add($"{prefix}{i + 1,5}: {lines[i]}");
               }
               return string.Join("\n", numberedLines);
          }

          /// <summary>
          /// Only CRLF pairs are rewritten; a lone "\r" stays inside the line text.
          /// </summary>
          private static string NormalizeNewLines(string content, out bool hadTrailingNewLine, out string newline)
          {
               newline = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
               var normalized = content.Replace("\r\n", "\n");
               hadTrailingNewLine = normalized.EndsWith('\n');
               return normalized;
          }

          /// <summary>
          /// An empty group gives 0. The regex allows only digits, so int parsing fails only on
          /// overflow; a value that fits in long is clamped to int.MaxValue, and one longer still
          /// gives 0.
          /// </summary>
          private static int ParseNumber(string? value)
          {
               if (string.IsNullOrEmpty(value))
               {
                    return 0;
               }

               if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
               {
                    return number;
               }

               if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longNumber))
               {
                    if (longNumber > int.MaxValue) return int.MaxValue;
                    if (longNumber < int.MinValue) return int.MinValue;
                    return (int)longNumber;
               }

               return 0;
          }

          /// <summary>
          /// An omitted length means one line, so "-7" reads as "-7,1". Values too large for int
          /// are clamped to int.MaxValue, and digits too long even for long also fall back to 1.
          /// </summary>
          private static int ParseLength(string? value)
          {
               if (string.IsNullOrEmpty(value))
               {
                    return 1;
               }

               if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
               {
                    return Math.Max(0, number);
               }

               if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longNumber))
               {
                    if (longNumber <= 0) return 1;
                    if (longNumber > int.MaxValue) return int.MaxValue;
                    return (int)longNumber;
               }

               return 1;
          }
     }
}
