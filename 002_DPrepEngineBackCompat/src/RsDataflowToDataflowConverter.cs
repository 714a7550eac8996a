/*
 * Turns a YAML dataflow description into an engine DataFlow. Convert deserializes the YAML with
 * underscored property names. When the metadata carries a dprepJson entry, it returns that
 * serialized dataflow directly. Otherwise it validates the document, builds the source step
 * through ProcessSources and then appends one or more steps per entry through
 * ProcessTransformations. A source is either a list of file paths, split into AzureML datastore
 * URIs and other scheme URIs, or a SQL query against a named datastore. Unsupported
 * transformations, arguments and values raise ArgumentException or NotSupportedException.
 */
using Microsoft.DataPrep.Common;
using Microsoft.DPrep.Engine;
using Microsoft.DPrep.Engine.Blocks;
using Microsoft.DPrep.Engine.PropertiesSystem;
using Microsoft.DPrep.Integration.AzureML.Blocks;
using Microsoft.DPrep.SharedLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace DPrep.Engine.BackCompat
{
    /// <summary>
    /// Holds the workspace context given to the constructor. It is used for short-form datastore
    /// URIs, for stream_info column conversions and for the SQL datastore reference, so one
    /// instance serves documents of a single workspace. Convert keeps no state between calls apart
    /// from these four values.
    /// </summary>
    public class RsDataflowToDataflowConverter
    {
        /// <summary>
        /// Matched as substrings of each path key in GetDatastoreNameAndPath, so any key containing
        /// one of these words, such as "file" or "folder", is accepted.
        /// </summary>
        private static readonly List<string> SupportedPathTypes = new List<string>{"file", "folder", "pattern"};
        /// <summary>
        /// Only lower-case letters, digits, underscores and hyphens match the IDs, and the
        /// datastore name may not contain a hyphen; no IgnoreCase option is set. The paths/ part is
        /// optional, and when it is absent the filePath group value is empty.
        /// </summary>
        private static readonly Regex LongFormDatastoreUriRegex = new Regex("^azureml://subscriptions/(?<subscription>[a-z0-9_-]+)/resourcegroups/(?<resourcegroup>[a-z0-9_-]+)/workspaces/(?<workspace>[a-z0-9_-]+)/datastores/(?<datastore>[a-z0-9_]+)/(paths/(?<filePath>.*))?");
        private static readonly Regex ShortFormDatastoreUriRegex = new Regex("^azureml://datastores/(?<datastore>[a-z0-9_]+)/(paths/(?<filePath>.*))?");

        /// <summary>
        /// Metadata key whose value, when present, is returned as the whole dataflow and bypasses
        /// all YAML processing.
        /// </summary>
        private const string DprepJson = "dprepJson";
        /// <summary>
        /// Used both as the read_delimited argument name and as the key written into the activity
        /// metadata.
        /// </summary>
        private const string InferColumnTypes = "infer_column_types";
        /// <summary>
        /// Serves two purposes: the prefix tested on path strings, and the marker placed in the
        /// first tuple element to tag datastore paths.
        /// </summary>
        private const string AzureMLUrlPrefix = "azureml";

        private string SubscriptionId { get; }
        private string WorkspaceId { get; }
        private string ResourceGroup { get; }
        /// <summary>
        /// When null or empty, "./" paths are passed on unchanged instead of being joined to a base
        /// directory.
        /// </summary>
        private string BasePath { get; }

        /// <summary>
        /// No argument is validated here. Null workspace values only surface later as null entries
        /// in the blocks that use them.
        /// </summary>
        public RsDataflowToDataflowConverter(
            string subscriptionId,
            string workspaceId,
            string resourceGroup,
            string basePath = null)
        {
            SubscriptionId = subscriptionId;
            WorkspaceId = workspaceId;
            ResourceGroup = resourceGroup;
            BasePath = basePath;
        }

        /// <summary>
        /// The order of the two Process calls matters, because every transformation step reads the
        /// rows produced by the source step.
        /// </summary>
        public DataFlow Convert(string source)
        {
            var input = new StringReader(source);
            // UnderscoredNamingConvention maps YAML keys such as query_source or handler_arguments
            // onto the PascalCase properties of RsDataflow.
            var deserializer = new DeserializerBuilder().WithNamingConvention(UnderscoredNamingConvention.Instance).Build();
            var document = deserializer.Deserialize<RsDataflow>(input);

            // Checked before EnsureValid, so a document that carries dprepJson is never validated,
            // and its paths and transformations are ignored.
            if (document.Metadata != null && document.Metadata.TryGetValue(DprepJson, out var dprepJson))
            {
                return DataFlow.FromDPrepJSONString(dprepJson);
            }

            // Starts from an empty dataflow. ProcessSources either adds a step to it or replaces
            // it outright.
            var dataflow = new DataFlow(null);
            document.EnsureValid();
            dataflow = ProcessSources(dataflow, document);
            dataflow = ProcessTransformations(dataflow, document);
            return dataflow;
        }

        /// <summary>
        /// Walks the entries in document order, and each entry appends one or more steps to the
        /// dataflow it receives. A bare string entry takes the no-argument form of a step. A
        /// single-key map entry takes the form with arguments. An entry of any other type matches
        /// neither check and is passed over.
        /// </summary>
        private DataFlow ProcessTransformations(DataFlow dataflow, RsDataflow document)
        {
            if (document.Transformations == null || document.Transformations.Count == 0)
            {
                return dataflow;
            }

            foreach (var transformationEntry in document.Transformations)
            {
                if (transformationEntry is string transformationName)
                {
                    switch (transformationName)
                    {
                        // standalone transformations with no arguments
                        case "promote_headers":
                        {
                            // Only the map form with the value from_first_file is accepted further
                            // below, so the bare name is rejected outright.
                            throw new ArgumentException("Simple promote_headers transformation is not supported. Only from_first_file mode is currently supported as standalone transformation, for other modes use `read_delimited`.");
                        }
                        case "read_delimited":
                        {
                            // PromoteHeadersMode.All is the same mode that the header value
                            // all_files_same_headers selects in AddParseDelimitedBlock. Every
                            // other parser property keeps the default from GetValuesFor.
                            dataflow = dataflow.AddStep(new BlockArguments(ParseDelimitedBlock.Description.Type, ParseDelimitedBlock.Description.GetValuesFor(new Dictionary<string, object>
                            {
                                { SharedSystemProperties.ColumnHeadersModeProperty.Name, PromoteHeadersMode.All }
                            }), null));
                            // Dropping Path matches the include_path_column default of false used
                            // by the map forms.
                            dataflow = dataflow.DropColumns("Path");
                            if (dataflow.Activity.Meta == null)
                            {
                                dataflow.Activity.Meta = new Dictionary<string, string>();
                            }

                            // The literal "true" matches the infer_column_types default of true in
                            // the map form.
                            dataflow.Activity.Meta.Add(InferColumnTypes, "true");
                            break;
                        }
                        case "read_parquet":
                        {
                            dataflow = dataflow.AddStep(new BlockArguments(ReadParquetFileBlock.Description.Type, ReadParquetFileBlock.Description.GetValuesFor(new Dictionary<string, object>()), null));
                            dataflow = dataflow.DropColumns("Path");
                            break;
                        }
                        case "read_json_lines":
                        {
                            dataflow = dataflow.AddStep(new BlockArguments(ParseJsonLinesBlock.Description.Type, ParseJsonLinesBlock.Description.GetValuesFor(new Dictionary<string, object>()), null));
                            dataflow = dataflow.DropColumns("Path");
                            break;
                        }

                        default:
                            throw new ArgumentException("Transformation not supported: " + transformationName);
                    }
                }

                if (transformationEntry is Dictionary<object, object> transformation)
                {
                    // Single throws InvalidOperationException unless the map has exactly one key,
                    // so an entry like {skip: 1, take: 2} is rejected here.
                    var (name, value) = transformation.Select(kvp => (kvp.Key.ToString(), kvp.Value)).Single();
                    switch (name)
                    {
                        case "skip":
                            {
                                // A null value becomes an empty string, which fails TryParse and
                                // is reported as an invalid count. For example, "skip: 0" is
                                // accepted, while "skip: -1" or "skip: abc" throws.
                                var stringValue = value?.ToString() ?? String.Empty;
                                if (long.TryParse(stringValue, out var rows) && rows >= 0)
                                {
                                    dataflow = dataflow.Skip(rows);
                                }
                                else
                                {
                                    throw new ArgumentException("Skip row count should be a non-negative long.");
                                }
                            }
                            break;
                        case "take":
                            {
                                var stringValue = value?.ToString() ?? String.Empty;
                                // Unlike skip, zero is refused here: "take: 0" throws and "take:
                                // 5" keeps the first five rows.
                                if (long.TryParse(stringValue, out var rows) && rows > 0)
                                {
                                    dataflow = dataflow.Take(rows);
                                }
                                else
                                {
                                    throw new ArgumentException("Take row count should be a postive long.");
                                }
                            }
                            break;

                        // transformations with properties
                        case "promote_headers":
                            {
                                var stringValue = value?.ToString() ?? String.Empty;
                                switch (stringValue)
                                {
                                    case "from_first_file":
                                        // PromoteHeaders is called without arguments;
                                        // from_first_file is the only mode this standalone form
                                        // maps.
                                        dataflow = dataflow.PromoteHeaders();
                                        break;
                                    default:
                                        throw new ArgumentException($"PromoteHeaders mode '{stringValue}' is not supported. Only 'from_first_file' mode is currently supported as standalone transformation, for other modes use `read_delimited`.");
                                }
                            }
                            break;
                        case "read_delimited": // action. args entry can be null.
                            {
                                // The whole single-key map is passed along with its key, and
                                // AddParseDelimitedBlock looks the arguments up as
                                // transformation[name]. That lookup lets a null value be told
                                // apart from a map.
                                dataflow = AddParseDelimitedBlock(dataflow, name, transformation);
                            }
                            break;
                        case "read_parquet": // action. value should be a map.
                            {
                                if (value is Dictionary<object, object> arguments)
                                {
                                    // Field names outside these two are rejected before any value
                                    // is read.
                                    arguments.EnsureOnlySupportedFields(new[] { "path_column", "include_path_column" }, "read_parquet");

                                    // Only the column name "Path" is accepted, because the same
                                    // fixed name is dropped below.
                                    var pathColumn = arguments.GetString("path_column", "Path", "read_parquet");
                                    if (pathColumn != "Path")
                                    {
                                        throw new ArgumentException("read_parquet 'path_column' value must be 'Path'.");
                                    }
                                    var includePathColumn = arguments.GetBool("include_path_column", false, "read_parquet");
                                    // The parquet reader gets no properties, so only the Path
                                    // handling differs from the bare string form.
                                    dataflow = dataflow.AddStep(new BlockArguments(ReadParquetFileBlock.Description.Type, ReadParquetFileBlock.Description.GetValuesFor(new Dictionary<string, object>()), null));
                                    if (!includePathColumn)
                                    {
                                        dataflow = dataflow.DropColumns("Path");
                                    }
                                    break;
                                }
                                else
                                {
                                    // A null value, as in "read_parquet:" with nothing after it,
                                    // also ends here; the bare string entry is the no-argument
                                    // form.
                                    throw new ArgumentException($"Invalid 'read_parquet' format : {value ?? "(null)"}, {value?.GetType().Name}");
                                }
                            }
                        case "read_json_lines": // action. value should be a map.
                            {
                                if (value is Dictionary<object, object> arguments)
                                {
                                    arguments.EnsureOnlySupportedFields(new[] { "path_column",
                                        "include_path_column",
                                        "encoding",
                                        "invalid_lines" }, "read_json_lines transformation");

                                    var pathColumn = arguments.GetString("path_column", "Path", "read_json_lines");
                                    if (pathColumn != "Path")
                                    {
                                        throw new ArgumentException("read_json_lines 'path_column' value must be 'Path'.");
                                    }
                                    var includePathColumn = arguments.GetBool("include_path_column", false, "read_json_lines");

                                    var encodingString = arguments.GetString("encoding", "utf8", "read_json_lines");
                                    // The value is upper-cased because this TryParse overload
                                    // compares names case-sensitively. This lets the lower-case
                                    // default utf8 reach a FileEncoding member written in upper
                                    // case.
                                    if (!Enum.TryParse(encodingString.ToUpper(), out FileEncoding fileEncoding))
                                    {
                                        throw new ArgumentException($"read_json_lines 'encoding' property value is not supported: {encodingString}");
                                    }

                                    var invalidLinesString = arguments.GetString("invalid_lines", "error", "read_json_lines");
                                    // This overload ignores case, so "Error" and "error" select
                                    // the same InvalidLineHandling member.
                                    if (!Enum.TryParse(invalidLinesString, true, out ParseJsonLinesBlock.InvalidLineHandling invalidLinesHandling))
                                    {
                                        throw new ArgumentException($"read_json_lines 'invalid_lines' property value is not supported: {invalidLinesString}");
                                    }

                                    // The property names fileEncoding and invalidLines are passed
                                    // as literal strings to GetValuesFor.
                                    dataflow = dataflow.AddStep(new BlockArguments(ParseJsonLinesBlock.Description.Type, ParseJsonLinesBlock.Description.GetValuesFor(new Dictionary<string, object>
                                    {
                                        { "fileEncoding", fileEncoding },
                                        { "invalidLines", invalidLinesHandling },
                                    }), null));

                                    if (!includePathColumn)
                                    {
                                        dataflow = dataflow.DropColumns("Path");
                                    }
                                    break;
                                }
                                else
                                {
                                    throw new ArgumentException($"Invalid 'read_json_lines' format : {value ?? "(null)"}, {value?.GetType().Name}");
                                }
                            }

                        case "keep_columns":
                            {
                                // Accepts a column name, a list of names, or a regex map; see
                                // GetColumnSelector.
                                var selector = GetColumnSelector(value, name);

                                dataflow = dataflow.KeepColumns(selector);
                            }
                            break;

                        case "drop_columns":
                            {
                                var selector = GetColumnSelector(value, name);

                                dataflow = dataflow.DropColumns(selector);
                            }
                            break;

                        case "read_files":
                            // Rejected with a message that points to the three reader
                            // transformations handled above.
                            throw new ArgumentException("'read_files' transformation is not supported. Please use either 'read_delimited', 'read_parquet' or 'read_json_lines' directly.");

                        case "split_by_delimiter":
                            throw new ArgumentException("'split_by_delimiter' transformation is not supported. Please use 'read_delimited' directly.");

                        case "convert_column_types":
                            // The value must be a list of per-column maps; each becomes one entry
                            // of a single set-column-types step.
                            dataflow = this.AddSetColumnTypesBlock(dataflow, value);
                            break;

                        case "sample":
                            // The value must be a map naming the sampler and its arguments.
                            dataflow = this.AddSampleBlock(dataflow, value);
                            break;

                        default:
                            throw new ArgumentException("Transformation not supported: " + name);
                    }
                }
            }

            return dataflow;
        }

        /// <summary>
        /// Adds one TakeSampleBlock step. Both sampler and sampler_arguments must be present, and
        /// no other keys are allowed. Example: {sampler: random_percent, sampler_arguments: {seed:
        /// 42, probability: 0.1}} gives probability 0.1, lower bound 0 and seed 42. The probability
        /// values are passed on without any range check here.
        /// </summary>
        private DataFlow AddSampleBlock(DataFlow dataflow, object transformationValue)
        {
            if (transformationValue is Dictionary<object, object> transformation)
            {
                transformation.EnsureOnlySupportedFields(
                    new[] { "sampler", "sampler_arguments" },
                    "sample");

                transformation.EnsureRequiredFields(
                    new[] { "sampler", "sampler_arguments" },
                    "sample");

                // Both null arguments are passed, because EnsureRequiredFields above has already
                // demanded the key.
                var sampler = transformation.GetString("sampler", null, null);
                if (sampler != "random_percent")
                {
                    throw new ArgumentException($"Sample with sampler '{sampler}' is not supported. Currently only 'random_percent' is supported.");
                }
                else
                {
                    if (transformation["sampler_arguments"] is Dictionary<object, object> samplerArguments)
                    {
                        samplerArguments.EnsureOnlySupportedFields(
                            new[] { "seed", "probability", "probability_lower_bound" },
                            "sample_arguments");

                        samplerArguments.EnsureRequiredFields(
                            new[] { "seed", "probability" },
                            "sample_arguments");

                        var seed = samplerArguments.GetLong("seed", null, "sample_arguments");
                        var probability = samplerArguments.GetDouble("probability", null, "sample_arguments");
                        // probability_lower_bound is optional and defaults to 0 when omitted.
                        var probabilityLowerBound = samplerArguments.GetDouble("probability_lower_bound", 0, "sample_arguments");

                        return dataflow.AddStep(
                            new BlockArguments(
                                TakeSampleBlock.Description.Type,
                                TakeSampleBlock.Description.GetValuesFor(
                                    new Dictionary<string, object>
                                    {
                                        {SharedSystemProperties.ProbabilityProperty.Name, probability},
                                        {SharedSystemProperties.ProbabilityLowerBoundDescription.Name, probabilityLowerBound},
                                        {SharedSystemProperties.SeedProperty.Name, seed}
                                    }),
                                null));
                    }
                    else
                    {
                        throw new ArgumentException("Unsupported sampler_arguments for 'sample' transformation");
                    }
                }
            }
            else
            {
                throw new ArgumentException("Unsupported arguments for 'sample' transformation");
            }
        }

        /// <summary>
        /// Builds one SetColumnTypesBlock step from the list. Each element becomes a map holding
        /// the column selector, the target FieldType and the type arguments, placed under the
        /// columnConversion property.
        /// </summary>
        private DataFlow AddSetColumnTypesBlock(DataFlow dataflow, object transformationValue)
        {
            if (transformationValue is List<object> columnConversions)
            {
                // ToArray runs ToColumnConversionInfo on every entry at once, so any invalid entry
                // throws before the block is built.
                var conversionsSelectors = columnConversions.Select(entry => ToColumnConversionInfo(entry)).ToArray();

                var description = SetColumnTypesBlock.Description;
                var values = description.GetValuesFor(new Dictionary<string, object>
                {
                    {
                        "columnConversion",
                        conversionsSelectors.Select(c => new Dictionary<string, object>
                            {
                                { SharedSystemProperties.ColumnProperty.Name, c.Item1 },
                                { "typeProperty", c.Item2 },
                                { "typeArguments", c.Item3 }
                            })
                    }
                });

                var blockArgs = new BlockArguments(SetColumnTypesBlock.Description.Type, values, null);

                return dataflow.AddStep(blockArgs);
            }
            else
            {
                throw new ArgumentException("'convert_column_types' operation mush have a list of type arguments.");
            }
        }

        /// <summary>
        /// Each entry must be a map with exactly the keys columns and column_type. Only a selector
        /// whose Type is Single is accepted, and its column name is carried into the error messages
        /// of GetTargetTypeAndArguments.
        /// </summary>
        private (ColumnsSelector, FieldType, object) ToColumnConversionInfo(object entry)
        {
            if (entry is Dictionary<object, object> convertionInfo)
            {
                convertionInfo.EnsureOnlySupportedFields(new[] { "columns", "column_type" }, "convert_column_types");
                convertionInfo.EnsureRequiredFields(new[] { "columns", "column_type" }, "convert_column_types");

                var columnsSelector = GetColumnSelector(
                    convertionInfo["columns"],
                    "convert_column_types");
                if (columnsSelector.Type != ColumnsSelectorType.Single)
                {
                    throw new ArgumentException("'convert_column_types' only supports single column selectors.");
                }
                var (fieldType, typeArguments) = GetTargetTypeAndArguments(
                    convertionInfo["column_type"], columnsSelector.GetSelectedColumn());
                return (columnsSelector, fieldType, typeArguments);
            }
            throw new ArgumentException($"'convert_column_types' entries must be maps, got: {entry}, {entry?.GetType()}");
        }

        /// <summary>
        /// Returns the target FieldType and its type arguments, which are null for the simple
        /// string forms. A string such as "int" or "float" picks a type directly. A single-key map
        /// selects a type that needs arguments.
        /// </summary>
        private (FieldType, object) GetTargetTypeAndArguments(object targetTypeEntry, string column)
        {
            if (targetTypeEntry is string freeFormType)
            {
                switch (freeFormType)
                {
                    case "string":
                        return (FieldType.String, null);
                    case "boolean":
                        return (FieldType.Boolean, null);
                    case "float":
                        // The YAML name "float" maps to FieldType.Decimal with no decimal mark
                        // argument.
                        return (FieldType.Decimal, null);
                    case "int":
                        return (FieldType.Integer, null);
                    case "stream_info":
                        // stream_info values are resolved against the workspace given to the
                        // constructor, with escaped set to false.
                        return (FieldType.StreamInfo, new Dictionary<string, object>
                        {
                            { "subscription", SubscriptionId},
                            { "resourceGroup", ResourceGroup },
                            { "workspaceName", WorkspaceId },
                            { "escaped", false }
                        });
                    default:
                        throw new ArgumentException($"'convert_column_types' unsupported column_type: '{freeFormType}' for column '{column}'.");
                }
            }

            if (targetTypeEntry is Dictionary<object, object> stronglyTyped)
            {
                // Counted before the field-name check, so {datetime: ..., boolean: ...} fails with
                // the count message rather than a field-name message.
                if (stronglyTyped.Keys.Count != 1)
                {
                    throw new ArgumentException($"'convert_column_types' only single targetType is supported. Found {stronglyTyped.Keys.Count} for column '{column}'.");
                }

                stronglyTyped.EnsureOnlySupportedFields(
                    new[] { "datetime", "boolean", "float_with_decimal_mark" },
                    "column_type");

                var typeToConvert = stronglyTyped.Keys.First().ToString();

                switch (typeToConvert)
                {
                    case "datetime":
                        {
                            // The "as" cast yields null for any non-map value, as in "datetime:
                            // null", which leads to the exception below.
                            var arguments = stronglyTyped["datetime"] as Dictionary<object, object>;
                            if (arguments != null)
                            {
                                arguments.EnsureOnlySupportedFields(new[] { "formats" }, column + "->column_type->datetime");
                                arguments.EnsureRequiredFields(new[] { "formats" }, column + "->column_type->datetime");

                                List<string> formats;
                                if (arguments["formats"] is List<object> formatsList)
                                {
                                    // Each format is turned into a string as is. Example:
                                    // {datetime: {formats: ["%Y-%m-%d"]}} gives DateTime with
                                    // dateTimeFormats ["%Y-%m-%d"].
                                    formats = formatsList.Select(f => f.ToString()).ToList();
                                }
                                else
                                {
                                    throw new ArgumentException($"'convert_column_types' expected list of formats. Column '{column}'.");
                                }

                                return (FieldType.DateTime, new Dictionary<string, object>
                                {
                                    {"dateTimeFormats", formats }
                                });
                            }
                            else
                            {
                                throw new ArgumentException("'convert_column_types' datetime column_type must have formats property");
                            }
                        }
                    case "boolean":
                        throw new ArgumentException($"'convert_column_types' custom boolean arguments are not supported. Column '{column}'.");
                    case "float_with_decimal_mark":
                        {
                            if (stronglyTyped["float_with_decimal_mark"] is string separator)
                            {
                                // Example: {float_with_decimal_mark: ","} gives Decimal with
                                // decimalMark ",". Any other character, including an empty string,
                                // throws.
                                if (separator == "." || separator == ",")
                                {
                                    return (FieldType.Decimal, new Dictionary<string, object>
                                    {
                                        {"decimalMark", separator }
                                    });
                                }
                                else
                                {
                                    throw new ArgumentException($"'convert_column_types' float_with_decimal_mark must be '.' or ','. Column '{column}'.");
                                }
                            }
                            else
                            {
                                throw new ArgumentException($"'convert_column_types' float_with_decimal_mark must be a string value. Column '{column}'.");
                            }
                        }
                    default:
                        throw new ArgumentException($"'convert_column_types' invalid column_type '{typeToConvert}'. Column '{column}'.");
                }
            }
            else
            {
                throw new ArgumentException($"'convert_column_types' float_with_decimal_mark must be a string value. Column '{column}'.");
            }
        }


        /// <summary>
        /// Adds the delimited parser for the map form of read_delimited. A null value gives the
        /// default parser with header mode All. Unlike the bare string form, this null case neither
        /// drops Path nor records infer_column_types. A map value is checked against the supported
        /// fields, and each option is read with its default.
        /// </summary>
        private static DataFlow AddParseDelimitedBlock(DataFlow dataflow, string name, Dictionary<object, object> transformation)
        {
            // default handling
            if (transformation[name] == null)
            {
                // Only the header mode is set, and the other parser properties keep the
                // GetValuesFor defaults.
                dataflow = dataflow.AddStep(new BlockArguments(ParseDelimitedBlock.Description.Type,
                    ParseDelimitedBlock.Description.GetValuesFor(new Dictionary<string, object>
                    {
                        { SharedSystemProperties.ColumnHeadersModeProperty.Name, PromoteHeadersMode.All }
                    }),
                    null));

                return dataflow;
            }

            if (transformation[name] is Dictionary<object, object> arguments)
            {
                // The list covers every key read below. infer_column_types is read last, because
                // it goes to metadata rather than to the block.
                arguments.EnsureOnlySupportedFields(new[] {
                    InferColumnTypes,
                    "include_path_column",
                    "encoding",
                    "delimiter",
                    "path_column",
                    "support_multi_line",
                    "empty_as_string",
                    "header"
                }, "read_delimited transformation");

                var includePathColumn = arguments.GetBool("include_path_column", false, "read_delimited");

                var encodingString = arguments.GetString("encoding", "utf8", "read_delimited");
                // Upper-cased for the same case-sensitive TryParse overload used in the
                // read_json_lines branch.
                if (!Enum.TryParse(encodingString.ToUpper(), out FileEncoding fileEncoding))
                {
                    throw new ArgumentException($"read_delimited 'encoding' property value is not supported: {encodingString}");
                }

                var delimiterString = arguments.GetString("delimiter", ",", "read_delimited");
                // A YAML "\t" arrives as a single tab character and passes, while "||" or an empty
                // string throws. The default is a comma.
                if (delimiterString.Length != 1)
                {
                    throw new ArgumentException($"'read_delimited' 'delimiter' property should be a single character.");
                }

                var pathColumn = arguments.GetString("path_column", "Path", "read_delimited");
                if (pathColumn != "Path")
                {
                    throw new ArgumentException("read_delimited 'path_column' value must be 'Path'.");
                }

                var supportMultilineString = arguments.GetBool("support_multi_line", false, "read_delimited");

                var emptyAsString = arguments.GetBool("empty_as_string", false, "read_delimited");

                // Used when header is absent or null, giving the same mode as
                // all_files_same_headers.
                var headerString = PromoteHeadersMode.All;

                if (arguments.TryGetValue("header", out var headerObj) && headerObj != null)
                {
                    string header = headerObj.ToString();

                    switch (header)
                    {
                        case "from_first_file":
                            {
                                headerString = PromoteHeadersMode.FromFirstFile;
                                break;
                            }
                        case "all_files_different_headers":
                            {
                                headerString = PromoteHeadersMode.AllFilesDifferentHeaders;
                                break;
                            }
                        case "all_files_same_headers":
                            {
                                headerString = PromoteHeadersMode.All;
                                break;
                            }
                        default:
                            {
                                // Any other value is tried as a boolean. bool.TryParse ignores
                                // case, so "true" or "True" selects All and "false" selects None.
                                // Something like "first" throws.
                                if (bool.TryParse(headerObj.ToString(), out var headerValue))
                                {
                                    headerString = headerValue ? PromoteHeadersMode.All : PromoteHeadersMode.None;
                                }
                                else
                                {
                                    throw new ArgumentException(
                                        $"read_delimited 'header' property value is not supported: {headerObj}");
                                }

                                break;
                            }
                    }
                }

                dataflow = dataflow.AddStep(new BlockArguments(ParseDelimitedBlock.Description.Type,
                    ParseDelimitedBlock.Description.GetValuesFor(new Dictionary<string, object>
                    {
                        {"separator", delimiterString[0]},
                        {"fileEncoding", fileEncoding},
                        {"handleQuotedLineBreaks", supportMultilineString},
                        {SharedSystemProperties.ColumnHeadersModeProperty.Name, headerString},
                        {"emptyAsString", emptyAsString},
                        {"skipRows", 0}
                    }),
                    null));

                if (!includePathColumn)
                {
                    dataflow = dataflow.DropColumns("Path");
                }

                // Defaults to true when absent, matching the bare string form.
                var inferColumnTypes = arguments.GetBool(InferColumnTypes, true, InferColumnTypes);

                if (dataflow.Activity.Meta == null)
                {
                    dataflow.Activity.Meta = new Dictionary<string, string>();
                }

                // bool.ToString writes "True" or "False" with a capital letter, unlike the
                // lower-case literal in the bare string form.
                dataflow.Activity.Meta.Add(InferColumnTypes, inferColumnTypes.ToString());
            }
            else
            {
                // Reached for a value that is neither null nor a map, such as a string or a list;
                // the message includes the value and its type.
                throw new ArgumentException($"Invalid 'read_delimited' format : {transformation[name]}, {transformation[name].GetType()}");
            }

            return dataflow;
        }

        /// <summary>
        /// Builds a ColumnsSelector in one of three ways. A string gives a selector for one column.
        /// A list gives a selector for the names of its elements, each converted with ToString. A
        /// map gives a regex selector, where pattern is required, ignore_case and invert default to
        /// false, and the optional selector key must be name_regex. Example: {pattern: "^col_",
        /// invert: true}.
        /// </summary>
        private ColumnsSelector GetColumnSelector(object columnInfo, string transformationName)
        {
            if (columnInfo is string columnName)
            {
                return ColumnsSelector.Create(columnName);
            }
            else if (columnInfo is List<object> columns)
            {
                // Each element is converted with ToString, so numeric YAML names such as 2019 are
                // taken as their text.
                return ColumnsSelector.Create(columns.Select(c => c.ToString()));
            }
            else if (columnInfo is Dictionary<object, object> columnSelectDict)
            {
                columnSelectDict.EnsureOnlySupportedFields(new[] { "pattern", "ignore_case", "invert", "selector" }, "column_selector in '" + transformationName + "'");

                if (!columnSelectDict.TryGetValue("pattern", out var pattern) || pattern == null)
                {
                    throw new ArgumentException("Column selector pattern property is required.");
                }

                var ignoreCase = columnSelectDict.GetBool("ignore_case", false, "column_selector");
                var invert = columnSelectDict.GetBool("invert", false, "column_selector");

                if (columnSelectDict.TryGetValue("selector", out var selector))
                {
                    // A selector key that is present but null also throws, because
                    // null?.ToString() is not "name_regex".
                    if (selector?.ToString() != "name_regex")
                    {
                        throw new ArgumentException($"column_selector 'selector' property value has to be 'name_regex'. Got '{selector}' instead.");
                    }
                }

                return ColumnsSelector.Create(ignoreCase, pattern.ToString(), true, false, invert);
            }
            else
            {
                throw new ArgumentException($"Invalid column selector : {columnInfo}, {columnInfo?.GetType()}");
            }
        }

        /// <summary>
        /// Adds or builds the source step. When Paths is set, every path is classified as either an
        /// AzureML datastore URI or another scheme URI, and the two kinds may not be mixed. Without
        /// Paths, query_source must name the amldatastore handler and a datastore connection, and a
        /// ReadDatastoreSqlBlock step is added.
        /// </summary>
        private DataFlow ProcessSources(DataFlow dataflow, RsDataflow document)
        {
            if (document.Paths != null)
            {
                // Each entry of Paths is flattened into key/value pairs, where the key is the path
                // type checked against SupportedPathTypes and the value is the location.
                var rsPaths = document.Paths
                    .SelectMany(item => item.ToArray())
                    .Select(i => (i.Key, i.Value))
                    .ToArray();
                if (rsPaths == null || rsPaths.Length == 0)
                {
                    throw new ArgumentException("Source paths can't be empty.");
                }

                var paths = rsPaths
                    .Select(element => GetDatastoreNameAndPath(element.Key, element.Value))
                    .ToList();

                // Every path must be a datastore URI, or none may be. One azureml path among wasbs
                // paths throws below.
                var isAmlDatastoreSource = paths.All(tuple => tuple.Item1 == AzureMLUrlPrefix);
                if (paths.Any(tuple => tuple.Item1 == AzureMLUrlPrefix) && !isAmlDatastoreSource)
                {
                    throw new ArgumentException("Can't mix datastore and non-datastore sources.");
                }

                if (isAmlDatastoreSource)
                {
                    // The tuple is reordered into the DatastoreValue constructor: subscription,
                    // resource group, workspace, datastore name and path within the datastore.
                    var datastoreValue = new List<DatastoreValue>(paths.Select(d => new DatastoreValue(d.Item4, d.Item5, d.Item6, d.Item2, d.Item3)));
                    // The empty dataflow passed in is discarded and replaced by the one GetFiles
                    // returns.
                    dataflow = DataFlow.GetFiles(datastoreValue);
                }
                else
                {
                    // The seventh tuple element holds the full original URI, and is used only for
                    // paths outside a datastore.
                    var datasetTypeAndPath = paths.Select(p => DatasourceFromString(p.Item7)).ToList();

                    var dataSourceType = datasetTypeAndPath.Select(x => x.Item1).ToHashSet();
                    // All paths must resolve to the same DataSourceTarget. For example, a wasbs
                    // path together with an https path gives two targets and throws.
                    if (dataSourceType.Count != 1)
                    {
                        throw new ArgumentException("Cant mix different schemed uri paths");
                    }

                    var dataSource = new DataSourcePropertyValue(dataSourceType.ElementAt(0), datasetTypeAndPath.Select(p => p.Item2));

                    var args = new BlockArguments(GetFilesBlock.Description.Type, GetFilesBlock.Description.GetValuesFor(new Dictionary<string, object> { { "path", dataSource } }), null);
                    dataflow = dataflow.AddStep(args);
                }
            }
            else
            {
                // Reached when Paths is null; the query_source section then supplies a SQL query
                // instead of files.
                var handler = document.QuerySource.Handler;
                if (handler != "amldatastore")
                {
                    throw new ArgumentException($"Only 'amldatastore' handler is supported, got {handler}.");
                }

                var path = document.QuerySource.Query;
                long? queryTimeout = null;

                if (document.QuerySource.HandlerArguments != null)
                {
                    if (document.QuerySource.HandlerArguments.TryGetValue("query_timeout", out var timeoutValue))
                    {
                        // The timeout is parsed before the key check below, so a bad query_timeout
                        // is reported ahead of any unknown handler argument.
                        if (long.TryParse(timeoutValue.ToString(), out var queryTimeoutLong))
                        {
                            queryTimeout = queryTimeoutLong;
                        }
                        else
                        {
                            throw new ArgumentException($"'query_timeout' value must be an integer, got '{timeoutValue}'.");
                        }
                    }

                    if (document.QuerySource.HandlerArguments.Keys.Any(key => key != "query_timeout"))
                    {
                        throw new ArgumentException("Only 'query_timeout' 'handler_argument' is supported.");
                    }
                }

                // Connection must be the datastore name as a string. The query text is sent as the
                // path, and the timeout stays null when it is not given.
                if (document.QuerySource.Connection is string connection)
                {
                    dataflow = dataflow.AddStep(
                        new BlockArguments(ReadDatastoreSqlBlock.Description.Type,
                            ReadDatastoreSqlBlock.Description.GetValuesFor(new Dictionary<string, object>
                            {
                                {
                                    "datastore", new Dictionary<string, object>
                                    {
                                        {"subscription", SubscriptionId},
                                        {"resourceGroup", ResourceGroup},
                                        {"workspaceName", WorkspaceId},
                                        {"datastoreName", connection},
                                        {"path", path}
                                    }
                                },
                                {"queryTimeout", queryTimeout}
                            }), null));
                }
                else
                {
                    throw new ArgumentException($"Only AzureML datastore name is supported as 'connection'.");
                }
            }

            return dataflow;
        }

        /// <summary>
        /// Checks that the path key names a supported type and that the value is a string. It then
        /// resolves a leading "./" against BasePath and splits the result into the seven-element
        /// tuple from GetDatastoreNameAndPathFromUrl.
        /// </summary>
        private (string, string, string, string, string, string, string) GetDatastoreNameAndPath(string type, object value)
        {
            if (!SupportedPathTypes.Any(s => type.Contains(s)))
            {
                throw new NotSupportedException("Unsupported file source type " + type);
            }

            if (!(value is string))
            {
                throw new NotSupportedException("value for " + type + " wasn't a string, " + value?.GetType().FullName);
            }

            var path = ConvertRelativePathToAbsolutePath(value as string);

            return GetDatastoreNameAndPathFromUrl(path);
        }

        /// <summary>
        /// Returns (marker or scheme, datastore, path, subscription, resource group, workspace,
        /// original URI). For azureml paths the long form is tried first, taking the workspace
        /// values from the URI, and then the short form, taking them from the constructor. Other
        /// absolute URIs keep only their scheme and the original string.
        /// </summary>
        private (string, string, string, string, string, string, string) GetDatastoreNameAndPathFromUrl(string uriPath)
        {
            Match match;

            if (uriPath.StartsWith(AzureMLUrlPrefix))
            {
                match = LongFormDatastoreUriRegex.Match(uriPath);
                if (match.Success)
                {
                    return (AzureMLUrlPrefix, match.Groups["datastore"].Value,
                        match.Groups["filePath"].Value, match.Groups["subscription"].Value,
                        match.Groups["resourcegroup"].Value, match.Groups["workspace"].Value, null);
                }

                match = ShortFormDatastoreUriRegex.Match(uriPath);
                if (match.Success)
                {
                    return (AzureMLUrlPrefix, match.Groups["datastore"].Value,
                        match.Groups["filePath"].Value, SubscriptionId,
                        ResourceGroup, WorkspaceId, null);
                }

                // An azureml prefix that matches neither form, such as one with upper-case IDs or
                // a hyphen in the datastore name, fails here.
                throw new ArgumentException("uri path is not a valid datastore uri path");
            }
            else if (Uri.TryCreate(uriPath, UriKind.Absolute, out var uri))
            {
                // The elements describing a datastore stay null, and the seventh carries the
                // untouched URI string to DatasourceFromString.
                return (uri.Scheme, null, null, null, null, null, uriPath);
            }

            // A relative path, such as "data/a.csv" without a scheme or an unresolved "./" path,
            // fails Uri.TryCreate and ends here.
            throw new NotSupportedException("Failed to create uri from " + uriPath);
        }

        /// <summary>
        /// Only a path starting with "./" is rebased, and only when BasePath is set. Example:
        /// BasePath "/mnt/base" and "./data/a.csv" give "/mnt/base/data/a.csv". The backslash
        /// replace keeps the separators forward slashes when Path.Join inserts a backslash.
        /// </summary>
        private string ConvertRelativePathToAbsolutePath(string path)
        {
            if (path.StartsWith("./") && !string.IsNullOrEmpty(BasePath))
            {
                // Only the leading "./" segments are removed, so "./../x" stays "../x".
                return Path.Join(BasePath, Regex.Replace(path, @"^(\.?[/\\])+", string.Empty)).Replace('\\', '/');
            }

            return path;
        }

        private static (DataSourceTarget, ResourceDetails) DatasourceFromString(string path)
        {
            var azureDataLakeStoreGen1HostPiece = "azuredatalakestore";
            var azureBlobRegex = "^wasbs?://";
            // A Gen1 match needs the host to contain the azuredatalakestore piece right after the
            // first dot, not just the adl scheme.
            var azureDataLakeStoreGen1Regex = $"^adl://[^/]+\\.{azureDataLakeStoreGen1HostPiece}";
            var azureDataLakeStoreGen2Regex = $"^abfss?://";
            var httpRegex = $"^https?://";
            if (Regex.IsMatch(path, azureBlobRegex, RegexOptions.IgnoreCase))
            {
                return (DataSourceTarget.AzureBlob, new AzureBlobResourceDetails(path));
            }

            if (Regex.IsMatch(path, azureDataLakeStoreGen1Regex, RegexOptions.IgnoreCase))
            {
                return (DataSourceTarget.AzureDataLakeGen1, new AzureDataLakeResourceDetails(path));
            }

            if (Regex.IsMatch(path, azureDataLakeStoreGen2Regex, RegexOptions.IgnoreCase))
            {
                return (DataSourceTarget.AzureDataLakeGen2, new ADLSGen2ResourceDetails(path));
            }

            if (Regex.IsMatch(path, httpRegex, RegexOptions.IgnoreCase))
            {
                return (DataSourceTarget.Http, new HttpResourceDetails(path));
            }

            // Any URI that matched none of the patterns above is treated as a local path.
            return (DataSourceTarget.Local, new LocalResourceDetails(path));
        }
    }
}
