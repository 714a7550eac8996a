// Engine library, written for Back end from what the converters call: block descriptions and
// the properties that blocks share.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.DPrep.Engine.PropertiesSystem
{
    public class PropertyDescription
    {
        public PropertyDescription(string name, object defaultValue = null)
        {
            Name = name;
            DefaultValue = defaultValue;
        }

        public string Name { get; }

        public object DefaultValue { get; }
    }

    /// <summary>
    /// A block's type and the properties that it declares with their defaults.
    /// </summary>
    public class BlockDescription
    {
        private readonly PropertyDescription[] _properties;

        public BlockDescription(string type, params PropertyDescription[] properties)
        {
            Type = type;
            _properties = properties;
        }

        public string Type { get; }

        /// <summary>
        /// The values given, with the defaults of the declared properties that weren't given.
        /// </summary>
        public Dictionary<string, object> GetValuesFor(Dictionary<string, object> values)
        {
            var result = _properties.Where(p => p.DefaultValue != null).ToDictionary(p => p.Name, p => p.DefaultValue);
            foreach (var value in values)
            {
                result[value.Key] = value.Value;
            }

            return result;
        }
    }

    public static class SharedSystemProperties
    {
        public static readonly PropertyDescription ColumnProperty = new PropertyDescription("column");
        public static readonly PropertyDescription ColumnHeadersModeProperty = new PropertyDescription("columnHeadersMode", PromoteHeadersMode.None);
        public static readonly PropertyDescription PartitionSizeProperty = new PropertyDescription("partitionSize", 32L * 1024 * 1024);
        public static readonly PropertyDescription ProbabilityProperty = new PropertyDescription("probability");
        public static readonly PropertyDescription ProbabilityLowerBoundDescription = new PropertyDescription("probabilityLowerBound", 0.0);
        public static readonly PropertyDescription SeedProperty = new PropertyDescription("seed");
    }
}
