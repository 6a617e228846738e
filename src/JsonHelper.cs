/*
 * Loose JSON reading on JavaScriptSerializer. Objects come back as Dictionary<string, object> and
 * arrays as ArrayList. Every lookup takes the caller's default for a missing key, a null value or
 * a null dictionary, and numbers given as strings (or strings given as numbers) are converted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace PelnoNo
{
    public static class JsonHelper
    {
        internal static JavaScriptSerializer NewSerializer() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Parses a JSON object; any other top-level value gives null. Malformed JSON throws.
        /// </summary>
        public static Dictionary<string, object> ParseDict(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            return NewSerializer().DeserializeObject(json) as Dictionary<string, object>;
        }

        public static string Serialize(object value) => NewSerializer().Serialize(value);

        private static object Get(Dictionary<string, object> d, string key)
        {
            return d != null && key != null && d.TryGetValue(key, out var v) ? v : null;
        }

        public static Dictionary<string, object> Dict(Dictionary<string, object> d, string key) => Get(d, key) as Dictionary<string, object>;

        /// <summary>
        /// JavaScriptSerializer returns arrays as object[]; they are handed out as ArrayList.
        /// </summary>
        public static ArrayList Arr(Dictionary<string, object> d, string key)
        {
            var v = Get(d, key);
            if (v is ArrayList list) return list;
            return v is object[] arr ? new ArrayList(arr) : null;
        }

        public static string Str(Dictionary<string, object> d, string key, string def)
        {
            var v = Get(d, key);
            if (v == null || v is Dictionary<string, object> || v is object[] || v is ArrayList) return def;
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static int IntVal(Dictionary<string, object> d, string key, int def)
        {
            long v = LongVal(d, key, def);
            return v > int.MaxValue || v < int.MinValue ? def : (int)v;
        }

        public static long LongVal(Dictionary<string, object> d, string key, long def)
        {
            var v = Get(d, key);
            switch (v)
            {
                case int i: return i;
                case long l: return l;
                case decimal m: return (long)m;
                case double f: return (long)f;
                case string s:
                    if (long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long ls)) return ls;
                    if (decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal ms)) return (long)ms;
                    return def;
                default: return def;
            }
        }

        /// <summary>
        /// Accepts true/false, numbers (non-zero is true) and the strings "true", "false", "1", "0".
        /// </summary>
        public static bool BoolVal(Dictionary<string, object> d, string key, bool def)
        {
            var v = Get(d, key);
            switch (v)
            {
                case bool b: return b;
                case int i: return i != 0;
                case long l: return l != 0;
                case decimal m: return m != 0;
                case string s:
                    s = s.Trim().ToLowerInvariant();
                    if (s == "true" || s == "1") return true;
                    if (s == "false" || s == "0") return false;
                    return def;
                default: return def;
            }
        }

        /// <summary>
        /// A cover is either a URL string or an object whose "url" holds it; anything else gives "".
        /// </summary>
        public static string ExtractCover(object cover)
        {
            if (cover is string s) return s;
            return Str(cover as Dictionary<string, object>, "url", "");
        }
    }
}
