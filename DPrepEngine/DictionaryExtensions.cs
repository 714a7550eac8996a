// Engine library, written for Back end from what the converters call: reading the untyped maps
// that YAML gives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.DataPrep.Common
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Matches the shape of bool.TryParse, so that method passes in directly; long and double
        /// need lambdas to fix the number style and culture.
        /// </summary>
        private delegate bool TryParse<T>(string text, out T value);

        public static void EnsureOnlySupportedFields(this Dictionary<object, object> dictionary, IEnumerable<string> fields, string context)
        {
            // Keys are compared by their ToString text, so a key read as the number 1 matches the
            // field "1"; only the first unsupported key is named in the message.
            var unsupported = dictionary.Keys.FirstOrDefault(key => !fields.Contains(key?.ToString()));
            if (unsupported != null)
            {
                throw new ArgumentException($"Unsupported field '{unsupported}' in {context}.");
            }
        }

        public static void EnsureRequiredFields(this Dictionary<object, object> dictionary, IEnumerable<string> fields, string context)
        {
            // Fields are checked in the order given and only the first missing one is reported;
            // the lookup uses the dictionary's own comparer on the string key.
            var missing = fields.FirstOrDefault(field => !dictionary.ContainsKey(field));
            if (missing != null)
            {
                throw new ArgumentException($"Required field '{missing}' is missing in {context}.");
            }
        }

        /// <summary>
        /// A missing key, or one with no value, gives the default.
        /// </summary>
        public static string GetString(this Dictionary<object, object> dictionary, string key, string defaultValue = null, string context = null)
        {
            // A non-string value is turned into text with ToString, e.g. a boolean false becomes
            // "False".
            return dictionary.TryGetValue(key, out var value) && value != null ? value.ToString() : defaultValue;
        }

        public static bool GetBool(this Dictionary<object, object> dictionary, string key, bool? defaultValue, string context)
        {
            return Get<bool>(dictionary, key, defaultValue, context, bool.TryParse);
        }

        public static long GetLong(this Dictionary<object, object> dictionary, string key, long? defaultValue, string context = null)
        {
            // Invariant culture with NumberStyles.Integer: "1" gives 1, while "1.0" fails and Get
            // throws.
            return Get(dictionary, key, defaultValue, context, (string text, out long value) => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value));
        }

        public static double GetDouble(this Dictionary<object, object> dictionary, string key, double? defaultValue, string context)
        {
            // NumberStyles.Float allows a decimal point and an exponent but no thousands
            // separator: "0.5" gives 0.5 and "1,5" fails.
            return Get(dictionary, key, defaultValue, context, (string text, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value));
        }

        /// <summary>
        /// A null default makes the key required.
        /// </summary>
        private static T Get<T>(Dictionary<object, object> dictionary, string key, T? defaultValue, string context, TryParse<T> tryParse)
            where T : struct
        {
            if (!dictionary.TryGetValue(key, out var value) || value == null)
            {
                return defaultValue ?? throw new ArgumentException($"Required field '{key}' is missing in {context}.");
            }

            // The value is parsed from its ToString text, so a YAML value already read as a bool
            // or number works too, e.g. true becomes "True" and parses back.
            if (!tryParse(value.ToString(), out var result))
            {
                throw new ArgumentException($"Field '{key}' in {context} must be a {typeof(T).Name}, got '{value}'.");
            }

            return result;
        }
    }
}
