/*
 * Reads and writes Newtonsoft.Json token trees so that numbers stay exact and independent of
 * culture. The parse methods wrap a string, file or reader in a JsonTextReader with date parsing
 * turned off, so date-like strings stay strings. Writing goes through a converter that emits
 * numbers as invariant-culture raw text at round-trip precision, and the JArray and JProperty
 * helpers build JRaw tokens the same way. Extension methods read typed properties: the Find
 * methods return null for a missing property, and the To methods throw KeyNotFoundException
 * instead.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PortableLumberGrader.Model
{
    internal static class JsonHelper
    {
        //
        // PARSING
        //

        public static JObject ParseJsonObjectString(string str, bool loadLineInfo = true)
        {
            using StringReader sr = new StringReader(str);
            return ParseJsonObject(sr, loadLineInfo);
        }

        public static JObject ParseJsonObjectFile(string filePath, bool loadLineInfo = true)
        {
            using StreamReader sr = new StreamReader(filePath);
            return ParseJsonObject(sr, loadLineInfo);
        }

        /// <summary>
        /// JObject.Load throws if the first token is not an object. When loadLineInfo is set,
        /// tokens keep their line and position, which parse errors and later lookups can report.
        /// </summary>
        public static JObject ParseJsonObject(TextReader textReader, bool loadLineInfo = true)
        {
            JsonTextReader jsonReader = new JsonTextReader(textReader);
            jsonReader.DateParseHandling = DateParseHandling.None;
            var token = JObject.Load(jsonReader, new JsonLoadSettings
            {
                LineInfoHandling = loadLineInfo ? LineInfoHandling.Load : LineInfoHandling.Ignore
            });
            return token;
        }

        public static JArray ParseJsonArrayString(string str, bool loadLineInfo = true)
        {
            using StringReader sr = new StringReader(str);
            return ParseJsonArray(sr, loadLineInfo);
        }

        public static JArray ParseJsonArrayFile(string filePath, bool loadLineInfo = true)
        {
            using StreamReader sr = new StreamReader(filePath);
            return ParseJsonArray(sr, loadLineInfo);
        }

        /// <summary>
        /// Same setup as ParseJsonObject, but the top-level token must be an array.
        /// </summary>
        public static JArray ParseJsonArray(TextReader textReader, bool loadLineInfo = true)
        {
            JsonTextReader jsonReader = new JsonTextReader(textReader);
            jsonReader.DateParseHandling = DateParseHandling.None;
            var token = Newtonsoft.Json.Linq.JArray.Load(jsonReader, new JsonLoadSettings
            {
                LineInfoHandling = loadLineInfo ? LineInfoHandling.Load : LineInfoHandling.Ignore
            });
            return token;
        }

        //
        // WRITING
        //

        private class RoundTripJsonConverter : JsonConverter
        {
            /// <summary>
            /// The converter is only passed to WriteTo, so reading is never requested and ReadJson
            /// throws.
            /// </summary>
            public override bool CanRead => false; // read not required for our needs
            public override bool CanWrite => true; // write is required

            /// <summary>
            /// Only these four numeric types are claimed, and any other value is written by the
            /// default path.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                if (objectType == typeof(double) || objectType == typeof(float) || objectType == typeof(decimal) || objectType == typeof(int))
                    return true;
                return false;
            }

            /// <summary>
            /// Each number is written as raw text from the ToString helpers below, so the output
            /// has a dot decimal separator under any culture, and a double keeps 17 significant
            /// digits: 0.1 is written as 0.10000000000000001.
            /// </summary>
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value is double d)
                {
                    writer.WriteRawValue(JsonHelper.ToString(d));
                    return;
                }
                if (value is float f)
                {
                    writer.WriteRawValue(JsonHelper.ToString(f));
                    return;
                }
                if (value is decimal dd)
                {
                    writer.WriteRawValue(JsonHelper.ToString(dd));
                    return;
                }
                if (value is int i)
                {
                    writer.WriteRawValue(JsonHelper.ToString(i));
                    return;
                }
                throw new ArgumentException("Invalid type!");
            }

            public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// WriteJson closes the StringWriter, but the text is still in the StringBuilder, so it can
        /// be read afterwards.
        /// </summary>
        public static string WriteJsonString(JToken token, bool indent)
        {
            StringBuilder sb = new StringBuilder();
            using StringWriter sw = new StringWriter(sb);
            WriteJson(token, indent, sw);
            return sb.ToString();
        }

        public static void WriteJsonFile(JToken token, bool indent, string filePath)
        {
            using StreamWriter sw = new StreamWriter(filePath, append: false);
            WriteJson(token, indent, sw);
        }

        /// <summary>
        /// Disposing the JsonTextWriter closes the underlying writer by default, so textWriter
        /// can't be used once this returns.
        /// </summary>
        public static void WriteJson(JToken token, bool indent, TextWriter textWriter)
        {
            using JsonTextWriter jsonWriter = new JsonTextWriter(textWriter);
            jsonWriter.Formatting = indent ? Formatting.Indented : Formatting.None;
            token.WriteTo(jsonWriter, new RoundTripJsonConverter());
        }

        // convenience methods

        public static JArray JArray(params double[] arr) // convert the double array to a JSON array
        {
            // Each element becomes a JRaw holding G17 text, so it is written verbatim without
            // passing through a JValue double. An empty input gives an empty array.
            object[] a = arr.Select(item => (object)new JRaw(ToString(item))).ToArray();
            return new JArray(a);
        }

        public static JProperty JProperty(string name, double value) // convert the double to a JSON property
        {
            // The value is stored as JRaw text, so it keeps full precision when written.
            return new JProperty(name, new JRaw(ToString(value)));
        }

        public static JProperty JProperty(string name, double? nullableValue) // convert the nullable double to a JSON property
        {
            // A null value becomes a JSON null property rather than being left out.
            if (nullableValue == null)
                return new JProperty(name, (object?)null);
            return JProperty(name, nullableValue.Value);
        }

        public static JProperty JProperty(string name, float value) // convert the float to a JSON property
        {
            // G9 is enough digits for a float to read back to the same value.
            return new JProperty(name, new JRaw(ToString(value)));
        }

        public static JProperty JProperty(string name, decimal value) // convert the decimal to a JSON property
        {
            return new JProperty(name, new JRaw(ToString(value)));
        }

        public static JProperty JProperty(string name, int value) // convert the int to a JSON property
        {
            return new JProperty(name, new JRaw(ToString(value)));
        }

        public static JArray JArray(params int[] arr) // convert the int array to a JSON array
        {
            object[] a = arr.Select(item => (object)new JRaw(ToString(item))).ToArray();
            return new JArray(a);
        }

        public static JProperty JProperty(string name, bool value) // convert the bool to a JSON property
        {
            // Bool and string need no number formatting, so an ordinary JValue is used.
            return new JProperty(name, value);
        }

        public static JProperty JProperty(string name, string value) // convert the string to a JSON property
        {
            return new JProperty(name, value);
        }

        //
        // EXTENSION METHODS
        //

        public static double? FindDouble(this JObject obj, string name)
        {
            // A JSON null is treated like a missing property; a non-numeric token throws from the
            // explicit conversion.
            if (!obj.TryGetValue(name, out var token))
                return null;
            if (token.Type == JTokenType.Null) // conversions from JSON null to e.g. double? are not possible
                return null;
            return (double)token; // note: does not have to be JToken.Value<double?>(), plain conversion preferred
        }

        public static float? FindSingle(this JObject obj, string name) 
        {
            // The explicit JToken conversion throws for token types that can't become a float.
            if (!obj.TryGetValue(name, out var token))
                return null;
            return (float)token; 
        }

        public static decimal? FindDecimal(this JObject obj, string name)
        {
            if (!obj.TryGetValue(name, out var token))
                return null;
            return (decimal)token;
        }

        public static int? FindInt32(this JObject obj, string name)
        {
            if (!obj.TryGetValue(name, out var token))
                return null;
            return (int)token;
        }

        public static bool? FindBoolean(this JObject obj, string name)
        {
            if (!obj.TryGetValue(name, out var token))
                return null;
            return (bool)token;
        }

        public static string? FindString(this JObject obj, string name)
        {
            if (!obj.TryGetValue(name, out var token))
                return null;
            // The string conversion turns a JSON null into null, so it looks the same as a missing
            // property.
            return (string)token;
        }

        public static double ToDouble(this JObject obj, string name)
        {
            // Because FindDouble maps JSON null to null, this throws both for a missing property
            // and for one set to null.
            double? val = obj.FindDouble(name);
            if (val == null)
                throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");
            return val.Value;
        }

        public static double? ToNullableDouble(this JObject obj, string name)
        {
            return obj.FindDouble(name);
        }

        public static float ToSingle(this JObject obj, string name)
        {
            float? val = obj.FindSingle(name);
            if (val == null)
                throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");
            return val.Value;
        }

        public static decimal ToDecimal(this JObject obj, string name)
        {
            decimal? val = obj.FindDecimal(name);
            if (val == null)
                throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");
            return val.Value;
        }

        public static int ToInt32(this JObject obj, string name)
        {
            int? val = obj.FindInt32(name);
            if (val == null)
                throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");
            return val.Value;
        }

        public static bool ToBoolean(this JObject obj, string name)
        {
            bool? val = obj.FindBoolean(name);
            if (val == null)
                throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");
            return val.Value;
        }

        public static string ToString(this JObject obj, string name)
        {
            // A property set to JSON null is reported as missing, like an absent one.
            return obj.FindString(name) ?? throw new KeyNotFoundException("Could not find property name: \"" + name + "\"!");
        }

        private static string ToString(double value)
        {
            // G17 always gives enough digits for the double to read back exactly, for example
            // 1.0/3 becomes 0.33333333333333331.
            return value.ToString("G17", CultureInfo.InvariantCulture);
        }

        private static string ToString(float value)
        {
            return value.ToString("G9", CultureInfo.InvariantCulture);
        }

        private static string ToString(decimal value)
        {
            // Decimal's default format keeps its scale, so 1.50m is written as 1.50.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string ToString(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
