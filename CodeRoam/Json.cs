/*
 * Thin wrappers over JavaScriptSerializer that write objects, read typed or dictionary-shaped
 * JSON, and pull single values out of deserialized dictionaries. Each call builds a fresh
 * serializer, so no serializer instance is shared between calls.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace CodeRoam
{
    /// <summary>JSON helpers over the .NET Framework serializer (no third-party dependencies).</summary>
    public static class Json
    {
        static JavaScriptSerializer S()
        {
            // MaxJsonLength is raised to int.MaxValue so that large index and state documents are
            // not rejected by the serializer's default length limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        }

        public static string Write(object o) { return S().Serialize(o); }
        public static T Read<T>(string json) { return S().Deserialize<T>(json); }

        public static Dictionary<string, object> Obj(string json)
        {
            return S().Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>Deserialize to a generic object graph.</summary>
        public static object Parse(string json) { return S().DeserializeObject(json); }

        /// <summary>
        /// A missing dictionary, a missing key or a null value all read as an empty string, never
        /// null.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return System.Convert.ToString(v);
        }

        /// <summary>
        /// Same defaults as Str, but it yields 0. A value that is present but not numeric makes
        /// Convert.ToInt64 throw.
        /// </summary>
        public static long Long(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            return System.Convert.ToInt64(v);
        }

        public static Dictionary<string, object> Sub(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v)) return null;
            return v as Dictionary<string, object>;
        }
    }
}
