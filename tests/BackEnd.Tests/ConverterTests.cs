/*
 * Checks how YAML dataflow descriptions are converted into a DataFlow of engine blocks: the block
 * types, their argument values, the metadata, and the ArgumentException messages for input the
 * converter refuses. Each test builds YAML text and runs it through Convert, which uses fixed
 * subscription, workspace and resource group names. It then inspects Activity.Blocks or
 * Activity.Meta. Most transformation tests put the Http paths section first, so a GetFilesBlock
 * leads the list and the step under test follows it. Steps and Last narrow the result to the block
 * list or its final block. AssertDatastores and AssertGetFiles check the single source block that
 * a YAML with only paths produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DPrep.Engine.BackCompat;
using Microsoft.DPrep.Engine;
using Microsoft.DPrep.Engine.Blocks;
using Microsoft.DPrep.Integration.AzureML.Blocks;
using Microsoft.DPrep.Lariat.DataModel;
using Newtonsoft.Json;
using Xunit;

namespace BackEnd.Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// A minimal paths section with one https file. Putting it before the transformation YAML
        /// makes GetFilesBlock the first block, so the tested step sits at index 1 or later.
        /// </summary>
        private const string Http = "paths:\n  - file: https://example.com/a.csv\n";

        /// <summary>
        /// The constructor takes subscription 'sub', workspace 'ws' and resource group 'rg' in that
        /// order. Expected tuples elsewhere list them as subscription, resource group, workspace,
        /// which gives ("sub", "rg", "ws"). basePath stays null unless a test resolves relative
        /// paths.
        /// </summary>
        private static DataFlow Convert(string yaml, string basePath = null)
        {
            return new RsDataflowToDataflowConverter("sub", "ws", "rg", basePath).Convert(yaml);
        }

        /// <summary>
        /// Keeps only the block list of the converted dataflow and drops its metadata.
        /// </summary>
        private static List<BlockArguments> Steps(string yaml) => Convert(yaml).Activity.Blocks;

        /// <summary>
        /// The transformations text must already be indented as YAML list items under the appended
        /// 'transformations:' key. Only the final block, the step made by the last item, is
        /// returned.
        /// </summary>
        private static BlockArguments Last(string transformations) => Steps(Http + "transformations:\n" + transformations).Last();

        /// <summary>
        /// Expects exactly one block whose 'datastores' value holds one DatastoreValue per path.
        /// Each entry is compared in order as a (subscription, resource group, workspace,
        /// datastore, path) tuple.
        /// </summary>
        private static void AssertDatastores(DataFlow flow, params (string, string, string, string, string)[] expected)
        {
            var step = Assert.Single(flow.Activity.Blocks);
            var datastores = (List<DatastoreValue>)step.Values["datastores"];
            Assert.Equal(expected, datastores.Select(d => (d.Subscription, d.ResourceGroup, d.WorkspaceName, d.DatastoreName, d.Path)));
        }

        /// <summary>
        /// A YAML with only paths and a URI source must give one GetFilesBlock. Its 'path' value
        /// must name the expected target and hold exactly one resource with the given path.
        /// </summary>
        internal static void AssertGetFiles(DataFlow flow, DataSourceTarget target, string path)
        {
            var step = Assert.Single(flow.Activity.Blocks);
            Assert.Equal("GetFilesBlock", step.Type);
            var source = (DataSourcePropertyValue)step.Values["path"];
            Assert.Equal(target, source.Target);
            Assert.Equal(path, Assert.Single(source.ResourceDetails).Path);
        }

        [Fact]
        public void Paths_AzureMLLongAndShortForm_GetTheFilesOfThoseDatastores()
        {
            var flow = Convert("""
                paths:
                  - file: azureml://subscriptions/s-1/resourcegroups/r_1/workspaces/w1/datastores/ds1/paths/dir/a.csv
                  - folder: azureml://datastores/ds2/paths/dir/
                """);

            AssertDatastores(flow, ("s-1", "r_1", "w1", "ds1", "dir/a.csv"), ("sub", "rg", "ws", "ds2", "dir/"));
        }

        /// <summary>
        /// Each URI scheme selects one DataSourceTarget, and a path with no scheme is treated as
        /// local. The path string reaches the resource detail unchanged.
        /// </summary>
        [Theory]
        [InlineData("https://example.com/a.csv", DataSourceTarget.Http)]
        [InlineData("wasbs://c@account.blob.core.windows.net/a.csv", DataSourceTarget.AzureBlob)]
        [InlineData("abfss://c@account.dfs.core.windows.net/a.csv", DataSourceTarget.ADLSGen2)]
        [InlineData("adl://store.azuredatalakestore.net/a.csv", DataSourceTarget.AzureDataLake)]
        [InlineData("/data/a.csv", DataSourceTarget.Local)]
        public void Paths_Uri_GetsFilesFromTheTargetOfItsScheme(string path, DataSourceTarget target)
        {
            AssertGetFiles(Convert($"paths:\n  - pattern: {path}\n"), target, path);
        }

        [Fact]
        public void Paths_RelativePath_IsResolvedAgainstTheBasePath()
        {
            // A relative path is joined to basePath, so 'data/a.csv' with '/base' becomes
            // '/base/data/a.csv'. With an azureml base, './a.csv' becomes the datastore path
            // 'base/a.csv'. The leading ./ is dropped and the datastore comes from the base URI.
            AssertGetFiles(Convert("paths:\n  - file: data/a.csv\n", "/base"), DataSourceTarget.Local, "/base/data/a.csv");
            AssertDatastores(Convert("paths:\n  - file: ./a.csv\n", "azureml://datastores/ds/paths/base"), ("sub", "rg", "ws", "ds", "base/a.csv"));
        }

        [Fact]
        public void Paths_FileMapWithTheAmlDatastoreHandler_CreatesADatasetFromItsStreamInfo()
        {
            // Here the file is a map rather than a URI. Its handler, resourceidentifier and
            // arguments reappear unchanged as one stream info in a CreateDatasetBlock instead of a
            // GetFilesBlock.
            var step = Assert.Single(Steps("""
                paths:
                  - file:
                      handler: AmlDatastore
                      resourceidentifier: ds/a.csv
                      arguments:
                        datastoreName: ds
                """));

            Assert.Equal("CreateDatasetBlock", step.Type);
            var streamInfo = Assert.Single((IEnumerable<Dictionary<string, object>>)step.Values["streamInfos"]);
            Assert.Equal("AmlDatastore", streamInfo["handler"]);
            Assert.Equal("ds/a.csv", streamInfo["resourceidentifier"]);
            Assert.Equal("ds", ((Dictionary<string, object>)streamInfo["arguments"])["datastoreName"]);
        }

        [Fact]
        public void Paths_MixingSourceKinds_IsRejected()
        {
            // All paths must share one source kind. The message lists the kinds found, here
            // azureml and http.
            var error = Assert.Throws<ArgumentException>(() => Convert("paths:\n  - file: azureml://datastores/ds/paths/a.csv\n  - file: https://example.com/a.csv\n"));
            Assert.Equal("Only single source type is supported. Found 'azureml, http' instead.", error.Message);
        }

        [Fact]
        public void Paths_WasbAndWasbsOrAFileMapWithAnotherHandler_AreOneKindOrRejected()
        {
            // wasb and wasbs count as the same kind, so both files land in one GetFilesBlock with
            // two resource details. A file map whose handler is not AmlDatastore is refused with
            // the second message.
            Assert.Equal(2, ((DataSourcePropertyValue)Assert.Single(Steps("paths:\n  - file: wasb://c@a/x\n  - file: wasbs://c@a/y\n")).Values["path"]).ResourceDetails.Count);
            var error = Assert.Throws<ArgumentException>(() => Convert("paths:\n  - file:\n      handler: Other\n      resourceidentifier: x\n"));
            Assert.Equal("Can't create v1 asset wiht non-datastore stream infos.", error.Message);
        }

        [Fact]
        public void QuerySource_AmlDatastoreHandler_ReadsTheDatastoreWithTheTimeout()
        {
            // query_source takes the place of paths. The connection is read as a datastore name
            // under the converter's subscription, resource group and workspace. The query text
            // goes into the datastore's path.
            var step = Assert.Single(Steps("""
                query_source:
                  handler: amldatastore
                  connection: sqlstore
                  query: select * from t
                  handler_arguments:
                    query_timeout: 30
                """));

            Assert.Equal("ReadDatastoreSqlBlock", step.Type);
            var datastore = (Dictionary<string, object>)step.Values["datastore"];
            Assert.Equal(("sub", "rg", "ws", "sqlstore"), (datastore["subscription"], datastore["resourceGroup"], datastore["workspaceName"], datastore["datastoreName"]));
            Assert.Equal("select * from t", datastore["path"]);
            // The YAML integer 30 arrives as a long, hence 30L rather than 30.
            Assert.Equal(30L, step.Values["queryTimeout"]);
        }

        /// <summary>
        /// Only the amldatastore handler, an integer query_timeout as the sole handler argument,
        /// and a scalar connection are accepted. Each other form below has its own exact message.
        /// </summary>
        [Theory]
        [InlineData("handler: sql\n  connection: s", "Only 'amldatastore' handler is supported, got sql.")]
        [InlineData("handler: amldatastore\n  connection: s\n  handler_arguments:\n    query_timeout: 1.5", "'query_timeout' value must be an integer, got '1.5'.")]
        [InlineData("handler: amldatastore\n  connection: s\n  handler_arguments:\n    retries: 1", "Only 'query_timeout' 'handler_argument' is supported.")]
        [InlineData("handler: amldatastore\n  connection: [a, b]", "Only AzureML datastore name is supported as 'connection'.")]
        public void QuerySource_Mistakes_AreRejected(string querySource, string message)
        {
            // querySource is the body of query_source, and its first line follows the two spaces
            // already in the prefix.
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => Convert("query_source:\n  " + querySource + "\n")).Message);
        }

        [Fact]
        public void ReadDelimited_BareAndWithArguments_ParseTheFilesAndRecordTypeInference()
        {
            // A bare read_delimited yields a parse block and then a DropColumnsBlock that removes
            // the Path column. The metadata records infer_column_types as the string "true".
            var bare = Convert(Http + "transformations:\n  - read_delimited\n");
            Assert.Equal(new[] { "GetFilesBlock", "ParseDelimitedBlock", "DropColumnsBlock" }, bare.Activity.Blocks.Select(b => b.Type));
            var parse = bare.Activity.Blocks[1].Values;
            Assert.Equal(PromoteHeadersMode.AllFilesSameHeaders, parse["columnHeadersMode"]);
            // The defaults are a comma separator, UTF-8 and a partition size of 32 * 1024 * 1024 =
            // 33554432, held as a long.
            Assert.Equal((',', FileEncoding.UTF8, 32L * 1024 * 1024), (parse["separator"], parse["fileEncoding"], parse["partitionSize"]));
            Assert.Equal("Path", ((ColumnsSelector)bare.Activity.Blocks[2].Values["columns"]).GetSelectedColumn());
            Assert.Equal("true", bare.Activity.Meta["infer_column_types"]);

            // With include_path_column true no DropColumnsBlock follows, so Last() below is the
            // parse block itself. no_header selects NoHeaders and support_multi_line becomes
            // handleQuotedLineBreaks.
            var withArguments = Convert(Http + """
                transformations:
                  - read_delimited:
                      delimiter: ';'
                      encoding: latin1
                      header: no_header
                      include_path_column: true
                      support_multi_line: true
                      empty_as_string: true
                      partition_size: 100
                      infer_column_types: false
                """);
            var values = withArguments.Activity.Blocks.Last().Values;
            Assert.Equal((';', FileEncoding.LATIN1, PromoteHeadersMode.NoHeaders), (values["separator"], values["fileEncoding"], values["columnHeadersMode"]));
            Assert.Equal((true, true, 100L), (values["handleQuotedLineBreaks"], values["emptyAsString"], values["partitionSize"]));
            // infer_column_types false is stored as "False" with a capital F, while the default is
            // stored as lowercase "true".
            Assert.Equal("False", withArguments.Activity.Meta["infer_column_types"]);
        }

        /// <summary>
        /// 'true' is accepted as an alias for all_files_same_headers, and 'false' as an alias for
        /// no headers.
        /// </summary>
        [Theory]
        [InlineData("from_first_file", PromoteHeadersMode.FromFirstFile)]
        [InlineData("all_files_different_headers", PromoteHeadersMode.AllFilesDifferentHeaders)]
        [InlineData("all_files_same_headers", PromoteHeadersMode.AllFilesSameHeaders)]
        [InlineData("true", PromoteHeadersMode.AllFilesSameHeaders)]
        [InlineData("false", PromoteHeadersMode.NoHeaders)]
        public void ReadDelimited_Header_SelectsTheHeaderMode(string header, PromoteHeadersMode mode)
        {
            var steps = Steps(Http + $"transformations:\n  - read_delimited:\n      header: {header}\n");
            // steps[1] is the parse block, directly after the GetFilesBlock from Http.
            Assert.Equal(mode, steps[1].Values["columnHeadersMode"]);
        }

        [Fact]
        public void ReadDelimited_WithNoValue_KeepsThePathColumnAndRecordsNoInference_AndASecondOneFails()
        {
            // 'read_delimited:' with nothing after the colon still produces a parse block. That
            // block is last, so no DropColumnsBlock removes Path, and Meta stays null instead of
            // holding infer_column_types.
            var flow = Convert(Http + "transformations:\n  - read_delimited:\n");
            Assert.Equal("ParseDelimitedBlock", flow.Activity.Blocks.Last().Type);
            Assert.Null(flow.Activity.Meta);

            // This list is expected to throw: an empty-map read_delimited follows an earlier
            // read_delimited and a skip.
            Assert.Throws<ArgumentException>(() => Convert(Http + "transformations:\n  - read_delimited\n  - skip: 1\n  - read_delimited: {}\n"));
        }

        /// <summary>
        /// Several cases are only fragments, because the test checks with Contains. The
        /// read_parquet message names both the refused value and its type.
        /// </summary>
        [Theory]
        [InlineData("read_delimited:\n      header: sometimes", "read_delimited 'header' property value is not supported: sometimes")]
        [InlineData("read_delimited:\n      encoding: utf-7", "read_delimited 'encoding' property value is not supported: utf-7")]
        [InlineData("read_delimited:\n      path_column: File", "read_delimited 'path_column' value must be 'Path'.")]
        [InlineData("read_delimited:\n      quote: x", "read_delimited transformation")]
        [InlineData("read_delimited:\n      include_path_column: maybe", "include_path_column")]
        [InlineData("read_json_lines:\n      partition_size: big", "partition_size")]
        [InlineData("read_json_lines:\n      invalid_lines: skip", "read_json_lines 'invalid_lines' property value is not supported: skip")]
        [InlineData("read_parquet: x", "Invalid 'read_parquet' format : x, String")]
        [InlineData("promote_headers: all_files", "PromoteHeaders mode 'all_files' is not supported.")]
        public void ReaderArguments_Mistakes_AreRejectedNamingTheValue(string transformation, string message)
        {
            // Last supplies Http and 'transformations:', so each case is one list item.
            var error = Assert.Throws<ArgumentException>(() => Last("  - " + transformation + "\n"));
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void ReadParquetJsonLinesAndPromoteHeaders_AddTheirSteps()
        {
            // read_parquet with include_path_column true adds no DropColumnsBlock. Each
            // read_json_lines without that flag is followed by one, which makes seven blocks in
            // all.
            var steps = Steps(Http + """
                transformations:
                  - read_parquet:
                      include_path_column: true
                  - read_json_lines:
                      encoding: ascii
                      invalid_lines: DROP
                      partition_size: 10
                  - read_json_lines
                  - promote_headers: from_first_file
                """);

            Assert.Equal(new[] { "GetFilesBlock", "ReadParquetFileBlock", "ParseJsonLinesBlock", "DropColumnsBlock", "ParseJsonLinesBlock", "DropColumnsBlock", "PromoteHeadersBlock" }, steps.Select(s => s.Type));
            // The uppercase 'DROP' is accepted as Drop. When invalid_lines is absent, as for
            // steps[4], it is Error.
            Assert.Equal((FileEncoding.ASCII, ParseJsonLinesBlock.InvalidLineHandling.Drop, 10L), (steps[2].Values["fileEncoding"], steps[2].Values["invalidLines"], steps[2].Values["partitionSize"]));
            Assert.Equal(ParseJsonLinesBlock.InvalidLineHandling.Error, steps[4].Values["invalidLines"]);
        }

        [Fact]
        public void RowSteps_SkipTakeSampleAndFilter_AddTheirSteps()
        {
            // skip accepts 0 and the sampler gets a seed and a probability. filter takes a native
            // expression written as JSON: an outer function of env wraps a function of row, and
            // the inner body is the condition.
            var steps = Steps(Http + """
                transformations:
                  - skip: 0
                  - take: 5
                  - sample:
                      sampler: random_percent
                      sampler_arguments:
                        seed: 7
                        probability: 0.25
                  - filter:
                      language: Native
                      function_source: '{"function": {"parameters": ["env"], "body": {"function": {"parameters": ["row"], "body": {"invoke": {"function": {"identifier": "greaterThan"}, "arguments": [{"column": "a"}, {"value": 1}]}}}}}}'
                """);

            Assert.Equal(new[] { "GetFilesBlock", "SkipBlock", "TakeBlock", "TakeSampleBlock", "ExpressionFilterBlock" }, steps.Select(s => s.Type));
            Assert.Equal((0L, 5L), (steps[1].Values["count"], steps[2].Values["count"]));
            // A probability of 0.25 is stored with a lower bound of 0.0, and the seed 7 is stored
            // as a long.
            Assert.Equal((0.25, 0.0, 7L), (steps[3].Values["probability"], steps[3].Values["probabilityLowerBound"], steps[3].Values["seed"]));
            // The condition greaterThan(column a, 1) becomes an InvokeExpression whose arguments
            // are a ColumnExpression and a ValueExpression holding 1L.
            var call = (InvokeExpression)steps[4].Values["expression"];
            Assert.Equal("greaterThan", ((IdentifierExpression)call.Function).Name);
            Assert.Equal("a", ((ColumnExpression)call.Arguments[0]).Column);
            Assert.Equal(1L, ((ValueExpression)call.Arguments[1]).Value);
        }

        /// <summary>
        /// take must be positive, so 0 is refused even though skip: 0 is allowed above. For filter,
        /// the language, the invoke's arguments and the expression kind are each checked.
        /// </summary>
        [Theory]
        [InlineData("take: 0", "Take row count should be a postive long.")]
        [InlineData("sample:\n      sampler: top\n      sampler_arguments: {}", "Sample with sampler 'top' is not supported. Currently only 'random_percent' is supported.")]
        [InlineData("sample:\n      sampler: random_percent\n      sampler_arguments:\n        probability: 0.5", "Required field 'seed' is missing in sample_arguments.")]
        [InlineData("sample:\n      sampler: random_percent\n      sampler_arguments:\n        seed: 1\n        probability: half", "probability")]
        [InlineData("filter:\n      language: python\n      function_source: x", "only Native function is supported for 'filter'")]
        [InlineData("filter:\n      language: native\n      function_source: '{\"invoke\": {\"function\": {\"identifier\": \"f\"}}}'", "Unsupported arguments for 'filter' transformation")]
        [InlineData("filter:\n      language: native\n      function_source: '{\"call\": 1}'", "Unknown expression kind 'call'.")]
        public void RowSteps_Mistakes_AreRejected(string transformation, string message)
        {
            Assert.Contains(message, Assert.Throws<ArgumentException>(() => Last("  - " + transformation + "\n")).Message);
        }

        [Fact]
        public void ColumnSteps_KeepAndDropByNameListAndRegex_SelectThoseColumns()
        {
            // The three selector shapes are a single name, a list of names, and a regex map.
            var steps = Steps(Http + """
                transformations:
                  - keep_columns: a
                  - drop_columns: [b, c]
                  - keep_columns:
                      pattern: ^d.*
                      ignore_case: true
                      invert: true
                      selector: name_regex
                """);

            Assert.Equal(new[] { "KeepColumnsBlock", "DropColumnsBlock", "KeepColumnsBlock" }, steps.Skip(1).Select(s => s.Type));
            // A single name gives a selector whose GetSelectedColumn returns that name.
            Assert.Equal("a", ((ColumnsSelector)steps[1].Values["columns"]).GetSelectedColumn());
            var list = (ColumnsSelector)steps[2].Values["columns"];
            Assert.Equal(ColumnsSelectorType.StaticList, list.Type);
            Assert.Equal(new List<string> { "b", "c" }, list.Details["selectedColumns"]);
            var regex = (ColumnsSelector)steps[3].Values["columns"];
            Assert.Equal(ColumnsSelectorType.Pattern, regex.Type);
            // The regex map becomes a Pattern selector with useRegex true and matchWholeWord
            // false. pattern, ignore_case and invert carry across as term, ignoreCase and invert.
            Assert.Equal(new Dictionary<string, object> { { "term", "^d.*" }, { "ignoreCase", true }, { "useRegex", true }, { "matchWholeWord", false }, { "invert", true } }, regex.Details);

            // A selector value other than name_regex is refused, here for drop_columns.
            var error = Assert.Throws<ArgumentException>(() => Last("  - drop_columns:\n      pattern: x\n      selector: type\n"));
            Assert.Equal("column_selector 'selector' property value has to be 'name_regex'. Got 'type' instead.", error.Message);
        }

        [Fact]
        public void ConvertColumnTypes_EachType_SetsTheColumnTypeWithItsArguments()
        {
            // Last receives the whole transformation, already indented as a list item. Each entry
            // names one column and one target type.
            var step = Last("""
                  - convert_column_types:
                      - {columns: s, column_type: string}
                      - {columns: b, column_type: boolean}
                      - {columns: f, column_type: float}
                      - {columns: i, column_type: int}
                      - {columns: p, column_type: stream_info}
                      - {columns: d, column_type: {datetime: {formats: ['%Y-%m-%d'], date_constant: '2020-01-01'}}}
                      - {columns: m, column_type: {float_with_decimal_mark: ','}}
                """);

            Assert.Equal("SetColumnTypesBlock", step.Type);
            var conversions = ((IEnumerable<Dictionary<string, object>>)step.Values["columnConversion"]).ToList();
            Assert.Equal(new[] { "s", "b", "f", "i", "p", "d", "m" }, conversions.Select(c => ((ColumnsSelector)c["column"]).GetSelectedColumn()));
            // float and float_with_decimal_mark both become Decimal, int becomes Integer, and
            // stream_info becomes Stream.
            Assert.Equal(new object[] { FieldType.String, FieldType.Boolean, FieldType.Decimal, FieldType.Integer, FieldType.Stream, FieldType.Date, FieldType.Decimal }, conversions.Select(c => c["typeProperty"]));
            // Plain types such as string carry no type arguments.
            Assert.Null(conversions[0]["typeArguments"]);
            // stream_info takes subscription, resource group and workspace from the converter,
            // with escaped set to false.
            Assert.Equal(new Dictionary<string, object> { { "subscription", "sub" }, { "resourceGroup", "rg" }, { "workspaceName", "ws" }, { "escaped", false } }, conversions[4]["typeArguments"]);
            // datetime formats become a list under dateTimeFormats, and date_constant becomes
            // dateConstant.
            Assert.Equal(new Dictionary<string, object> { { "dateTimeFormats", new List<string> { "%Y-%m-%d" } }, { "dateConstant", "2020-01-01" } }, conversions[5]["typeArguments"]);
            // The decimal mark ',' passes through as a string.
            Assert.Equal(new Dictionary<string, object> { { "decimalMark", "," } }, conversions[6]["typeArguments"]);
        }

        /// <summary>
        /// Refused forms, each with its own exact message: a list of columns, an unknown type name,
        /// a decimal mark other than '.' or ',', two type keys, a formats map, a missing
        /// column_type, and a map where a list is expected.
        /// </summary>
        [Theory]
        [InlineData("[{columns: [a, b], column_type: int}]", "'convert_column_types' only supports single column selectors.")]
        [InlineData("[{columns: a, column_type: date}]", "'convert_column_types' unsupported column_type: 'date' for column 'a'.")]
        [InlineData("[{columns: a, column_type: {float_with_decimal_mark: ';'}}]", "'convert_column_types' float_with_decimal_mark must be '.' or ','. Column 'a'.")]
        [InlineData("[{columns: a, column_type: {boolean: x, datetime: y}}]", "'convert_column_types' only single targetType is supported. Found 2 for column 'a'.")]
        [InlineData("[{columns: a, column_type: {datetime: {formats: {x: y}}}}]", "'convert_column_types' expected a single or a list of formats. Column 'a'.")]
        [InlineData("[{columns: a}]", "Required field 'column_type' is missing in convert_column_types.")]
        [InlineData("{columns: a}", "'convert_column_types' operation mush have a list of type arguments.")]
        public void ConvertColumnTypes_Mistakes_AreRejected(string conversions, string message)
        {
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => Last("  - convert_column_types: " + conversions + "\n")).Message);
        }

        [Fact]
        public void AddColumnsAndPartitionFormat_AddTheirSteps()
        {
            // include_path_column keeps the Path column, which the partition block reads. The
            // function_source is a single-quoted YAML string, so the doubled '' inside it yields
            // one quote.
            var steps = Steps(Http + """
                transformations:
                  - read_parquet:
                      include_path_column: true
                  - extract_columns_from_partition_format:
                      partition_format: /{year}/{month}/
                  - add_columns:
                      language: native
                      expressions:
                        - new_column: greeting
                          prior_column: year
                          function_source: '{"function": {"parameters": ["env"], "body": {"function": {"parameters": ["row"], "body": {"invoke": {"function": {"identifier": "concat"}, "arguments": [{"value": "it''s "}, {"column": "month"}]}}}}}}'
                """);

            var partition = steps[2];
            Assert.Equal("AddColumnsFromPartitionFormatBlock", partition.Type);
            // The partition format is applied to the Path column, and ignoreError is false.
            Assert.Equal(("Path", "/{year}/{month}/", false), (((ColumnsSelector)partition.Values["column"]).GetSelectedColumn(), partition.Values["partitionFormat"], partition.Values["ignoreError"]));
            var addColumn = steps[3];
            Assert.Equal(("ExpressionAddColumnBlock", "greeting", "year"), (addColumn.Type, addColumn.Values["newColumnName"], ((ColumnsSelector)addColumn.Values["priorColumn"]).GetSelectedColumn()));
            var call = (InvokeExpression)addColumn.Values["expression"];
            // The doubled quote in the YAML arrives as the single apostrophe in "it's ".
            Assert.Equal("it's ", ((ValueExpression)call.Arguments[0]).Value);
        }

        [Fact]
        public void ToStreams_DelimitedAndParquetWriters_AddTheirWriterSteps()
        {
            // When not given, the delimited writer's na and error markers default to "NA" and
            // "ERROR".
            var delimited = Last("  - to_streams:\n      writer: delimited\n      writer_arguments:\n        delimiter: '|'\n");
            Assert.Equal(("ToCsvStreamsBlock", "|", "NA", "ERROR"), (delimited.Type, delimited.Values["separator"], delimited.Values["na"], delimited.Values["error"]));

            // rows_per_group 10 is stored as the long 10L, and the error marker again defaults to
            // "ERROR".
            var parquet = Last("  - to_streams:\n      writer: parquet\n      writer_arguments:\n        rows_per_group: 10\n");
            Assert.Equal(("ToParquetStreamsBlock", 10L, "ERROR"), (parquet.Type, parquet.Values["rowsPerGroup"], parquet.Values["error"]));

            // A writer name other than delimited or parquet, such as orc, is refused.
            Assert.Equal("Unexpected writer orc", Assert.Throws<ArgumentException>(() => Last("  - to_streams:\n      writer: orc\n")).Message);
        }

        [Fact]
        public void DprepJsonMetadata_GivesBackTheEmbeddedDataflow()
        {
            // A dataflow converted from YAML is serialized to JSON so it can be embedded in a
            // second YAML.
            var written = JsonConvert.SerializeObject(Convert(Http + "transformations:\n  - read_delimited\n  - keep_columns: [a]\n  - take: 3\n"));

            // metadata.dprepJson takes precedence over the transformations list. The result
            // matches the embedded dataflow even though unknown_step is not a supported step and
            // no paths section is given.
            var read = Convert($"metadata:\n  dprepJson: '{written}'\ntransformations:\n  - unknown_step\n");

            Assert.Equal(written, JsonConvert.SerializeObject(read));
            // The five blocks are GetFiles, ParseDelimited, DropColumns, KeepColumns and Take.
            Assert.Equal(5, read.Activity.Blocks.Count);
            Assert.Equal("true", read.Activity.Meta["infer_column_types"]);
        }

        /// <summary>
        /// StartsWith lets a message carry further text after the part listed here.
        /// </summary>
        [Theory]
        [InlineData("", "Dataflow must be valid yaml format and can't be empty string.")]
        [InlineData("transformations: [take: 1]", "Dataflow must have either 'paths' or 'query_source'.")]
        [InlineData(Http + "transformations:\n  - skip: -1", "Skip row count should be a non-negative long.")]
        [InlineData(Http + "transformations:\n  - pivot: a", "Transformation not supported: pivot")]
        [InlineData(Http + "transformations:\n  - promote_headers", "Simple promote_headers transformation is not supported.")]
        [InlineData(Http + "transformations:\n  - read_delimited:\n      delimiter: ';;'", "'read_delimited' 'delimiter' property should be a single character.")]
        public void HarmlessMistakes_ReachTheCallerWithTheConvertersMessage(string yaml, string message)
        {
            Assert.StartsWith(message, Assert.Throws<ArgumentException>(() => Convert(yaml)).Message);
        }
    }
}
