/*
 * Holds one incoming device event read from JSON, keeping the raw and normalized bodies as
 * unparsed JsonElement values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrintAggregator.Core;

public sealed class DeviceIncomingPayload
{
    public string Id { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    [JsonPropertyName("event_type")] public string? EventType { get; set; }
    [JsonPropertyName("provider_event_id")] public string? ProviderEventId { get; set; }
    [JsonPropertyName("received_at")] public string ReceivedAt { get; set; } = string.Empty;
    /// <summary>
    /// If the key is absent, this stays a default JsonElement whose ValueKind is Undefined.
    /// </summary>
    [JsonPropertyName("raw_payload")] public JsonElement RawPayload { get; set; }
    [JsonPropertyName("normalized_order")] public JsonElement? NormalizedOrder { get; set; }
}
