// Stand-in for the Jil JSON library (not served by NuGet here). Only the members that this
// project calls are written; the work is handed on to Newtonsoft.Json.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Jil
{
    public enum DateTimeFormat
    {
        MillisecondsSinceUnixEpoch,
        ISO8601
    }

    public sealed class Options
    {
        public static readonly Options Default = new Options();

        public bool PrettyPrint { get; }
        public bool ExcludeNulls { get; }
        public bool IsJSONP { get; }
        public DateTimeFormat DateFormat { get; }

        public Options(bool prettyPrint = false, bool excludeNulls = false, bool jsonp = false, DateTimeFormat dateFormat = DateTimeFormat.MillisecondsSinceUnixEpoch)
        {
            PrettyPrint = prettyPrint;
            ExcludeNulls = excludeNulls;
            IsJSONP = jsonp;
            DateFormat = dateFormat;
        }

        /// <summary>
        /// IsJSONP is stored but never used here. When it is set, Jil escapes U+2028 and U+2029 in
        /// strings.
        /// </summary>
        internal JsonSerializer Serializer()
        {
            var settings = new JsonSerializerSettings
            {
                Formatting = PrettyPrint ? Formatting.Indented : Formatting.None,
                NullValueHandling = ExcludeNulls ? NullValueHandling.Ignore : NullValueHandling.Include,
            };
            if (DateFormat == DateTimeFormat.MillisecondsSinceUnixEpoch)
                settings.Converters.Add(new UnixMillisecondsConverter());
            else
                settings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
            return JsonSerializer.Create(settings);
        }

        private sealed class UnixMillisecondsConverter : DateTimeConverterBase
        {
            private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
                => writer.WriteValue((long)(((DateTime)value).ToUniversalTime() - Epoch).TotalMilliseconds);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
                => reader.TokenType == JsonToken.Integer ? Epoch.AddMilliseconds(Convert.ToInt64(reader.Value)) : Convert.ToDateTime(reader.Value);
        }
    }

    public static class JSON
    {
        public static string Serialize<T>(T data, Options options = null)
        {
            using (var writer = new StringWriter())
            {
                Serialize(data, writer, options);
                return writer.ToString();
            }
        }

        public static void Serialize<T>(T data, TextWriter output, Options options = null)
            => (options ?? Options.Default).Serializer().Serialize(output, data, typeof(T));

        public static T Deserialize<T>(string text, Options options = null)
        {
            using (var reader = new StringReader(text))
                return Deserialize<T>(reader, options);
        }

        public static T Deserialize<T>(TextReader reader, Options options)
            => (T)(options ?? Options.Default).Serializer().Deserialize(reader, typeof(T));
    }
}
