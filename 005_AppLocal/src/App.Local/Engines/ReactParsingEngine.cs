using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;

namespace App.Local.Engines
{
    /// <summary>
    /// Parses React (TSX) files in the frontend folder. 
    /// The returned tuple is (Nombre, Description, CodeTsx).
    /// </summary>
    public class ReactParsingEngine
    {
        /// <summary>
        /// Reads a .tsx (or .ts) file, extracting file name for Description,
        /// and raw TSX code for CodeTsx. No “Call code” gathering is done.
        /// </summary>
        /// <param name="filePath">Path to the TSX/TS file.</param>
        /// <returns>A tuple with (FileName, Description=“”, CodeTsx).</returns>
        public async Task<List<(string Nombre, string Description, string CodeTsx)>> ParseReactFileAsync(string filePath)
        {
            // A missing file yields an empty list, and the collectors skip it.
            if (!File.Exists(filePath))
            {
                return new List<(string, string, string)>();
            }

            string[] lines = await File.ReadAllLinesAsync(filePath);
            // ReadAllLines splits on CRLF, LF and CR, and rejoining with "\n" normalizes endings
            // and drops the final newline. For example, "a\r\nb\r\n" becomes "a\nb".
            string codeTsx = string.Join("\n", lines);

            // Use the filename (without extension) as the Nombre, leaving Description empty
            string baseName = Path.GetFileNameWithoutExtension(filePath);
            string desc = ""; // no summary from code analysis

            // Always at most one entry, so callers only ever read the first.
            return new List<(string, string, string)>
            {
                (baseName, desc, codeTsx)
            };
        }

        /// <summary>
        /// Collects TSX files from “views”, “components”, and “stores” under frontEndRoot,
        /// adding them to the given model as View, Component, or Store objects.
        /// </summary>
        /// <param name="frontEndRoot">Root folder containing the frontend subfolders.</param>
        /// <param name="model">The architecture model to which parsed items are added.</param>
        public async Task CollectReactFilesAsync(string frontEndRoot, ArchitectureModel model)
        {
            // 1) Collect "views"
            var viewsFolder = Path.Combine(frontEndRoot, "views");
            if (Directory.Exists(viewsFolder))
            {
                // Recursive search, so views in nested folders are included. Each item's Name is
                // the bare file name, so files with the same name in different subfolders produce
                // items with equal names.
                var viewFiles = Directory.GetFiles(viewsFolder, "*.tsx", SearchOption.AllDirectories);
                foreach (var file in viewFiles)
                {
                    var parsed = await ParseReactFileAsync(file);
                    if (parsed.Any())
                    {
                        var (nombre, desc, code) = parsed.First();
                        model.Views.Add(new View
                        {
                            Name = nombre,
                            SourceText = code,
                            Summary = desc,
                            FilePath = file
                        });
                    }
                }
            }

            // 2) Collect "components"
            var componentsFolder = Path.Combine(frontEndRoot, "components");
            if (Directory.Exists(componentsFolder))
            {
                var compFiles = Directory.GetFiles(componentsFolder, "*.tsx", SearchOption.AllDirectories);
                foreach (var file in compFiles)
                {
                    var parsed = await ParseReactFileAsync(file);
                    if (parsed.Any())
                    {
                        var (nombre, desc, code) = parsed.First();
                        model.Components.Add(new Component
                        {
                            Name = nombre,
                            SourceText = code,
                            Summary = desc,
                            FilePath = file
                        });
                    }
                }
            }

            // 3) Collect "stores" (.ts files)
            var storesFolder = Path.Combine(frontEndRoot, "stores");
            if (Directory.Exists(storesFolder))
            {
                // Stores are matched by "*.ts", while views and components use "*.tsx".
                var storeFiles = Directory.GetFiles(storesFolder, "*.ts", SearchOption.AllDirectories);
                foreach (var file in storeFiles)
                {
                    var parsed = await ParseReactFileAsync(file);
                    if (parsed.Any())
                    {
                        var (nombre, desc, code) = parsed.First();
                        model.Stores.Add(new Store
                        {
                            Name = nombre,
                            SourceText = code,
                            Summary = desc,
                            FilePath = file
                        });
                    }
                }
            }
        }
    }
}
