/*
 * Resolves one git-style merge conflict hunk in a text and re-scans the result for the hunks still
 * left. ExtractHunksWithMetadata walks the text line by line through a small marker state machine
 * and records 1-based line ranges, labels, contents and a SHA-256 id for each hunk. ApplyChoice
 * uses a hunk's StartLine and EndLine to find character offsets in a copy of the text with LF line
 * endings. It splices in the chosen content, restores CRLF if the input had carriage returns, and
 * then calls ExtractHunksWithMetadata again, so the remaining hunks carry line numbers for the new
 * text.
 */
using System.Security.Cryptography;
using System.Text;
using Contracts.Dto.TaskReview;

namespace App.Local.Utilities
{
    /// <summary>
    /// Utilities for manipulating merge-conflicted text content.
    /// </summary>
    public static class MergeConflictTextUtilities
    {
        /// <summary>
        /// Applies the user selected resolution for a merge conflict hunk to the provided file content.
        /// </summary>
        /// <param name="currentContent">the current merged text which must contain the conflict markers.</param>
        /// <param name="hunk">the conflict hunk being resolved.</param>
        /// <param name="choice">choice name: Main/Feature/Both/Custom.</param>
        /// <param name="customContent">optional custom replacement when <paramref name="choice"/> is Custom.</param>
        /// <param name="remainingHunks">outputs the remaining unresolved hunks after replacement.</param>
        /// <returns>the new file content containing the selected resolution.</returns>
        public static string ApplyChoice(
            string currentContent,
            MergeConflictHunkDto hunk,
            string choice,
            string customContent,
            out List<MergeConflictHunkDto> remainingHunks)
        {
            if (currentContent is null)
                throw new ArgumentNullException(nameof(currentContent));
            if (hunk is null)
                throw new ArgumentNullException(nameof(hunk));
            if (string.IsNullOrWhiteSpace(choice))
                throw new ArgumentException("Choice is required.", nameof(choice));

            // Line splitting and offsets work on LF-only text; hadCrLf is true if any '\r' was
            // present, including a lone one.
            var (normalized, hadCrLf) = NormalizeToUnixNewlines(currentContent);
            var lineOffsets = BuildLineOffsets(normalized);

            // StartLine points at the "<<<<<<<" line and EndLine at the ">>>>>>>" line, so
            // [hunkStart, hunkEnd) covers both markers and the line break after the closing one.
            // For "a\n<<<<<<< F\nx\n=======\ny\n>>>>>>> M\nb\n", StartLine 2 maps to offset 2 and
            // EndLine+1 = 7 maps to offset 34.
            var hunkStart = GetLineStart(lineOffsets, normalized.Length, hunk.StartLine);
            var hunkEnd = GetLineStart(lineOffsets, normalized.Length, hunk.EndLine + 1);

            var replacement = DetermineReplacement(choice, hunk, customContent);
            var (normalizedReplacement, _) = NormalizeToUnixNewlines(replacement);

            // An EndLine before StartLine shrinks the span to nothing, so the replacement is
            // inserted rather than overwriting text.
            if (hunkEnd < hunkStart)
                hunkEnd = hunkStart;

            // The removed span ended in a line break, so one is added back. Without it the
            // following line would join the last replacement line. In the example, "y" becomes
            // "y\n" and the result is "a\ny\nb\n".
            if (normalizedReplacement.Length > 0 && !normalizedReplacement.EndsWith('\n')
                && hunkEnd > hunkStart && hunkEnd <= normalized.Length && normalized[hunkEnd - 1] == '\n')
                normalizedReplacement += "\n";

            var builder = new StringBuilder(normalized.Length - (hunkEnd - hunkStart) + normalizedReplacement.Length);
            builder.Append(normalized, 0, hunkStart);
            builder.Append(normalizedReplacement);
            builder.Append(normalized, hunkEnd, normalized.Length - hunkEnd);

            var resolved = builder.ToString();
            // Every '\n' becomes "\r\n", so lone '\r' endings in the input also come back as CRLF.
            var updated = hadCrLf ? resolved.Replace("\n", "\r\n") : resolved;
            // Hunks are rediscovered from the updated text because line numbers below the splice
            // shift when the replacement has a different line count.
            remainingHunks = ExtractHunksWithMetadata(updated);
            return updated;
        }

