/*
 * Runs a Node.js analysis script over a frontend source tree and deserializes the JSON text it
 * returns into a call graph: files, their functions, and each function's outgoing calls with
 * source positions.
 */
using System;
using System.Collections.Generic;
using Jering.Javascript.NodeJS;
using System.Threading.Tasks;

namespace App.Local.Engines
{
    public static class TypeScriptAnalysisInvoker
    {
        public static async Task<FrontendCallGraph> RunFrontendAnalysisAsync(
            string srcPath,
            string repoRoot
        )
        {
            // The script path is relative and is resolved through the Node service's
            // configuration; srcPath and repoRoot are passed as the script's two arguments.
            var json = await StaticNodeJSService.InvokeFromFileAsync<string>("../../Javascript/analyze.js", args: new object[]
            {
                srcPath,
                repoRoot
            });
            // Returns null if the script returns the JSON literal null.
            return System.Text.Json.JsonSerializer.Deserialize<FrontendCallGraph>(json);
        }
    }

    /// <summary>
    /// Property names are lower-case to match the script's JSON keys, because System.Text.Json
    /// matches names case-sensitively by default.
    /// </summary>
    public class FrontendCallGraph
    {
        public List<FrontendFile> files { get; set; }
    }

    public class FrontendFile
    {
        public string file { get; set; }
        public string description { get; set; }
        public List<FrontendFunction> functions { get; set; }
    }

    public class FrontendFunction
    {
        public string name { get; set; }
        public string description { get; set; }
        public List<FrontendCall> calls { get; set; }
    }

    public class FrontendCall
    {
        public string callee { get; set; }
        public string importSource { get; set; }
        public Location location { get; set; }
    }

    public class Location
    {
        public int line { get; set; }
        public int character { get; set; }
    }
}
