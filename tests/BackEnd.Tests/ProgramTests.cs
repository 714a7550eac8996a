/*
 * Runs Program.Main end to end by feeding newline-separated JSON requests through console input
 * and parsing each captured output line as a JSON reply. A valid and an invalid convert request
 * are followed by a Quit message.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The basePath "/base" is prefixed to the relative file path, giving the
        /// "/base/data/a.csv" checked below.
        /// </summary>
        private static string Request(int id, string yaml)
        {
            return JsonConvert.SerializeObject(new { messageId = id, opCode = "ConvertRsDataflow", data = new { yaml, basePath = "/base" } });
        }

        [Fact]
        public void Main_RepliesToEachConvertRequestWithItsStepsOrTheConvertersError()
        {
            var input = string.Join("\n",
                Request(1, "paths:\n  - file: data/a.csv\ntransformations:\n  - take: 2\n"),
                Request(2, "paths:\n  - file: data/a.csv\ntransformations:\n  - skip: -1\n"),
                "{\"messageId\":3,\"opCode\":\"Quit\"}");
            var output = new StringWriter();
            // The real console streams are saved and restored in finally, so later tests don't
            // inherit the fake reader and writer even if Main throws.
            var (stdin, stdout) = (Console.In, Console.Out);
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                Program.Main();
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }

            var replies = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
            // Three messages go in but only two replies are expected, so Quit must produce no
            // output line.
            Assert.Equal(2, replies.Count);
            var steps = replies[0]["result"]["activity"]["blocks"];
            Assert.Equal(new[] { "GetFilesBlock", "TakeBlock" }, steps.Select(s => (string)s["type"]));
            Assert.Equal("/base/data/a.csv", (string)steps[0]["values"]["path"]["resourceDetails"][0]["path"]);
            // A skip of -1 fails conversion, so the reply carries the request's id 2 and an error
            // message instead of a result.
            Assert.Equal((2, "Skip row count should be a non-negative long."), ((int)replies[1]["id"], (string)replies[1]["error"]["message"]));
        }
    }
}
