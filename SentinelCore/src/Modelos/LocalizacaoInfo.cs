/*
 * Immutable location record with a nested network fingerprint; its three enum fields are written
 * as names rather than numbers through JsonStringEnumConverter.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

public sealed record LocalizacaoInfo
{
    /// <summary>
    /// Required, so deserializing JSON without lat, lng or source throws instead of yielding zero
    /// coordinates.
    /// </summary>
    [JsonPropertyName("lat")] public required double Latitude { get; init; }
    [JsonPropertyName("lng")] public required double Longitude { get; init; }
    [JsonPropertyName("accuracy_m")] public double? PrecisaoMetros { get; init; }
    [JsonPropertyName("source"), JsonConverter(typeof(JsonStringEnumConverter))]
    public required FonteLocalizacao Fonte { get; init; }
    /// <summary>
    /// The initializer runs on construction, so a deserialized payload lacking captured_at gets the
    /// time of parsing, not of capture.
    /// </summary>
    [JsonPropertyName("captured_at")] public DateTime CapturadoEmUtc { get; init; } = DateTime.UtcNow;
    [JsonPropertyName("consent_at")] public DateTime? ConsentimentoEmUtc { get; init; }
    [JsonPropertyName("windows_source")] public string? OrigemWindows { get; init; }
    [JsonPropertyName("network")] public ImpressaoRedeInfo? Rede { get; init; }
    [JsonPropertyName("user_context")] public bool ContextoCapturaUsuario { get; init; }
    [JsonPropertyName("confidence"), JsonConverter(typeof(JsonStringEnumConverter))]
    public ConfiancaLocalizacao Confianca { get; init; }
    [JsonPropertyName("origin"), JsonConverter(typeof(JsonStringEnumConverter))]
    public OrigemPosicao Origem { get; init; }
}

public sealed record ImpressaoRedeInfo
{
    /// <summary>
    /// Short keys keep the fingerprint compact; the version starts at 1 and both lists start empty
    /// when their keys are absent.
    /// </summary>
    [JsonPropertyName("v")] public int Versao { get; init; } = 1;
    [JsonPropertyName("gw")] public IReadOnlyList<string> GatewayHashes { get; init; } = [];
    [JsonPropertyName("ssid")] public IReadOnlyList<string> SsidHashes { get; init; } = [];
}
