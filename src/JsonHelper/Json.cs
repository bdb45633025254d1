/*
 * Builds and reads Newtonsoft JObjects: Make turns alternating keys and values into an object or
 * parses text, and each Unmake fetches one, two, three or seven typed values, returning a tuple
 * whose first item is true only when every key was present, non-null and convertible.
 */
using System;
using Newtonsoft.Json.Linq;

namespace JsonHelper
{
    public static class Json
    {
        public static JObject Make(params object[] keysAndValues)
        {
            var json = new JObject();
            // Arguments are read in pairs: Make("type", "server", "message", "hi") gives
            // {"type":"server","message":"hi"}; an odd count reads past the array end and throws,
            // and a key that is not a string throws on the cast.
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                json[(string)keysAndValues[i]] = keysAndValues[i + 1] == null ? JValue.CreateNull() : JToken.FromObject(keysAndValues[i + 1]);
            }
            return json;
        }

        public static JObject Make(string text)
        {
            return JObject.Parse(text);
        }

        private static bool Get<T>(JObject json, string key, out T value)
        {
            value = default;
            var token = json?[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return false;
            }
            // A value of the wrong shape, such as "x" read as int, returns false instead of
            // throwing.
            try
            {
                value = token.ToObject<T>();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static (bool, T1) Unmake<T1>(JObject json, string key1)
        {
            return Get(json, key1, out T1 value1) ? (true, value1) : default;
        }

        public static (bool, T1, T2) Unmake<T1, T2>(JObject json, string key1, string key2)
        {
            // The single & runs every Get, and any failure returns default, so all items come back
            // as defaults even when some values converted.
            return Get(json, key1, out T1 value1) & Get(json, key2, out T2 value2) ? (true, value1, value2) : default;
        }

        public static (bool, T1, T2, T3) Unmake<T1, T2, T3>(JObject json, string key1, string key2, string key3)
        {
            return Get(json, key1, out T1 value1) & Get(json, key2, out T2 value2) & Get(json, key3, out T3 value3)
                ? (true, value1, value2, value3) : default;
        }

        public static (bool, T1, T2, T3, T4, T5, T6, T7) Unmake<T1, T2, T3, T4, T5, T6, T7>(JObject json,
            string key1, string key2, string key3, string key4, string key5, string key6, string key7)
        {
            return Get(json, key1, out T1 value1) & Get(json, key2, out T2 value2) & Get(json, key3, out T3 value3)
                & Get(json, key4, out T4 value4) & Get(json, key5, out T5 value5) & Get(json, key6, out T6 value6)
                & Get(json, key7, out T7 value7)
                ? (true, value1, value2, value3, value4, value5, value6, value7) : default;
        }
    }
}
