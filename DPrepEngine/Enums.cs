// Engine library, written for Back end from what the converters call: the enumerations of the
// readers and of column types.
namespace Microsoft.DPrep.Engine
{
    public enum PromoteHeadersMode
    {
        None,
        NoHeaders = None,
        FromFirstFile,
        AllFilesDifferentHeaders,
        AllFilesSameHeaders,
        All = AllFilesSameHeaders,
    }

    /// <summary>
    /// Member names are upper case: readers upper-case the name a document gives before parsing.
    /// </summary>
    public enum FileEncoding
    {
        UTF8,
        ISO88591,
        LATIN1,
        ASCII,
        UTF16,
        UTF32,
        UTF8BOM,
        WINDOWS1252,
    }
}

namespace Microsoft.DPrep.Lariat.DataModel
{
    public enum FieldType
    {
        String,
        Boolean,
        Integer,
        Decimal,
        Date,
        Stream,
    }
}

namespace Microsoft.DPrep.SharedLibrary
{
    public enum FieldType
    {
        String,
        Boolean,
        Integer,
        Decimal,
        DateTime,
        StreamInfo,
    }
}
