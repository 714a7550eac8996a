/*
 * Checks the converter reached through the V2 extern alias end to end: each case converts a YAML
 * text under fixed subscription, workspace and resource group values and asserts on the steps,
 * values and metadata of the returned DataFlow, or on the type and message of the exception.
 */
extern alias V2;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.DPrep.Engine;
using Microsoft.DPrep.SharedLibrary;
using Xunit;
using Converter2 = V2::DPrep.Engine.BackCompat.RsDataflowToDataflowConverter;

namespace BackEnd.Tests
{
    public class Converter2Tests
    {
        private static DataFlow Convert(string yaml, string basePath = null)
        {
            return new Converter2("sub", "ws", "rg", basePath).Convert(yaml);
        }

        [Fact]
        public void WholeDocument_ConvertsItsSourceAndEveryTransformation()
        {
            var flow = Convert("""
                paths:
                  - file: abfss://c@account.dfs.core.windows.net/a.csv
                transformations:
                  - read_delimited:
                      header: all_files_same_headers
                      infer_column_types: false
                  - skip: 1
                  - take: 10
                  - keep_columns: [a, b, t]
                  - drop_columns: b
                  - convert_column_types:
                      - columns: t
                        column_type:
                          datetime:
                            formats: ['%Y']
                      - columns: a
                        column_type: stream_info
                  - sample:
                      sampler: random_percent
                      sampler_arguments: {seed: 1, probability: 0.5}
                """);

            var steps = flow.Activity.Blocks;
            // Nine steps from one path and seven transformations: read_delimited adds a
            // DropColumnsBlock right after ParseDelimitedBlock, and convert_column_types gives one
            // SetColumnTypesBlock for both columns.
            Assert.Equal(new[] { "GetFilesBlock", "ParseDelimitedBlock", "DropColumnsBlock", "SkipBlock", "TakeBlock", "KeepColumnsBlock", "DropColumnsBlock", "SetColumnTypesBlock", "TakeSampleBlock" }, steps.Select(s => s.Type));
            // The abfss scheme maps to the ADLSGen2 target, which AzureDataLakeGen2 aliases.
            Assert.Equal(DataSourceTarget.AzureDataLakeGen2, ((DataSourcePropertyValue)steps[0].Values["path"]).Target);
            Assert.Equal(PromoteHeadersMode.All, steps[1].Values["columnHeadersMode"]);
            var conversions = ((IEnumerable<Dictionary<string, object>>)steps[7].Values["columnConversion"]).ToList();
            // FieldType here is the SharedLibrary enum, so datetime and stream_info map to
            // DateTime and StreamInfo.
            Assert.Equal(new object[] { FieldType.DateTime, FieldType.StreamInfo }, conversions.Select(c => c["typeProperty"]));
            Assert.Equal(new Dictionary<string, object> { { "dateTimeFormats", new List<string> { "%Y" } } }, conversions[0]["typeArguments"]);
            // The tuple compares boxed values, so the seed must be the long 1L and the probability
            // the double 0.5.
            Assert.Equal((0.5, 1L), (steps[8].Values["probability"], steps[8].Values["seed"]));
            // infer_column_types goes to the metadata as text, so the boolean false arrives as
            // "False".
            Assert.Equal("False", flow.Activity.Meta["infer_column_types"]);
        }

        [Fact]
        public void QuerySource_ReadsTheQueryFromTheDatastore()
        {
            // Assert.Single checks that a query source gives exactly one step, with no
            // GetFilesBlock before it.
            var step = Assert.Single(Convert("query_source:\n  handler: amldatastore\n  connection: sqlstore\n  query: select * from t\n").Activity.Blocks);

            Assert.Equal("ReadDatastoreSqlBlock", step.Type);
            var datastore = (Dictionary<string, object>)step.Values["datastore"];
            // The connection becomes the datastore name and the query text becomes its path.
            Assert.Equal(("sqlstore", "select * from t"), (datastore["datastoreName"], datastore["path"]));
        }

        [Fact]
        public void RelativePath_OnlyADotSlashPathIsResolvedAgainstTheBasePath()
        {
            ConverterTests.AssertGetFiles(Convert("paths:\n  - file: ./data/a.csv\n", "/base"), DataSourceTarget.Local, "/base/data/a.csv");

            // Without the leading ./ the path isn't joined to the base, and conversion fails with
            // this exact message.
            var error = Assert.Throws<NotSupportedException>(() => Convert("paths:\n  - file: data/a.csv\n", "/base"));
            Assert.Equal("Failed to create uri from data/a.csv", error.Message);
        }

        [Theory]
        [InlineData("azureml://datastores/ds/paths/a.csv", "https://example.com/a.csv", "Can't mix datastore and non-datastore sources.")]
        [InlineData("wasbs://c@account.blob.core.windows.net/a.csv", "https://example.com/a.csv", "Cant mix different schemed uri paths")]
        public void MixingSources_IsRejectedByKind(string first, string second, string message)
        {
            var error = Assert.Throws<ArgumentException>(() => Convert($"paths:\n  - file: {first}\n  - file: {second}\n"));
            // Messages are matched exactly, including "Cant" without an apostrophe in the second
            // case.
            Assert.Equal(message, error.Message);
        }
    }
}
