/*
 * Records that carry a machine's hardware inventory and live metrics in a heartbeat, serialized
 * with System.Text.Json. Each property is mapped to a snake_case JSON key by its attribute, so
 * renaming a C# property leaves the wire format unchanged. InventarioInfo nests lists of memory
 * modules and storage units. MetricasInfo is independent of it. All properties are init-only, so
 * values are fixed once an instance is built.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Sentinel.Core.Modelos;

/// <summary>
/// What the server expects inside the heartbeat "inventory" object.
/// </summary>
public sealed record InventarioInfo
{
    [JsonPropertyName("manufacturer")]     public string? Fabricante { get; init; }
    [JsonPropertyName("model")]            public string? Modelo { get; init; }
    [JsonPropertyName("cpu")]              public string? Cpu { get; init; }
    [JsonPropertyName("cpu_cores")]        public int? CpuNucleos { get; init; }
    [JsonPropertyName("ram_gb")]           public int? RamGb { get; init; }
    /// <summary>
    /// Record equality compares these lists by reference, not by their items, so two inventories
    /// with equal module contents but separate list instances are not equal.
    /// </summary>
    [JsonPropertyName("ram_modules")]      public IReadOnlyList<ModuloMemoriaInfo>? ModulosMemoria { get; init; }
    [JsonPropertyName("storage")]          public IReadOnlyList<UnidadeArmazenamentoInfo>? Armazenamento { get; init; }
    [JsonPropertyName("bios_version")]     public string? VersaoBios { get; init; }
    [JsonPropertyName("os_build")]           public string? BuildSistema { get; init; }
    /// <summary>
    /// System.Text.Json writes DateTime as ISO 8601, and the DateTime's Kind decides whether a
    /// trailing Z or an offset appears.
    /// </summary>
    [JsonPropertyName("os_install_date")]    public DateTime? DataInstalacaoSistemaUtc { get; init; }
    [JsonPropertyName("windows_edition")]    public string? EdicaoWindows { get; init; }
    [JsonPropertyName("windows_edition_id")] public string? EdicaoWindowsId { get; init; }
    [JsonPropertyName("windows_activated")]  public bool? WindowsAtivado { get; init; }
    [JsonPropertyName("windows_license_status")] public string? StatusLicencaWindows { get; init; }
}

public sealed record ModuloMemoriaInfo
{
    [JsonPropertyName("bank")]          public string? Banco { get; init; }
    /// <summary>
    /// Unlike speed, capacity is non-nullable, so a module always serializes a number, 0 when it
    /// was never set.
    /// </summary>
    [JsonPropertyName("capacity_gb")]   public double CapacidadeGb { get; init; }
    [JsonPropertyName("speed_mhz")]     public int? VelocidadeMhz { get; init; }
    [JsonPropertyName("manufacturer")]  public string? Fabricante { get; init; }
}

public sealed record UnidadeArmazenamentoInfo
{
    [JsonPropertyName("model")]       public string? Modelo { get; init; }
    [JsonPropertyName("media_type")]  public string? TipoMidia { get; init; }
    [JsonPropertyName("size_gb")]     public double TamanhoGb { get; init; }
    [JsonPropertyName("serial")]      public string? Serial { get; init; }
}

/// <summary>
/// Live metrics for the heartbeat "metrics" object.
/// </summary>
public sealed record MetricasInfo
{
    /// <summary>
    /// These three percentages always have a value, 0 by default. The fields below are nullable and
    /// can carry null when unknown.
    /// </summary>
    [JsonPropertyName("cpu")]            public double CpuPercent { get; init; }
    [JsonPropertyName("memory")]         public double MemoriaPercent { get; init; }
    [JsonPropertyName("disk")]           public double DiscoPercent { get; init; }
    [JsonPropertyName("temperature")]    public double? TemperaturaC { get; init; }
    [JsonPropertyName("network_up")]     public double? RedeSubidaKbps { get; init; }
    [JsonPropertyName("network_down")]   public double? RedeDescidaKbps { get; init; }
    [JsonPropertyName("ping")]           public long? PingMs { get; init; }
}
