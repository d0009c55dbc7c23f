using Contracts.Dto.TaskReview;
using System.Collections.Generic;

namespace Contracts.Dto.Tasks
{
    public class MergeConflictDto
    {
        /// <summary>
        /// Версия из main (их версия)
        /// </summary>
        public string? RemoteMainContent { get; set; }

        /// <summary>
        /// Версия из ветки с задачей (наша версия)
        /// </summary>
        public string? RemoteFeatureContent { get; set; }

        /// <summary>
        /// Общая база (если есть)
        /// </summary>
        public string? CommonAncestorContent { get; set; }

        /// <summary>
        /// Файл с маркерами конфликта
        /// </summary>
        public string? MergedWithConflictMarkers { get; set; }

        /// <summary>
        /// Путь к файлу
        /// </summary>
        public string FilePath { get; set; } = string.Empty;

        /// <summary>
        /// Точки конфликта в IDE/UI формате
        /// </summary>
        public List<MergeConflictHunkDto> ConflictHunks { get; set; } = new();

        /// <summary>
        /// Точный HEAD origin/main на момент диагностики
        /// </summary>
        public string RemoteMainCommitId { get; set; } = string.Empty;

        /// <summary>
        /// Точный HEAD origin/&lt;featureBranch&gt; на момент диагностики
        /// </summary>
        public string RemoteFeatureCommitId { get; set; } = string.Empty;
        public string? MergeBaseCommitId { get; set; }
        public ConflictingTaskDto? FeatureTask { get; set; } // наша задача с ее описанием
        public ConflictingTaskDto? ConflictingTask { get; set; } //  чужая задача с её описанием
    }


    public class MergeResolutionResultDto
    {
        public bool Success { get; set; }
        public string? CommitSha { get; set; }
        public string? Message { get; set; }
        public List<string> UnresolvedFiles { get; set; } = new();
    }
}
