using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObteRo.Infrastructure.Auth
{
    /// <summary>
    /// 使用ログ送信APIへまとめて送るログの要求本文。
    /// </summary>
    public sealed record LogBatchRequest(List<LogEntry> Logs)
    {
        /// <summary>
        /// Property names are camelCase and the log level is written by name, e.g. "Info".
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }
        };

        public string ToJson()
        {
            return JsonSerializer.Serialize(this, JsonOptions);
        }
    }
}