        /// <summary>
        /// Extracts merge conflict hunks from the provided text.
        /// </summary>
        /// <param name="mergedText">the content containing conflict markers.</param>
        /// <returns>a list of merge conflict hunks including metadata.</returns>
        public static List<MergeConflictHunkDto> ExtractHunksWithMetadata(string mergedText)
        {
            if (mergedText is null)
                throw new ArgumentNullException(nameof(mergedText));

            var results = new List<MergeConflictHunkDto>();
            using var reader = new StringReader(mergedText);
            var featureLines = new List<string>();
            var mainLines = new List<string>();
            var inFeature = false;
            var inMain = false;
            string featureLabel = null;
            string mainLabel = null;
            var lineNumber = 0;
            var hunkStart = -1;
            var featureStart = -1;
            var featureEnd = -1;
            var mainStart = -1;
            var mainEnd = -1;

            string line;
            // StringReader.ReadLine splits on "\r\n", '\r' and '\n', so these line numbers line up
            // with the offsets that ApplyChoice builds from the normalized text.
            while ((line = reader.ReadLine()) is not null)
            {
                lineNumber++;
                // Markers are matched by ordinal prefix. Once inside a hunk, a further "<<<<<<<"
                // line is kept as ordinary feature content.
                if (!inFeature && !inMain && line.StartsWith("<<<<<<<", StringComparison.Ordinal))
                {
                    inFeature = true;
                    featureLines.Clear();
                    mainLines.Clear();
                    featureLabel = GetMarkerLabel(line, "<<<<<<<");
                    mainLabel = null;
                    hunkStart = lineNumber;
                    featureStart = lineNumber + 1;
                    featureEnd = -1;
                    mainStart = -1;
                    mainEnd = -1;
                }
                else if (inFeature && !inMain && line.StartsWith("=======", StringComparison.Ordinal))
                {
                    inFeature = false;
                    inMain = true;
                    featureEnd = lineNumber - 1;
                    mainStart = lineNumber + 1;
                }
                else if (!inFeature && inMain && line.StartsWith(">>>>>>>", StringComparison.Ordinal))
                {
                    mainLabel = GetMarkerLabel(line, ">>>>>>>");
                    mainEnd = lineNumber - 1;

                    // Contents are joined without a trailing newline, which is why ApplyChoice may
                    // append one when splicing.
                    var featureContent = string.Join("\n", featureLines);
                    var mainContent = string.Join("\n", mainLines);

                    // A hunk is recorded only when its closing marker is reached. A hunk that is
                    // still open at the end of the text produces no entry.
                    results.Add(new MergeConflictHunkDto
                    {
                        FeatureContent = featureContent,
                        MainContent = mainContent,
                        FeatureLabel = featureLabel,
                        MainLabel = mainLabel,
                        StartLine = hunkStart,
                        EndLine = lineNumber,
                        FeatureStartLine = featureStart,
                        FeatureEndLine = featureEnd < 0 ? featureStart - 1 : featureEnd,
                        MainStartLine = mainStart < 0 ? lineNumber + 1 : mainStart,
                        MainEndLine = mainEnd < 0 ? lineNumber - 1 : mainEnd,
                        FeatureLineCount = featureLines.Count,
                        MainLineCount = mainLines.Count,
                        StableId = ComputeStableId(hunkStart, featureLabel, mainLabel, featureContent, mainContent)
                    });

                    inMain = false;
                    featureLines.Clear();
                    mainLines.Clear();
                }
                else if (inFeature)
                {
                    featureLines.Add(line);
                }
                else if (inMain)
                {
                    mainLines.Add(line);
                }
            }

            return results;
        }

        private static (string Text, bool HadCrLf) NormalizeToUnixNewlines(string input)
        {
            // Text without any '\r' is returned as-is, with no replacement pass.
            if (input.IndexOf('\r') < 0)
                return (input, false);

            // "\r\n" is replaced first so that each CRLF pair yields a single '\n' rather than
            // two.
            return (input.Replace("\r\n", "\n").Replace("\r", "\n"), true);
        }

        private static string DetermineReplacement(string choice, MergeConflictHunkDto hunk, string custom)
        {
            // Surrounding whitespace is ignored, but the match is case-sensitive: "main" falls
            // through to the exception.
            var normalized = choice.Trim();
            switch (normalized)
            {
                case "Main":
                    return hunk.MainContent ?? string.Empty;
                case "Feature":
                    return hunk.FeatureContent ?? string.Empty;
                case "Both":
                    var main = hunk.MainContent ?? string.Empty;
                    var feature = hunk.FeatureContent ?? string.Empty;
                    // Main comes before feature with one '\n' between them. If either side is
                    // empty, only the other is returned, so no blank line is introduced.
                    if (string.IsNullOrEmpty(main)) return feature;
                    if (string.IsNullOrEmpty(feature)) return main;
                    return main + "\n" + feature;
                case "Custom":
                    return custom ?? string.Empty;
                default:
                    throw new InvalidOperationException($"Unsupported choice '{choice}'.");
            }
        }

        /// <summary>
        /// Entry k is the character offset where line k+1 starts. Text.Length is appended when the
        /// text lacks a final newline, so "a\nb" gives [0, 2, 3].
        /// </summary>
        private static List<int> BuildLineOffsets(string text)
        {
            var offsets = new List<int> { 0 };
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n')
                {
                    offsets.Add(i + 1);
                }
            }
            if (offsets.Count == 0 || offsets[^1] != text.Length)
            {
                offsets.Add(text.Length);
            }
            return offsets;
        }

        /// <summary>
        /// Lines at or before 0 map to offset 0. Lines beyond the table map to the fallback, which
        /// ApplyChoice sets to the text length.
        /// </summary>
        private static int GetLineStart(IReadOnlyList<int> offsets, int fallback, int lineNumber)
        {
            if (lineNumber <= 0) return 0;
            var index = lineNumber - 1;
            if (index < offsets.Count)
            {
                return offsets[index];
            }
            return fallback;
        }

        private static string GetMarkerLabel(string markerLine, string marker)
        {
            // Returns the text after the marker, trimmed, or null when nothing follows it. For
            // example, ">>>>>>> main" gives "main".
            var remainder = markerLine.Length >= marker.Length
                ? markerLine[marker.Length..]
                : string.Empty;

            var trimmed = remainder.Trim();
            return string.IsNullOrEmpty(trimmed) ? null : trimmed;
        }

        private static string ComputeStableId(
            int start,
            string featLabel,
            string mainLbl,
            string feat,
            string main)
        {
            using var sha = SHA256.Create();
            // The hunk's start line is part of the hash, so the id changes when lines above the
            // hunk are added or removed. Null labels are formatted as empty text.
            var baseString = $"{start}|{featLabel}|{mainLbl}|{feat}\nÂ§\n{main}";
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(baseString));
            // The 32-byte digest is returned as 64 uppercase hex characters.
            return Convert.ToHexString(bytes);
        }
    }
}
