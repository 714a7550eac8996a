// Engine library, written for Back end from what the converters call: the dataflow YAML document.
using System;
using System.Collections.Generic;

namespace DPrep.Engine.BackCompat
{
    /// <summary>
    /// The dataflow document. Its YAML keys are the underscored member names, such as
    /// query_source.
    /// </summary>
    public class RsDataflow
    {
        /// <summary>
        /// One-key maps such as "file: &lt;uri&gt;"; a value is a string or a map.
        /// </summary>
        public List<Dictionary<string, object>> Paths { get; set; }

        public RsQuerySource QuerySource { get; set; }

        /// <summary>
        /// Bare strings and one-key maps, in document order.
        /// </summary>
        public List<object> Transformations { get; set; }

        public Dictionary<string, string> Metadata { get; set; }

        public void EnsureValid()
        {
            if (Paths == null && QuerySource == null)
            {
                throw new ArgumentException("Dataflow must have either 'paths' or 'query_source'.");
            }
        }
    }

    public class RsQuerySource
    {
        public string Handler { get; set; }

        public object Connection { get; set; }

        public string Query { get; set; }

        public Dictionary<string, object> HandlerArguments { get; set; }
    }
}
