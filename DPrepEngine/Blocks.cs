// Engine library, written for Back end from what the converters call: the blocks that a step
// can run, each with its description.
using Microsoft.DPrep.Engine.PropertiesSystem;

namespace Microsoft.DPrep.Engine.Blocks
{
    /// <summary>
    /// Declares no properties, so GetValuesFor on this description returns just the values passed
    /// in.
    /// </summary>
    public static class GetFilesBlock
    {
        /// <summary>
        /// nameof makes the type string equal to the class name, "GetFilesBlock".
        /// </summary>
        public static readonly BlockDescription Description = new BlockDescription(nameof(GetFilesBlock));
    }

    public static class ParseDelimitedBlock
    {
        /// <summary>
        /// Every default here is non-null, so GetValuesFor fills all seven; e.g. values holding
        /// only separator ';' come back with fileEncoding UTF8, handleQuotedLineBreaks false,
        /// columnHeadersMode None, emptyAsString false, skipRows 0 and partitionSize 33554432 (32 ×
        /// 1024 × 1024, a long). The separator default is a char, unlike the string default of
        /// ToCsvStreamsBlock.
        /// </summary>
        public static readonly BlockDescription Description = new BlockDescription(
            nameof(ParseDelimitedBlock),
            new PropertyDescription("separator", ','),
            new PropertyDescription("fileEncoding", FileEncoding.UTF8),
            new PropertyDescription("handleQuotedLineBreaks", false),
            SharedSystemProperties.ColumnHeadersModeProperty,
            new PropertyDescription("emptyAsString", false),
            new PropertyDescription("skipRows", 0),
            SharedSystemProperties.PartitionSizeProperty);
    }

    public static class ReadParquetFileBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(ReadParquetFileBlock));
    }

    public static class ParseJsonLinesBlock
    {
        /// <summary>
        /// Error, the first member, is also the description's default for invalidLines.
        /// </summary>
        public enum InvalidLineHandling
        {
            Error,
            Drop,
        }

        public static readonly BlockDescription Description = new BlockDescription(
            nameof(ParseJsonLinesBlock),
            new PropertyDescription("fileEncoding", FileEncoding.UTF8),
            new PropertyDescription("invalidLines", InvalidLineHandling.Error),
            SharedSystemProperties.PartitionSizeProperty);
    }

    public static class SetColumnTypesBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(SetColumnTypesBlock));
    }

    public static class TakeSampleBlock
    {
        /// <summary>
        /// Only probabilityLowerBound (0.0) has a default; probability and seed aren't declared
        /// here, so they appear only when the caller passes them.
        /// </summary>
        public static readonly BlockDescription Description = new BlockDescription(
            nameof(TakeSampleBlock),
            SharedSystemProperties.ProbabilityLowerBoundDescription);
    }

    public static class ExpressionAddColumnBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(ExpressionAddColumnBlock));
    }

    public static class ExpressionFilterBlock
    {
        public static readonly BlockDescription Description = new BlockDescription(nameof(ExpressionFilterBlock));
    }

    public static class AddColumnsFromPartitionFormatBlock
    {
        /// <summary>
        /// ignoreError defaults to false when it isn't given.
        /// </summary>
        public static readonly BlockDescription Description = new BlockDescription(
            nameof(AddColumnsFromPartitionFormatBlock),
            new PropertyDescription("ignoreError", false));
    }

    public static class ToCsvStreamsBlock
    {
        /// <summary>
        /// Defaults: separator "," (a string), na "NA" and error "ERROR", each used when that key
        /// isn't passed.
        /// </summary>
        public static readonly BlockDescription Description = new BlockDescription(
            nameof(ToCsvStreamsBlock),
            new PropertyDescription("separator", ","),
            new PropertyDescription("na", "NA"),
            new PropertyDescription("error", "ERROR"));
    }

    public static class ToParquetStreamsBlock
    {
        /// <summary>
        /// The rowsPerGroup default is the long 5000L, not an int.
        /// </summary>
        public static readonly BlockDescription Description = new BlockDescription(
            nameof(ToParquetStreamsBlock),
            new PropertyDescription("rowsPerGroup", 5000L),
            new PropertyDescription("error", "ERROR"));
    }
}

namespace Microsoft.DPrep.Integration.AzureML.Blocks
{
    /// <summary>
    /// A path in an AzureML datastore of a workspace.
    /// </summary>
    public class DatastoreValue
    {
        /// <summary>
        /// Stores the five parts as given, with no checks or normalization of the path.
        /// </summary>
        public DatastoreValue(string subscription, string resourceGroup, string workspaceName, string datastoreName, string path)
        {
            Subscription = subscription;
            ResourceGroup = resourceGroup;
            WorkspaceName = workspaceName;
            DatastoreName = datastoreName;
            Path = path;
        }

        public string Subscription { get; }

        public string ResourceGroup { get; }

        public string WorkspaceName { get; }

        public string DatastoreName { get; }

        public string Path { get; }
    }

    public static class CreateDatasetBlock
    {
        /// <summary>
        /// Declares no properties; like the other bare descriptions, its Type is the class name
        /// from nameof.
        /// </summary>
        public static readonly BlockDescription Description = new BlockDescription(nameof(CreateDatasetBlock));
    }

    public static class ReadDatastoreSqlBlock
    {
        /// <summary>
        /// ReadDatastoreSqlBlock is the step type that a query_source document converts to in the
        /// tests.
        /// </summary>
        public static readonly BlockDescription Description = new BlockDescription(nameof(ReadDatastoreSqlBlock));
    }
}
