// Engine library, written for Back end from what the converters call: a dataflow as a list of
// steps with its metadata.
using System.Collections.Generic;
using System.Linq;
using Microsoft.DPrep.Integration.AzureML.Blocks;
using Newtonsoft.Json;

namespace Microsoft.DPrep.Engine
{
    /// <summary>
    /// The steps of a dataflow and the metadata that goes with them.
    /// </summary>
    public class Activity
    {
        public List<BlockArguments> Blocks { get; set; } = new List<BlockArguments>();

        public Dictionary<string, string> Meta { get; set; }
    }

    /// <summary>
    /// One step: the block's type and its property values.
    /// </summary>
    public class BlockArguments
    {
        public BlockArguments(string type, IDictionary<string, object> values, object localData = null)
        {
            Type = type;
            Values = values;
            LocalData = localData;
        }

        public string Type { get; }

        public IDictionary<string, object> Values { get; }

        public object LocalData { get; }
    }

    /// <summary>
    /// An immutable dataflow: each step added gives a new DataFlow that carries on the steps and
    /// the metadata of this one.
    /// </summary>
    public class DataFlow
    {
        public DataFlow(Activity activity)
        {
            Activity = activity ?? new Activity();
        }

        public Activity Activity { get; }

        /// <summary>
        /// Reads back the JSON that a DataFlow serializes to.
        /// </summary>
        public static DataFlow FromDPrepJSONString(string json)
        {
            return JsonConvert.DeserializeObject<DataFlow>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        public static DataFlow GetFiles(List<DatastoreValue> datastores)
        {
            return new DataFlow(null).AddStep("GetDatastoreFilesBlock", "datastores", datastores);
        }

        public DataFlow AddStep(BlockArguments step)
        {
            return new DataFlow(new Activity
            {
                Blocks = Activity.Blocks.Append(step).ToList(),
                Meta = Activity.Meta == null ? null : new Dictionary<string, string>(Activity.Meta),
            });
        }

        public DataFlow DropColumns(string column) => DropColumns(ColumnsSelector.Create(column));

        public DataFlow DropColumns(ColumnsSelector columns) => AddStep("DropColumnsBlock", "columns", columns);

        public DataFlow KeepColumns(ColumnsSelector columns) => AddStep("KeepColumnsBlock", "columns", columns);

        public DataFlow Skip(long count) => AddStep("SkipBlock", "count", count);

        public DataFlow Take(long count) => AddStep("TakeBlock", "count", count);

        /// <summary>
        /// Promotes the first row of the first file to column headers.
        /// </summary>
        public DataFlow PromoteHeaders() => AddStep(new BlockArguments("PromoteHeadersBlock", new Dictionary<string, object>()));

        private DataFlow AddStep(string type, string property, object value)
        {
            return AddStep(new BlockArguments(type, new Dictionary<string, object> { { property, value } }));
        }
    }
}
