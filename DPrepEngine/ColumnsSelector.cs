// Engine library, written for Back end from what the converters call: choosing columns.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.DPrep.Engine
{
    /// <summary>
    /// Single shares the value of SingleColumn, so the two compare equal.
    /// </summary>
    public enum ColumnsSelectorType
    {
        SingleColumn,
        Single = SingleColumn,
        StaticList,
        Pattern,
    }

    public class ColumnsSelector
    {
        private ColumnsSelector(ColumnsSelectorType type, Dictionary<string, object> details)
        {
            Type = type;
            Details = details;
        }

        public ColumnsSelectorType Type { get; }

        public Dictionary<string, object> Details { get; }

        public static ColumnsSelector Create(string column)
        {
            // Stores the name under "selectedColumn", the key GetSelectedColumn reads back.
            return new ColumnsSelector(ColumnsSelectorType.SingleColumn, new Dictionary<string, object> { { "selectedColumn", column } });
        }

        public static ColumnsSelector Create(IEnumerable<string> columns)
        {
            // ToList copies the sequence now, so later changes to the source don't reach the
            // selector; a null sequence throws ArgumentNullException.
            return new ColumnsSelector(ColumnsSelectorType.StaticList, new Dictionary<string, object> { { "selectedColumns", columns.ToList() } });
        }

        /// <summary>
        /// Selects the columns whose names match <paramref name="term" />, or those that don't
        /// when <paramref name="invert" /> is set.
        /// </summary>
        public static ColumnsSelector Create(bool ignoreCase, string term, bool useRegex, bool matchWholeWord, bool invert)
        {
            // The five options are stored as given; none is checked or combined here.
            return new ColumnsSelector(ColumnsSelectorType.Pattern, new Dictionary<string, object>
            {
                { "term", term },
                { "ignoreCase", ignoreCase },
                { "useRegex", useRegex },
                { "matchWholeWord", matchWholeWord },
                { "invert", invert },
            });
        }

        /// <summary>
        /// Only a SingleColumn selector has this key; on a StaticList or Pattern selector the
        /// indexer throws KeyNotFoundException, and a null column name comes back as null.
        /// </summary>
        public string GetSelectedColumn() => (string)Details["selectedColumn"];
    }
}
