/*
 * Builds an engine DataFlow from YAML dataflow text by adding one block step for the source and
 * one for each transformation, in document order. Convert deserializes the text and returns the
 * flow stored under the dprepJson metadata key when there is one. Otherwise it runs ProcessSources
 * and then ProcessTransformations, and each helper returns the updated flow for the next one to
 * extend. Each source path is first resolved against BasePath, then parsed into an eight-item
 * tuple, and the first item of that tuple selects the source branch. The subscription, resource
 * group and workspace given to the constructor fill in short-form datastore URIs, stream_info
 * column types and SQL datastore reads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.DataPrep.Common;
using Microsoft.DPrep.Engine;
using Microsoft.DPrep.Engine.Blocks;
using Microsoft.DPrep.Engine.PropertiesSystem;
using Microsoft.DPrep.Integration.AzureML.Blocks;
using Microsoft.DPrep.Lariat.DataModel;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace DPrep.Engine.BackCompat
{
    /// <summary>
    /// Apart from the four get-only properties set in the constructor, the converter keeps no state
    /// between calls, so one instance can run Convert on several documents.
    /// </summary>
    public class RsDataflowToDataflowConverter
    {
        /// <summary>
        /// Metadata key whose value, when present, is a serialized engine dataflow that Convert
        /// returns directly.
        /// </summary>
        private const string DprepJson = "dprepJson";
        /// <summary>
        /// Serves two roles: it is an accepted field name inside read_delimited, and it is the key
        /// written into the activity's Meta dictionary to record whether column types should be
        /// inferred.
        /// </summary>
        private const string InferColumnTypes = "infer_column_types";
        /// <summary>
        /// Tested with StartsWith on path strings, and also returned as the source kind for
        /// datastore URIs, which ProcessSources then switches on.
        /// </summary>
        private const string AzureMLUrlPrefix = "azureml";
        /// <summary>
        /// GetDatastoreNameAndPath matches these by substring, so any path key that contains one of
        /// the words passes; for example "files" passes because it contains "file".
        /// </summary>
        private static readonly List<string> SupportedPathTypes =
            new List<string> {"file", "folder", "pattern"};
        /// <summary>
        /// Long-form datastore URI: captures the subscription, resource group, workspace and
        /// datastore segments, and everything after an optional "paths/" segment as filePath. With
        /// ECMAScript set, \w covers only ASCII letters, digits and underscore, and the datastore
        /// group allows no hyphen. A URI such as ".../datastores/ds-1/..." therefore fails both
        /// patterns. The pattern is anchored at the start only.
        /// </summary>
        private static readonly Regex LongFormDatastoreUriRegex = new Regex(@"^azureml://subscriptions/(?<subscription>[\w-]+)/resourcegroups/(?<resourcegroup>[\w-]+)/workspaces/(?<workspace>[\w-]+)/datastores/(?<datastore>[\w]+)/(paths/(?<filePath>.*))?", RegexOptions.ECMAScript);
        /// <summary>
        /// Short-form datastore URI: it carries only the datastore name and an optional path. The
        /// caller fills in the subscription, resource group and workspace from the constructor
        /// values.
        /// </summary>
        private static readonly Regex ShortFormDatastoreUriRegex = new Regex(@"(^azureml://datastores/(?<datastore>[\w]+)/(paths/(?<filePath>.*))?)", RegexOptions.ECMAScript);
        /// <summary>
        /// These three coordinates are copied into the blocks built for short-form datastore URIs,
        /// stream_info column types and SQL query sources.
        /// </summary>
        private string SubscriptionId { get; }
        /// <summary>
        /// Passed on as "workspaceName" or as the workspace argument of DatastoreValue. The code
        /// does not treat it as a separate identifier.
        /// </summary>
        private string WorkspaceId { get; }
        private string ResourceGroup { get; }
        /// <summary>
        /// Optional prefix that is joined onto relative source paths. When it is null or empty, a
        /// relative path is left as written and then normally fails absolute-URI parsing.
        /// </summary>
        private string BasePath { get; }

        public RsDataflowToDataflowConverter(string subscriptionId, string workspaceId, string resourceGroup, string basePath = null)
        {
            SubscriptionId = subscriptionId;
            WorkspaceId = workspaceId;
            ResourceGroup = resourceGroup;
            BasePath = basePath;
        }

        /// <summary>
        /// Precondition: source must not be null, because the StringReader constructor throws
        /// ArgumentNullException on null.
        /// </summary>
        public DataFlow Convert(string source)
        {
            var sr = new StringReader(source);
            // The underscored naming convention maps snake_case YAML keys, such as query_source,
            // onto the PascalCase properties of RsDataflow, such as QuerySource.
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(UnderscoredNamingConvention.Instance)
                .Build();
            var document = deserializer.Deserialize<RsDataflow>(sr);
            // Empty input deserializes to a null document, so it is rejected here before any
            // member is read.
            if (document == null)
            {
                throw new ArgumentException("Dataflow must be valid yaml format and can't be empty string.");
            }

            // An embedded engine JSON takes precedence over everything else. Paths and
            // transformations are not read, and EnsureValid does not run for such documents.
            if (document.Metadata != null && document.Metadata.TryGetValue(DprepJson, out var dflowJson))
            {
                return DataFlow.FromDPrepJSONString(dflowJson);
            }

            // Starting flow for ProcessSources. The azureml branch replaces it with the result of
            // GetFiles, while the other branches append a step to it.
            var df = new DataFlow(null);

            // Validation runs before any step is built, so structural errors in the document
            // surface before source parsing begins.
            document.EnsureValid();

            // Sources must come first, because every transformation handler adds its step to the
            // flow the source step produced.
            df = ProcessSources(df, document);

            df = ProcessTransformations(df, document);

            return df;
        }

        /// <summary>
        /// Walks the transformation entries in order. Each entry is either a bare reader name or a
        /// mapping with one key, and the flow each handler returns replaces the current one so that
        /// the next entry builds on it.
        /// </summary>
        private DataFlow ProcessTransformations(DataFlow dataflow, RsDataflow document)
        {
            // A missing or empty list leaves the source flow unchanged.
            if (document.Transformations == null || document.Transformations.Count == 0)
            { 
                return dataflow;
            }

            foreach (var transformation in document.Transformations)
            {
                
                // The bare-string form accepts only reader names, which then use default settings;
                // for example "- read_parquet" adds a parquet reader and drops the Path column.
                if (transformation is string s)
                {
                    switch (s)
                    {
                        // A bare promote_headers is rejected because there is no mode to read from
                        // it.
                        case "promote_headers":
                            throw new ArgumentException("Simple promote_headers transformation is not supported. Only from_first_file mode is currently supported as standalone transformation, for other modes use `read_delimited`.");
                        // break leaves the switch and reaches the shared delimited code below it.
                        // The parquet and JSON-lines cases use continue so that they skip that
                        // code.
                        case "read_delimited":
                            break;
                        case "read_parquet":
                            // Parquet reader with default arguments; the Path column is then
                            // dropped and continue moves on to the next entry.
                            dataflow = dataflow.AddStep(new BlockArguments(ReadParquetFileBlock.Description.Type, ReadParquetFileBlock.Description.GetValuesFor(new Dictionary<string, object>()), null));
                            dataflow = dataflow.DropColumns("Path");
                            continue;
                        case "read_json_lines":
                            // JSON-lines reader with default encoding, invalid-line handling and
                            // partition size; Path is dropped as for parquet.
                            dataflow = dataflow.AddStep(new BlockArguments(ParseJsonLinesBlock.Description.Type, ParseJsonLinesBlock.Description.GetValuesFor(new Dictionary<string, object>()), null));
                            dataflow = dataflow.DropColumns("Path");
                            continue;
                        default:
                            throw new ArgumentException($"Transformation not supported: {s}");
                    }
                    // Defaults for a bare read_delimited: default separator and encoding, with
                    // headers taken as the same in all files.
                    dataflow = dataflow.AddStep(new BlockArguments(ParseDelimitedBlock.Description.Type,
                        ParseDelimitedBlock.Description.GetValuesFor(new Dictionary<string, object>()
                        {
                            {SharedSystemProperties.ColumnHeadersModeProperty.Name, PromoteHeadersMode.AllFilesSameHeaders}
                        }), null));
                    dataflow = dataflow.DropColumns("Path");
                    
                    // Meta is created lazily. Dictionary.Add throws ArgumentException if the key
                    // already exists, so a second delimited reader in the same document that
                    // records this flag fails here.
                    if (dataflow.Activity.Meta == null)
                    {
                        dataflow.Activity.Meta = new Dictionary<string, string>();
                    }

                    // Records the lowercase text "true"; the mapping form at the end of
                    // AddParseDelimitedBlock writes "True" or "False" instead.
                    dataflow.Activity.Meta.Add(InferColumnTypes, "true");
                }

                if (transformation is Dictionary<object, object> t)
                {
                    // Single throws InvalidOperationException unless the mapping has exactly one
                    // key, so an entry such as {skip: 1, take: 2} is rejected. The key is compared
                    // as its ToString text.
                    var (name, value) = t.Select(kvp => (kvp.Key.ToString(), kvp.Value)).Single();

                    switch (name)
                    {
                        case "skip":
                            // The value text is parsed as a long, and a missing value fails the
                            // parse. For example "5" gives Skip(5) and "0" is allowed, while "-1"
                            // or "2.5" throw.
                            var skipResult = value?.ToString() ?? "";
                            if(long.TryParse(skipResult, out var rowsToSkip) && rowsToSkip >= 0)
                            {
                                dataflow = dataflow.Skip(rowsToSkip);
                            }
                            else
                            {
                                throw new ArgumentException("Skip row count should be a non-negative long.");
                            }
                            break;
                        case "take":
                            // Same parsing as skip, but the count must be strictly positive: "0"
                            // throws and "10" gives Take(10).
                            var takeResult = value?.ToString() ?? "";
                            if (long.TryParse(takeResult, out var rowsToTake) && rowsToTake > 0)
                            {
                                dataflow = dataflow.Take(rowsToTake);
                            }
                            else
                            {
                                throw new ArgumentException("Take row count should be a postive long.");
                            }
                            break;
                        case "promote_headers":
                            // Only from_first_file is allowed here; the other header modes are
                            // reachable only through read_delimited's header field.
                            var modeResult = value?.ToString() ?? "";
                            if(modeResult != "from_first_file")
                            {
                                throw new ArgumentException($"PromoteHeaders mode '{modeResult}' is not supported. Only 'from_first_file' mode is currently supported as standalone transformation, for other modes use `read_delimited`.");
                            }
                            dataflow = dataflow.PromoteHeaders();
                            break;
                        case "read_delimited":
                            // The whole entry and its key are passed on, so AddParseDelimitedBlock
                            // reads t[name] itself and can distinguish a null value from a
                            // mapping.
                            dataflow = AddParseDelimitedBlock(dataflow, name, t);
                            break;
                        case "read_parquet":
                            // The mapping form requires a nested mapping; "read_parquet:" with no
                            // value arrives as null and takes the error branch.
                            if (value is Dictionary<object, object> readParquetTransformation)
                            {
                                // Unknown keys are rejected. path_column is accepted, but only
                                // with the value "Path", which is the column the reader produces.
                                readParquetTransformation.EnsureOnlySupportedFields(new[] { "path_column", "include_path_column" }, name);
                                var readParquetPathColumn = readParquetTransformation.GetString("path_column", "Path", name);
                                if (readParquetPathColumn != "Path")
                                {
                                    throw new ArgumentException("read_parquet 'path_column' value must be 'Path'.");
                                }
                                // include_path_column defaults to false, so Path is dropped unless
                                // the document asks to keep it.
                                var readParquetIncludePathColumn = readParquetTransformation.GetBool("include_path_column", false, name);

                                dataflow = dataflow.AddStep(new BlockArguments(ReadParquetFileBlock.Description.Type, ReadParquetFileBlock.Description.GetValuesFor(new Dictionary<string, object>()), null));
                                if (!readParquetIncludePathColumn)
                                {
                                    dataflow = dataflow.DropColumns("Path");
                                }
                            }
                            else
                            {
                                throw new ArgumentException($"Invalid 'read_parquet' format : {value ?? "(null)"}, {value?.GetType().Name}");
                            }
                            break;
                        case "read_json_lines":
                            if (value is Dictionary<object, object> readJsonLinesTransformation)
                            {
                                // The allowed keys mirror the settings passed to the block below,
                                // plus the two path-column fields.
                                readJsonLinesTransformation.EnsureOnlySupportedFields(new[] { "path_column",
                                    "include_path_column", "encoding", "invalid_lines", "partition_size" }, "read_json_lines transformation");
                                var readJsonLinesPathColumn = readJsonLinesTransformation.GetString("path_column", "Path", name);
                                if (readJsonLinesPathColumn != "Path")
                                {
                                    throw new ArgumentException("read_json_lines 'path_column' value must be 'Path'.");
                                }
                                var readJsonLinesIncludePathColumn = readJsonLinesTransformation.GetBool("include_path_column", false, name);
                                var readJsonLinesFileEncoding = readJsonLinesTransformation.GetString("encoding", "utf8", name);
                                // The encoding name is upper-cased before a case-sensitive enum
                                // parse, so "utf8" and "Utf8" both become "UTF8".
                                if (!Enum.TryParse(readJsonLinesFileEncoding.ToUpper(), out FileEncoding encoding))
                                {
                                    throw new ArgumentException($"read_json_lines 'encoding' property value is not supported: {readJsonLinesFileEncoding}");
                                }
                                var invalidLines = readJsonLinesTransformation.GetString("invalid_lines", "error", name);
                                // Parsed with ignoreCase true, so any casing of a handling name
                                // matches; the default is "error".
                                if (!Enum.TryParse(invalidLines, true, out ParseJsonLinesBlock.InvalidLineHandling invalidLineHandling))
                                {
                                    throw new ArgumentException($"read_json_lines 'invalid_lines' property value is not supported: {invalidLines}");
                                }
                                // Defaults to the shared partition-size property's default, which
                                // is unboxed to long.
                                var partitionSize = readJsonLinesTransformation.GetLong("partition_size", (long)SharedSystemProperties.PartitionSizeProperty.DefaultValue, name);

                                // These dictionary keys must match the block's property names for
                                // GetValuesFor to pick up the values.
                                dataflow = dataflow.AddStep(new BlockArguments(ParseJsonLinesBlock.Description.Type, ParseJsonLinesBlock.Description.GetValuesFor(
                                    new Dictionary<string, object>
                                    {
                                        {"fileEncoding", encoding},
                                        {"invalidLines", invalidLineHandling},
                                        {SharedSystemProperties.PartitionSizeProperty.Name, partitionSize}
                                    }), null));

                                if (!readJsonLinesIncludePathColumn)
                                {
                                    dataflow = dataflow.DropColumns("Path");
                                }

                            }
                            else
                            {
                                throw new ArgumentException($"Invalid 'read_json_lines' format : {value  ?? "(null)"}, {value?.GetType().Name}");
                            }
                            break;
                        case "keep_columns":
                            // A selector may be given as a single pattern string, a list of names,
                            // or a regex mapping; see GetColumnSelector.
                            var columnsToKeep = GetColumnSelector(value, name);

                            dataflow = dataflow.KeepColumns(columnsToKeep);
                            break;
                        case "drop_columns":
                            var columnsToDrop = GetColumnSelector(value, name);

                            dataflow = dataflow.DropColumns(columnsToDrop);

                            break;
                        case "add_columns":
                            // The value must hold exactly one native expression; see
                            // AddColumnFromExpresssion.
                            dataflow = AddColumnFromExpresssion(dataflow, value);
                            break;
                        case "read_files":
                            // Explicitly rejected names, with messages that point to the supported
                            // reader transformations.
                            throw new ArgumentException("'read_files' transformation is not supported. Please use either 'read_delimited', 'read_parquet' or 'read_json_lines' directly.");
                        case "split_by_delimiter":
                            throw new ArgumentException("'split_by_delimiter' transformation is not supported. Please use 'read_delimited' directly.");
                        case "convert_column_types":
                            // The value must be a list of {columns, column_type} entries, each
                            // converted by ToColumnConversionInfo.
                            dataflow = this.AddSetColumnTypesBlock(dataflow, value);
                            break;
                        case "sample":
                            dataflow = this.AddSampleBlock(dataflow, value);
                            break;
                        case "extract_columns_from_partition_format":
                            // Adds the partition-format step; the value must be a mapping that
                            // holds partition_format.
                            dataflow = AddPartitionFormat(dataflow, value);
                            break;
                        case "filter":
                            dataflow = AddFilter(dataflow, value);
                            break;
                        case "to_streams":
                            dataflow = AddToStreamsStep(dataflow, value);
                            break;
                        default:
                            // Any other key, including a misspelled one, stops the conversion.
                            throw new ArgumentException($"Transformation not supported: {name}");
                    }
                }
            }

            return dataflow;
        }

        /// <summary>
        /// Adds a stream-writer step. writer is required and must be "delimited" or "parquet";
        /// writer_arguments is optional, and when it is absent or not a mapping the defaults stand.
        /// </summary>
        private DataFlow AddToStreamsStep(DataFlow dataflow, object toStreamTransformation)
        {
            if (toStreamTransformation is Dictionary<object, object> toStreamDictionary)
            {
                toStreamDictionary.EnsureOnlySupportedFields(new[] { "writer", "writer_arguments" }, "to_streams");
                toStreamDictionary.EnsureRequiredFields(new[] { "writer" }, "to_streams");
                var writer = toStreamDictionary.GetString("writer");
                var writerArguments = toStreamDictionary.GetValueOrDefault("writer_arguments");
                switch (writer)
                {
                    case "delimited":
                        // Delimited defaults: comma separator, "NA" for nulls and "ERROR" for
                        // error values. For example, writer_arguments {delimiter: "|"} changes
                        // only the separator.
                        var delimiter = ",";
                        var nullReplacement = "NA";
                        var errorReplacement = "ERROR";
                        
                        if (writerArguments is Dictionary<object, object> writerDictionaryArguments)
                        {
                            delimiter = writerDictionaryArguments.GetString("delimiter", delimiter);
                            nullReplacement = writerDictionaryArguments.GetString("null_replacement", nullReplacement);
                            errorReplacement = writerDictionaryArguments.GetString("error_replacement",
                                errorReplacement);
                        }
                        var converter = new BlockArguments(ToCsvStreamsBlock.Description.Type,
                            ToCsvStreamsBlock.Description.GetValuesFor(new Dictionary<string, object>
                            {
                                    {"separator", delimiter},
                                    {"na", nullReplacement},
                                    {"error", errorReplacement},
                            }));
                        return dataflow.AddStep(converter);
                    case "parquet":
                        // errorReplacement was declared in the delimited case; switch sections
                        // share one scope, so it is assigned again here instead of being
                        // redeclared. Rows per group default to 5000.
                        var rowGroups = 5000L;
                        errorReplacement = "ERROR";
                        if (writerArguments is Dictionary<object, object> writerArguments2)
                        {
                            // rows_per_group and error_replacement override the defaults
                            // independently of each other.
                            rowGroups = writerArguments2.GetLong("rows_per_group", rowGroups);
                            errorReplacement = writerArguments2.GetString("error_replacement", errorReplacement);
                        }
                        var parquetConverter = new BlockArguments(ToParquetStreamsBlock.Description.Type,
                            ToParquetStreamsBlock.Description.GetValuesFor(new Dictionary<string, object>
                            {
                                {"rowsPerGroup", rowGroups},
                                {"error", errorReplacement}
                            }));
                        return dataflow.AddStep(parquetConverter);
                    default:
                        // Any writer name other than the two handled above, including a
                        // differently cased one, ends here.
                        throw new ArgumentException($"Unexpected writer {writer}");
                }
            }

            // Reached when the to_streams value is not a mapping.
            throw new ArgumentException("Unsupported arguments for 'to_streams' transformation");
        }

        /// <summary>
        /// Adds a computed column. The value must be a mapping whose expressions list holds exactly
        /// one mapping with new_column, prior_column and function_source; any other shape ends in
        /// an ArgumentException.
        /// </summary>
        private DataFlow AddColumnFromExpresssion(DataFlow dataflow, object transformationValue)
        {
            if (transformationValue is Dictionary<object, object> addColumnsTransformation)
            {
                addColumnsTransformation.EnsureOnlySupportedFields(new[] { "language", "expressions" }, "add_columns");
                addColumnsTransformation.EnsureRequiredFields(new[] { "expressions" }, "add_columns");
                var language = addColumnsTransformation.GetString("language");
                // The language comparison ignores case, so "Native" and "native" both pass.
                if (language.ToLower() != "native")
                {
                    throw new ArgumentException($"only Native function is supported for 'add_columns'");
                }
                

                if (addColumnsTransformation.GetValueOrDefault("expressions") is IList<object> expressions)
                {
                    // Lists of zero or of two or more expressions are both rejected.
                    if (expressions.Count != 1)
                    {
                        throw new ArgumentException("only one expression is expected");
                    }

                    if (expressions[0] is Dictionary<object, object> expressionObject)
                    {
                        var newColumn = expressionObject.GetString("new_column");
                        var priorColumn = expressionObject.GetString("prior_column");
                        // Every single quote in the source gets a backslash before parsing; for
                        // example 'a' becomes \'a\'.
                        var fullExpressionString = expressionObject.GetString("function_source").Replace("'", @"\'");
                        // The parsed expression must be a function whose body is another function
                        // whose body is an invocation, and only that inner invocation is stored.
                        // Other shapes, or a first item that is not a mapping, fall through to the
                        // generic error at the end.
                        if (Expression.Create(fullExpressionString) is FunctionExpression line1 && line1.Expression is FunctionExpression line2 && line2.Expression is InvokeExpression someFunction)
                        {
                            var addColumnBlockArgs = new BlockArguments(ExpressionAddColumnBlock.Description.Type,
                                ExpressionAddColumnBlock.Description.GetValuesFor(new Dictionary<string, object>
                            {
                                    {"expression", someFunction},
                                    {"newColumnName", newColumn},
                                    {"priorColumn", ColumnsSelector.Create(priorColumn)}
                            }));
                            return dataflow.AddStep(addColumnBlockArgs);
                        }
                    }
                }
                else
                {
                    throw new ArgumentException($"expressions needs to be a list for 'add_columns' transformation");
                }
            }

            throw new ArgumentException("Unsupported arguments for 'add_columns' transformation");
        }

        /// <summary>
        /// Adds a row filter built from a native function source. The expression must have the same
        /// nested function-function-invocation shape as in add_columns, but no quote escaping is
        /// applied first.
        /// </summary>
        private DataFlow AddFilter(DataFlow dataflow, object transformationValue)
        {
            if (transformationValue is Dictionary<object, object> filterTransformation)
            {
                filterTransformation.EnsureOnlySupportedFields(new[] { "language", "function_source", "function_name" }, "filter");
                filterTransformation.EnsureRequiredFields(new[] { "function_source" }, "filter");
                var language = filterTransformation.GetString("language");
                if (language.ToLower() != "native")
                {
                    throw new ArgumentException($"only Native function is supported for 'filter'");
                }
                var expressionString = filterTransformation.GetString("function_source");
                
                // Only the innermost invocation is passed to the filter block; any other parse
                // result falls through to the error below.
                if(Expression.Create(expressionString) is FunctionExpression line1 && line1.Expression is FunctionExpression line2 && line2.Expression is InvokeExpression someFunction)
                {
                    var filterBlockArgs = new BlockArguments(ExpressionFilterBlock.Description.Type,
                        ExpressionFilterBlock.Description.GetValuesFor(new Dictionary<string, object>
                    {
                            {"expression", someFunction}
                    }));
                    return dataflow.AddStep(filterBlockArgs);
                }
            }

            throw new ArgumentException("Unsupported arguments for 'filter' transformation");
        }

        private DataFlow AddPartitionFormat(DataFlow dataflow, object transformationValue)
        {
            //'Path' column seems to be implicit.
            if (transformationValue is Dictionary<object, object> partitionTransformation)
            {
                partitionTransformation.EnsureOnlySupportedFields(new[] { "partition_format" }, "extract_columns_from_partition_format");
                partitionTransformation.EnsureRequiredFields(new[] { "partition_format" }, "extract_columns_from_partition_format");

                // The partition format string is passed unchanged.
                var partitionFormat = partitionTransformation.GetString("partition_format");
                var pathColumn = ColumnsSelector.Create("Path");
                // The source column is fixed to Path and ignoreError is false, so paths that do
                // not fit the format are not silently skipped by this setting.
                var blockArgs = new BlockArguments(
                    AddColumnsFromPartitionFormatBlock.Description.Type,
                    AddColumnsFromPartitionFormatBlock.Description.GetValuesFor(new Dictionary<string, object>
                    {
                        {SharedSystemProperties.ColumnProperty.Name, pathColumn },
                        {"partitionFormat",  partitionFormat},
                        {"ignoreError", false }
                    }));
                return dataflow.AddStep(blockArgs);
            }

            // Reached when the value is not a mapping.
            throw new ArgumentException("Unsupported arguments for 'extract_columns_from_partition_format' transformation");
        }

        /// <summary>
        /// Adds a random sampling step. Both sampler and sampler_arguments are required, and only
        /// the random_percent sampler is accepted.
        /// </summary>
        private DataFlow AddSampleBlock(DataFlow dataflow, object transformationValue)
        {
            if (transformationValue is Dictionary<object, object> sampleTransformation)
            {
                sampleTransformation.EnsureOnlySupportedFields(new[] { "sampler", "sampler_arguments" }, "sample");
                // Because both keys are required here, the indexer read of sampler_arguments below
                // cannot throw KeyNotFoundException.
                sampleTransformation.EnsureRequiredFields(new[] { "sampler", "sampler_arguments" }, "sample");
                var sampler = sampleTransformation.GetString("sampler");
                // Random percent is the only sampler for now.
                if (sampler != "random_percent")
                {
                    throw new ArgumentException($"Sample with sampler '{sampler}' is not supported. Currently only 'random_percent' is supported.");
                }
                if(sampleTransformation["sampler_arguments"] is Dictionary<object, object> samplerArguments)
                {
                    samplerArguments.EnsureOnlySupportedFields(new[] { "seed", "probability", "probability_lower_bound" }, "sample_arguments");
                    samplerArguments.EnsureRequiredFields(new[] { "seed", "probability" }, "sample_arguments");
                    // seed and probability have no default and are required;
                    // probability_lower_bound defaults to 0. For example, {seed: 7, probability:
                    // 0.1} samples with lower bound 0.
                    var seed = samplerArguments.GetLong("seed", null, "sample_arguments");
                    var probability = samplerArguments.GetDouble("probability", null, "sample_arguments");
                    var lowerBound = samplerArguments.GetDouble("probability_lower_bound", 0, "sample_arguments");
                    var takeSample = new BlockArguments(TakeSampleBlock.Description.Type,
                        TakeSampleBlock.Description.GetValuesFor(new Dictionary<string, object>
                    {
                            {SharedSystemProperties.ProbabilityProperty.Name, probability},
                            {SharedSystemProperties.ProbabilityLowerBoundDescription.Name, lowerBound},
                            {SharedSystemProperties.SeedProperty.Name, seed}
                    }));

                    return dataflow.AddStep(takeSample);
                }

                // sampler_arguments was present but was not a mapping.
                throw new ArgumentException("Unsupported sampler_arguments for 'sample' transformation");
            }

            throw new ArgumentException("Unsupported arguments for 'sample' transformation");
        }

        /// <summary>
        /// Converts the list of type entries into one set-column-types block. ToArray validates
        /// every entry before the block is built, so the first bad entry throws and no step is
        /// added.
        /// </summary>
        private DataFlow AddSetColumnTypesBlock(DataFlow dataflow, object transformationValue)
        {
            if (transformationValue is List<object> columns)
            {
                var converted = columns.Select(entry => this.ToColumnConversionInfo(entry)).ToArray();
                // Each converted triple becomes one columnConversion record: the column selector,
                // the target field type and its type arguments.
                var setColumnTypesArgs = new Dictionary<string, object>
                {
                    {
                        "columnConversion",
                        converted.Select(
                            c => new Dictionary<string, object>
                            {
                                { SharedSystemProperties.ColumnProperty.Name, c.Item1},
                                { "typeProperty", c.Item2 },
                                { "typeArguments", c.Item3 }
                            })
                    }
                };

                var values =
                    SetColumnTypesBlock.Description.GetValuesFor(setColumnTypesArgs);

                var blockArgs = new BlockArguments(SetColumnTypesBlock.Description.Type, values);
                return dataflow.AddStep(blockArgs);
            }

            // Reached when the value is missing, a mapping or a scalar instead of a list.
            throw new ArgumentException("'convert_column_types' operation mush have a list of type arguments.");
        }

        /// <summary>
        /// Validates one {columns, column_type} entry and returns the selector, the target field
        /// type and that type's arguments.
        /// </summary>
        private (ColumnsSelector, FieldType, object) ToColumnConversionInfo(object entry)
        {
            if (entry is Dictionary<object, object> conversionArguments)
            {
                conversionArguments.EnsureOnlySupportedFields(new[] { "columns", "column_type" }, "convert_column_types");
                conversionArguments.EnsureRequiredFields(new[] { "columns", "column_type" }, "convert_column_types");
                var columns = conversionArguments["columns"];
                var targetType = conversionArguments["column_type"];
                // Any selector syntax is parsed first, but only a selector of type SingleColumn is
                // accepted afterwards.
                var selection = this.GetColumnSelector(columns, "convert_column_types");
                if (selection.Type != ColumnsSelectorType.SingleColumn)
                {
                    throw new ArgumentException("'convert_column_types' only supports single column selectors.");
                }

                // The selected column name is passed only so that error messages can name the
                // offending column.
                var (targetColumnType, arguments) = this.GetTargetTypeAndArguments(targetType, selection.GetSelectedColumn());
                return (selection, targetColumnType, arguments);
            }

            throw new ArgumentException("'convert_column_types' entries must have 'columns' and 'column_type' properties.");
        }

        /// <summary>
        /// Maps a column_type value, either a bare type name or a mapping with one key and
        /// arguments, to an engine field type and optional arguments.
        /// </summary>
        private (FieldType, object) GetTargetTypeAndArguments(object targetTypeEntry, string column)
        {
            if (targetTypeEntry is string targetTypeName)
            {
                switch (targetTypeName)
                {
                    case "string":
                        return (FieldType.String, null);
                    case "boolean":
                        return (FieldType.Boolean, null);

                    // "float" maps to Decimal with no decimal mark, and "int" maps to Integer.
                    case "float":
                        return (FieldType.Decimal, null);
                    case "int":
                        return (FieldType.Integer, null);
                    case "stream_info":
                        // stream_info carries the constructor's workspace coordinates and escaped
                        // set to false as the type arguments.
                        return (FieldType.Stream, new Dictionary<string, object>
                        {
                            { "subscription", this.SubscriptionId },
                            { "resourceGroup", this.ResourceGroup },
                            { "workspaceName", this.WorkspaceId },
                            { "escaped", false }
                        });
                    default:
                        throw new ArgumentException($"'convert_column_types' unsupported column_type: '{targetTypeName}' for column '{column}'.");
                }
            }

            if (targetTypeEntry is Dictionary<object, object> targetType)
            {
                // The key count is checked before the allowed-key check, so {datetime: ...,
                // boolean: ...} fails with a count of 2.
                if (targetType.Keys.Count != 1)
                {
                    throw new ArgumentException($"'convert_column_types' only single targetType is supported. Found {targetType.Keys.Count} for column '{column}'.");
                }

                targetType.EnsureOnlySupportedFields(new[] { "datetime", "boolean", "float_with_decimal_mark" }, "column_type");
                var entry = targetType.Keys.First().ToString();
                switch (entry)
                {
                    case "datetime":
                        // The datetime arguments must be a mapping that holds formats;
                        // date_constant is optional.
                        if (targetType["datetime"] is Dictionary<object, object> dateTimeArgs)
                        {
                            var arguments = new Dictionary<string, object>();
                            dateTimeArgs.EnsureOnlySupportedFields(new[] { "formats", "date_constant" }, $"{column}->column_type->datetime");
                            dateTimeArgs.EnsureRequiredFields(new[] { "formats" }, $"{column}->column_type->datetime");
                            List<string> formats;
                            // 'formats' is a list or a single format string.
                            if (dateTimeArgs["formats"] is List<object> formatsList)
                            {
                                // List items pass through ToString, so a numeric YAML item becomes
                                // its text form.
                                formats = formatsList.Select(f => f.ToString()).ToList();
                                arguments["dateTimeFormats"] = formats;
                            }
                            else if (dateTimeArgs["formats"] is string item)
                            {
                                formats = new List<string> { item };
                                arguments["dateTimeFormats"] = formats;
                            }
                            else
                            {
                                throw new ArgumentException($"'convert_column_types' expected a single or a list of formats. Column '{column}'.");
                            }

                            // date_constant is added only when it is a non-empty string; null and
                            // other types are left out.
                            if (dateTimeArgs.TryGetValue("date_constant", out var dateConstant))
                            {
                                if (dateConstant is string dateConstantValue && !string.IsNullOrEmpty(dateConstantValue))
                                {
                                    arguments["dateConstant"] = dateConstantValue;
                                }
                            }

                            return (FieldType.Date, arguments);
                        }
                        else
                        {
                            throw new ArgumentException("'convert_column_types' datetime column_type must have formats property");
                        }
                    
                    case "boolean":
                        // boolean is an allowed key only so that it can be rejected with a
                        // specific message.
                        throw new ArgumentException($"'convert_column_types' custom boolean arguments are not supported. Column '{column}'.");
                    case "float_with_decimal_mark":
                        if (targetType["float_with_decimal_mark"] is string decimalMarkValue)
                        {
                            // Only a dot or a comma is accepted; for example
                            // {float_with_decimal_mark: ","} gives Decimal with decimalMark ",".
                            if (decimalMarkValue == "." || decimalMarkValue == ",")
                            {
                                return (FieldType.Decimal, new Dictionary<string, object>
                                {
                                    { "decimalMark", decimalMarkValue }
                                });
                            }

                            throw new ArgumentException($"'convert_column_types' float_with_decimal_mark must be '.' or ','. Column '{column}'.");
                        }

                        throw new ArgumentException($"'convert_column_types' float_with_decimal_mark must be a string value. Column '{column}'.");
                    default:
                        throw new ArgumentException($"'convert_column_types' invalid column_type '{entry}'. Column '{column}'.");
                }
            }

            // Reached when column_type is neither a string nor a mapping, for example a list.
            throw new ArgumentException($"'convert_column_types' float_with_decimal_mark must be a string value. Column '{column}'.");
        }

        /// <summary>
        /// Adds a delimited-file parser. The value of the read_delimited key may be null, which
        /// means defaults, or a mapping of options; any other value is rejected.
        /// </summary>
        private static DataFlow AddParseDelimitedBlock(
            DataFlow dataflow,
            string name,
            Dictionary<object, object> transformationEntry)
        {
            // A null value, as in "read_delimited:" with nothing after it, adds a parser whose
            // only explicit setting is the header mode, and returns immediately.
            if (transformationEntry[name] == null)
            {
                dataflow = dataflow.AddStep(
                    new BlockArguments(ParseDelimitedBlock.Description.Type,
                        ParseDelimitedBlock.Description.GetValuesFor(new Dictionary<string, object>
                        {
                            {
                                SharedSystemProperties.ColumnHeadersModeProperty.Name,
                                PromoteHeadersMode.AllFilesSameHeaders
                            }
                        })));

                return dataflow;
            }

            if (transformationEntry[name] is Dictionary<object, object> readDelimited)
            {
                // Only these option keys are allowed; InferColumnTypes is read further below.
                readDelimited.EnsureOnlySupportedFields(new[]
                {
                    "include_path_column",
                    "encoding",
                    "delimiter",
                    "path_column",
                    "support_multi_line",
                    "empty_as_string",
                    "header",
                    "partition_size",
                    InferColumnTypes,
                }, "read_delimited transformation");

                var includePathColumn = readDelimited.GetBool("include_path_column", false, "read_delimited");
                var fileEncodingString = readDelimited.GetString("encoding", "utf8", "read_delimited");
                // Upper-cased before a case-sensitive enum parse, exactly as for read_json_lines.
                if (!Enum.TryParse(fileEncodingString.ToUpper(), out FileEncoding fileEncoding))
                {
                    throw new ArgumentException($"read_delimited 'encoding' property value is not supported: {fileEncodingString}");
                }

                var delimiter = readDelimited.GetString("delimiter", ",", "read_delimited");
                // Exactly one character is allowed: "|" passes, while "||" or an empty delimiter
                // throw. Only that character is passed on to the block.
                if (delimiter.Length != 1)
                {
                    throw new ArgumentException("'read_delimited' 'delimiter' property should be a single character.");
                }

                var pathColumn = readDelimited.GetString("path_column", "Path", "read_delimited");
                if (pathColumn != "Path")
                {
                    throw new ArgumentException("read_delimited 'path_column' value must be 'Path'.");
                }

                var quotedLineBreaks = readDelimited.GetBool("support_multi_line", false, "read_delimited");
                var emptyAsString = readDelimited.GetBool("empty_as_string", false, "read_delimited");
                // Without a header key, every file is assumed to share the same header row.
                PromoteHeadersMode headers = PromoteHeadersMode.AllFilesSameHeaders;
                var partitionSize = readDelimited.GetLong("partition_size", (long)SharedSystemProperties.PartitionSizeProperty.DefaultValue, "read_delimited");

                // An explicit null header is treated the same as an absent one.
                if (readDelimited.TryGetValue("header", out var headerValue) && headerValue != null)
                {
                    switch (headerValue.ToString())
                    {
                        case "from_first_file":
                            headers = PromoteHeadersMode.FromFirstFile;
                            break;
                        case "all_files_different_headers":
                            headers = PromoteHeadersMode.AllFilesDifferentHeaders;
                            break;
                        case "all_files_same_headers":
                            headers = PromoteHeadersMode.AllFilesSameHeaders;
                            break;
                        case "no_header":
                            headers = PromoteHeadersMode.NoHeaders;
                            break;
                        default:
                            // Boolean fallback: bool.TryParse ignores case, so "True" selects
                            // AllFilesSameHeaders and "false" selects NoHeaders; any other text
                            // throws.
                            if (bool.TryParse(headerValue.ToString(), out var flag))
                            {
                                headers = flag ? PromoteHeadersMode.AllFilesSameHeaders : PromoteHeadersMode.NoHeaders;
                            }
                            else
                            {
                                throw new ArgumentException($"read_delimited 'header' property value is not supported: {headerValue}");
                            }
                            break;
                    }
                }

                // skipRows is fixed at 0, so row skipping is done only through a separate skip
                // transformation.
                dataflow = dataflow.AddStep(new BlockArguments(ParseDelimitedBlock.Description.Type,
                    ParseDelimitedBlock.Description.GetValuesFor(new Dictionary<string, object>
                    {
                        { "separator", delimiter[0] },
                        { "fileEncoding", fileEncoding },
                        { "handleQuotedLineBreaks", quotedLineBreaks },
                        { SharedSystemProperties.ColumnHeadersModeProperty.Name, headers},
                        { "emptyAsString", emptyAsString},
                        { "skipRows", 0 },
                        { SharedSystemProperties.PartitionSizeProperty.Name, partitionSize},
                    })));

                if (!includePathColumn)
                {
                    dataflow = dataflow.DropColumns("Path");
                }

                // Defaults to true when the option is absent.
                var readDelimitedInferColumnTypes = readDelimited.GetBool(InferColumnTypes, true, InferColumnTypes);

                if (dataflow.Activity.Meta == null)
                {
                    dataflow.Activity.Meta = new Dictionary<string, string>();
                }

                // bool.ToString writes "True" or "False". Add throws if an earlier delimited
                // reader in the same document already set this key.
                dataflow.Activity.Meta.Add(InferColumnTypes, readDelimitedInferColumnTypes.ToString());

            }
            else
            {
                // Reached for a value that is neither null nor a mapping, such as a plain string.
                throw new ArgumentException(
                    $"Invalid 'read_delimited' format : {transformationEntry[name]}, {transformationEntry[name].GetType()}");
            }
            return dataflow;
        }

        /// <summary>
        /// Builds a column selector from one of three YAML shapes: a pattern string, a list of
        /// names, or a regex mapping with optional ignore_case and invert flags.
        /// </summary>
        private ColumnsSelector GetColumnSelector(object columnInfo, string transformationName)
        {
            switch (columnInfo)
            {
                case string columnSelectorPattern:
                    return ColumnsSelector.Create(columnSelectorPattern);
                case List<object> list:
                    // Each list item passes through ToString; for example [a, b] selects the
                    // columns a and b.
                    return ColumnsSelector.Create(list.Select(c=>c.ToString()));
                case Dictionary<object, object> singleColumn:
                    singleColumn.EnsureOnlySupportedFields(
                        new[] { "pattern", "ignore_case", "invert", "selector" },
                        $"column_selector in '{transformationName}'");

                    // pattern must be present and non-null; both flags default to false.
                    if (!singleColumn.TryGetValue("pattern", out var pattern) || pattern == null)
                    {
                        throw new ArgumentException("Column selector pattern property is required.");
                    }

                    var ignoreCase = singleColumn.GetBool("ignore_case", false, "column_selector");

                    var inverted = singleColumn.GetBool("invert", false, "column_selector");

                    // The selector key is optional. When it is present, even with a null value, it
                    // must equal "name_regex".
                    if (singleColumn.TryGetValue("selector", out var selector))
                    {
                        if (selector?.ToString() != "name_regex")
                        {
                            throw new ArgumentException($"column_selector 'selector' property value has to be 'name_regex'. " +
                                                        $"Got '{selector}' instead.");
                        }
                    }

                    // The pattern passes through ToString, so a numeric YAML pattern becomes its
                    // text.
                    return ColumnsSelector.Create(ignoreCase, pattern.ToString(), true, false, inverted);
                default:
                    // A null value, a number or a boolean ends here.
                    throw new ArgumentException(
                        $"Invalid column selector : {columnInfo}, {columnInfo?.GetType()}");
            }
        }

        /// <summary>
        /// Builds the initial source step from either the path list or, when there are no paths,
        /// the query source.
        /// </summary>
        private DataFlow ProcessSources(DataFlow dataflow, RsDataflow document)
        {
            var paths = document.Paths;

            if (paths != null)
            {
                // Each path item is a mapping from path type to value, and the items are flattened
                // in order; for example [{file: a}, {folder: b}] yields two pairs.
                var pathentryTuples =
                    paths.SelectMany(item => item.ToArray()).Select(i => (i.Key, i.Value));

                if (pathentryTuples == null || !pathentryTuples.Any())
                {
                    throw new ArgumentException("Source paths can't be empty.");
                }

                // ToList evaluates each pair once, so each path is resolved and parsed here and a
                // bad path throws before any step is built.
                var datastoreParamsSet = pathentryTuples
                    .Select(element => GetDatastoreNameAndPath(element.Key, element.Value))
                    .ToList();

                // Counts paths by their normalized protocol. Substring replacement folds the
                // secure schemes into their plain forms, so one wasbs path and one wasb path count
                // as the single type "wasb".
                var pathTypes = datastoreParamsSet.Aggregate(new Dictionary<string, int>(),
                    (acc, tuple) =>
                    {

                        var protocol = tuple.Item1.Replace("wasbs", "wasb")
                            .Replace("abfss", "abfs")
                            .Replace("https", "http");

                        if (acc.ContainsKey(protocol))
                            acc[protocol] += 1;
                        else
                            acc[protocol] = 1;

                        return acc;
                    });

                // Mixed kinds are rejected; for example a wasb path plus an abfs path gives two
                // keys.
                if (pathTypes.Keys.Count != 1)
                {
                    throw new ArgumentException($"Only single source type is supported. " +
                                                $"Found '{string.Join(", ", pathTypes.Keys)}' instead.");
                }

                var sourceProtocol = pathTypes.Keys.First();

                switch (sourceProtocol)
                {
                    case AzureMLUrlPrefix:
                        // Item4 to Item6 are subscription, resource group and workspace, and Item2
                        // and Item3 are datastore name and path. The resulting flow replaces the
                        // initial one instead of extending it.
                        dataflow = DataFlow.GetFiles(datastoreParamsSet
                        .Select(d => new DatastoreValue(d.Item4, d.Item5, d.Item6, d.Item2, d.Item3)).ToList());
                        
                        break;
                    case "DatastoreStreamInfo":
                        // The eighth tuple item is reached through Rest.Item1, because ValueTuple
                        // stores items beyond the seventh in Rest.
                        var createDatasetBlock = new BlockArguments(CreateDatasetBlock.Description.Type,
                            CreateDatasetBlock.Description.GetValuesFor(new Dictionary<string, object>{
                                    {"streamInfos", datastoreParamsSet.Select(p=>p.Rest.Item1)}
                        }));



                        dataflow = dataflow.AddStep(createDatasetBlock);
                        break;
                    case "StreamInfo":
                        // Stream-info entries whose handler is not AmlDatastore are rejected here.
                        throw new ArgumentException("Can't create v1 asset wiht non-datastore stream infos.");
                    default:
                        {
                            // Any other scheme: each path's full URI text (Item7) is classified
                            // into a target and resource details.
                            var paths2 = datastoreParamsSet.Select(
                                d =>
                                {
                                    var result = DatasourceFromString(d.Item7);
                                    return (result.Item1, result.Item2);
                                }
                            ).ToList();

                            var dataSourceTargets = new HashSet<DataSourceTarget>(paths2.Select(x => x.Item1));

                            // For example, one adl path whose host contains ".azuredatalakestore"
                            // and one that does not become AzureDataLake and Local, which is two
                            // targets.
                            if (dataSourceTargets.Count > 1)
                            {
                                throw new ArgumentException("Can't mix different schemed uri paths");
                            }

                            // ElementAt(0) always finds an element, because an empty path list was
                            // rejected earlier.
                            var data = new DataSourcePropertyValue(dataSourceTargets.ElementAt(0),
                                paths2.Select(p => p.Item2));

                            var getFilesArgs = new BlockArguments(GetFilesBlock.Description.Type,
                                GetFilesBlock.Description.GetValuesFor(new Dictionary<string, object> {
                                    {"path", data}
                                }));
                            dataflow = dataflow.AddStep(getFilesArgs);
                        }
                        break;
                }
            }
            else
            {
                // Query branch: the handler name must be exactly "amldatastore", with matching
                // case.
                var handler = document.QuerySource.Handler;
                if (handler != "amldatastore")
                {
                    throw new ArgumentException($"Only 'amldatastore' handler is supported, got {handler}.");
                }

                var query = document.QuerySource.Query;
                // Stays null unless query_timeout is given.
                long? queryTimeout = null;
                if (document.QuerySource.HandlerArguments != null)
                {
                    if (document.QuerySource.HandlerArguments.TryGetValue("query_timeout", out var timeout))
                    {
                        // The value is parsed from its ToString text, so 30 and "30" are both
                        // accepted, while "30s" throws.
                        if (long.TryParse(timeout.ToString(), out var t))
                            queryTimeout = t;
                        else
                        {
                            throw new ArgumentException($"'query_timeout' value must be an integer, got '{timeout}'.");
                        }
                    }

                    // This check runs after the timeout parse, so a bad timeout value is reported
                    // before an unknown extra key.
                    if (document.QuerySource.HandlerArguments.Keys.Any(key => key?.ToString() != "query_timeout"))
                    {
                        throw new ArgumentException("Only 'query_timeout' 'handler_argument' is supported.");
                    }
                }

                // The connection must be a datastore name string. The query text is passed as the
                // "path" value.
                if (document.QuerySource.Connection is string datastoreName)
                {
                    // The datastore reference combines the constructor coordinates with the
                    // datastore name; queryTimeout may be null.
                    dataflow = dataflow.AddStep(new BlockArguments(
                        ReadDatastoreSqlBlock.Description.Type,
                        ReadDatastoreSqlBlock.Description.GetValuesFor(new Dictionary<string, object>
                        {
                            {"datastore",  new Dictionary<string, object>
                            {
                                {"subscription", this.SubscriptionId},
                                {"resourceGroup", this.ResourceGroup},
                                {"workspaceName", this.WorkspaceId},
                                {"datastoreName", datastoreName},
                                {"path", query}
                            }},
                            {"queryTimeout", queryTimeout},
                        })));
                }
                else
                {
                    // Reached when connection is a mapping or any other value that is not a
                    // string.
                    throw new ArgumentException("Only AzureML datastore name is supported as 'connection'.");
                }
            }

            return dataflow;
        }

        /// <summary>
        /// Parses one (type, value) path pair into a tuple of source kind, datastore name, path,
        /// subscription, resource group, workspace, full URI and stream-info mapping. Slots that do
        /// not apply are null.
        /// </summary>
        private (string, string, string, string, string, string, string, Dictionary<string, object>)
            GetDatastoreNameAndPath(string type, object value)
        {
            if (!SupportedPathTypes.Any(s => type.Contains(s)))
            {
                throw new NotSupportedException("Unsupported file source type " + type);
            }

            // Only the exact type "file" with a mapping value produces a stream-info entry. The
            // dictionary indexer throws KeyNotFoundException when handler or resourceidentifier is
            // missing.
            if (type == "file" && value is Dictionary<object, object> pathValue)
            {
                var fileTupleNonQualified = new Dictionary<string, object>
                {
                    { "handler", pathValue["handler"] },
                    { "resourceidentifier", pathValue["resourceidentifier"] }
                };


                // arguments is copied only when it is a non-empty mapping, and its keys are
                // converted to strings.
                if (pathValue.TryGetValue("arguments", out var arguments))
                {
                    if (arguments is Dictionary<object, object> args && args.Keys.Count > 0)
                    {

                        var actualArgs = args.ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value);
                        fileTupleNonQualified["arguments"] = actualArgs;
                    }
                }

                // A handler of exactly "AmlDatastore" marks a datastore stream info; any other
                // handler becomes "StreamInfo", which ProcessSources rejects.
                return (fileTupleNonQualified["handler"].ToString() == "AmlDatastore" ? "DatastoreStreamInfo" : "StreamInfo",
                    null, null, null, null, null, null, fileTupleNonQualified);
            }

            if (!(value is string))
            {
                throw new NotSupportedException("value for " + type +
                                                " wasn't a string, " + value?.GetType().FullName);
            }

            // Null, empty and whitespace-only path strings are rejected.
            if (string.IsNullOrWhiteSpace(value as string))
            {
                throw new NotSupportedException("Path value can't be null or empty");
            }

            // Relative paths are resolved against BasePath before URI parsing.
            var formattedValue = this.ConvertRelativePathToAbsolutePath(value as string);

            return GetDatastoreNameAndPathFromUrl(formattedValue);
        }

        /// <summary>
        /// The long form is tried first, then the short form. For a short form whose tail is
        /// "datastores/ds1/paths/data/a.csv", the datastore is "ds1" and the path is "data/a.csv",
        /// and the workspace coordinates come from the constructor.
        /// </summary>
        private (string, string, string, string, string, string, string, Dictionary<string, object>)
            GetDatastoreNameAndPathFromUrl(string uriPath)
        {
            // The prefix test is case-sensitive, so an upper-cased scheme skips datastore parsing
            // and goes on to general URI parsing.
            if (uriPath.StartsWith(AzureMLUrlPrefix))
            {
                var longFormMatch = LongFormDatastoreUriRegex.Match(uriPath);
                if (longFormMatch.Success)
                {
                    return (AzureMLUrlPrefix,
                        longFormMatch.Groups["datastore"].Value,
                        longFormMatch.Groups["filePath"].Value,
                        longFormMatch.Groups["subscription"].Value,
                        longFormMatch.Groups["resourcegroup"].Value,
                        longFormMatch.Groups["workspace"].Value,
                        null,
                        null);
                }

                var shortFormMatch = ShortFormDatastoreUriRegex.Match(uriPath);
                if (shortFormMatch.Success)
                {
                    return (AzureMLUrlPrefix,
                        shortFormMatch.Groups["datastore"].Value,
                        shortFormMatch.Groups["filePath"].Value,
                        this.SubscriptionId,
                        this.ResourceGroup,
                        this.WorkspaceId,
                        null,
                        null);
                }

                // The prefix matched but neither pattern did, for example because the datastore
                // segment is missing.
                throw new ArgumentException("uri path is not a valid datastore uri path");
            }

            if (Uri.TryCreate(uriPath, UriKind.Absolute, out var uri))
            {
                return (uri.Scheme, null, null, null, null, null, uriPath, null);
            }

            // Reached by strings that are not absolute URIs, such as a relative path left
            // unresolved because BasePath is empty.
            throw new NotSupportedException("Failed to create uri");

        }

        /// <summary>
        /// Example: with BasePath "base/dir", "./data/a.csv" becomes "base/dir/data/a.csv".
        /// Absolute paths, and all paths when BasePath is empty, are returned unchanged.
        /// </summary>
        private string ConvertRelativePathToAbsolutePath(string path)
        {
            if (this.IsRelativePath(path))
            {
                if (!string.IsNullOrEmpty(this.BasePath))
                {
                    // Leading "./", ".\", "/" and "\" runs are stripped repeatedly, but "../" is
                    // kept. Backslashes anywhere in the joined result, including in BasePath,
                    // become forward slashes.
                    return System.IO.Path.Join(this.BasePath, Regex.Replace(path, @"^(\.?[/\\])+", string.Empty)).Replace('\\', '/');
                }
            }
            return path;
        }

        private bool IsRelativePath(string path)
        {
            var protocols = new[] { "http://", "https://", "wasb://", "wasbs://", "adl://", "abfs://", "abfss://", "azureml://" };

            // A path counts as relative unless it starts with "/" or with one of these scheme
            // prefixes, compared ignoring case.
            return !path.StartsWith("/") && !protocols.Any(prefix => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Classifies a full URI by ordered, case-insensitive prefix tests: blob, then Data Lake,
        /// then ADLS Gen2, then HTTP. Anything else, including an adl path whose host lacks
        /// ".azuredatalakestore", is treated as Local.
        /// </summary>
        private static (DataSourceTarget, ResourceDetails) DatasourceFromString(string path)
        {
            string dataLakePattern =  "azuredatalakestore";
            string azureBlob = "^wasbs?://";
            // Matches only when the host part ends its first dotted run with
            // ".azuredatalakestore", directly after the adl scheme.
            string azureDatalake = $"^adl://[^/]+\\.{dataLakePattern}";
            string adlsGen2 = "^abfss?://";
            string http = "^https?://";

            if (Regex.IsMatch(path, azureBlob, RegexOptions.IgnoreCase))
            {
                return (
                    DataSourceTarget.AzureBlob,
                    new AzureBlobResourceDetails(path)
                    );
            }
            else if (Regex.IsMatch(path, azureDatalake, RegexOptions.IgnoreCase))
            {
                return (DataSourceTarget.AzureDataLake,
                    new AzureDataLakeResourceDetails(path));
            }
            else if (Regex.IsMatch(path, adlsGen2, RegexOptions.IgnoreCase))
            {
                return (DataSourceTarget.ADLSGen2, new ADLSGen2ResourceDetails(path));
            }
            else if (Regex.IsMatch(path, http, RegexOptions.IgnoreCase))
            {
                return (DataSourceTarget.Http, new HttpResourceDetails(path));
            }
            else
            {
                return (DataSourceTarget.Local, new LocalResourceDetails(path));
            }
        }
    }
}
