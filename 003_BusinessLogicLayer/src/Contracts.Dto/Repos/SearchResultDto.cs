namespace Contracts.Dto
{
    /// <summary>
    /// A single search hit from the repository search.
    /// </summary>
    public class SearchResultDto
    {
        /// <summary>Relative file path inside the repository.</summary>
        public string FilePath { get; set; }

        /// <summary>1-based line number where the match was found (0 for filename matches).</summary>
        public int LineNumber { get; set; }

        /// <summary>
        /// The relevant line of text. For SearchAll results this is prefixed with the
        /// matched project name, e.g. "[MyProject] some code here".
        /// </summary>
        public string LineText { get; set; }
    }
}
