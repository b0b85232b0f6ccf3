using System.Net.Http;
using Microsoft.Extensions.Logging;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Api.Transporte;

/// <summary>
/// Transporte que reutiliza as rotas atuais do servidor:
/// <c>POST /api/machines</c>, <c>POST /api/metrics</c> e <c>POST /api/events/batch</c>, uma a uma.
/// É o comportamento do agente até o servidor migrar para <c>POST /api/telemetry</c>.
/// </summary>
/// <remarks>
/// As rotas antigas só aceitam o subconjunto que já mapeavam (nome, CPU/RAM/disco/temperatura/rede/ping,
/// ping de IP, eventos em lote). O restante do payload é descartado e registrado em aviso único no log do
/// agente, para a diferença ficar visível sem poluir o log agendado a cada ciclo.
/// </remarks>
public sealed class TransporteLegado : ITelemetriaTransporte
{
    /// <summary>
    /// The client is resolved through a factory on each send, not held, so every send uses the
    /// client current at that moment.
    /// </summary>
    private readonly Func<ISentinelApiClient> _cliente;
    private readonly ILogger<TransporteLegado> _log;
    private bool _avisoDeDescarteRegistrado;

    /// <inheritdoc />
    public string Nome => "legado (/api/machines + /api/metrics + /api/events/batch)";

    public TransporteLegado(Func<ISentinelApiClient> cliente, ILogger<TransporteLegado> log)
    {
        _cliente = cliente;
        _log = log;
    }

    /// <inheritdoc />
    public Task<ResultadoApi> EnviarAsync(TelemetriaPayload payload, CancellationToken ct = default) =>
        EnviarViaAsync(_cliente().EnviarAsync, payload, ct);

    /// <summary>
    /// Envia pelas rotas antigas do <b>site principal</b> — o caminho de failover do
    /// <see cref="TransporteComFailover"/> quando a VPS de métricas cai. Usa o mesmo
    /// <c>ISentinelApiClient</c> (nome, CPU/RAM/disco/rede, eventos em lote), com as requisições
    /// assinadas para o <c>AuthBaseUrl</c> configurado. Campos que as rotas antigas não aceitam são
    /// descartados, como em <see cref="EnviarAsync"/>.
    /// </summary>
    public Task<ResultadoApi> EnviarAoSiteAsync(TelemetriaPayload payload, CancellationToken ct = default) =>
        EnviarViaAsync(_cliente().EnviarAoSiteAssinadoAsync, payload, ct);

    /// <summary>
    /// Both the VPS and site paths share this sequence; only the signing delegate differs.
    /// </summary>
    private async Task<ResultadoApi> EnviarViaAsync(EnvioAssinado cliente, TelemetriaPayload payload, CancellationToken ct)
    {
        // The flag is set on the first call whatever the payload, so later payloads with other
        // extra fields never log a warning.
        RegistrarDescarteUmaVez(payload);

        // The machine is sent first and any failure stops the chain, so metrics and events are
        // never sent for a machine whose upsert failed.
        var resultado = await EnviarMaquinaAsync(cliente, payload, ct).ConfigureAwait(false);
        if (!resultado.Sucesso) return resultado;

        if (payload.Metricas is not null)
        {
            resultado = await EnviarMetricasAsync(cliente, payload, ct).ConfigureAwait(false);
            if (!resultado.Sucesso) return resultado;
        }

        var eventos = payload.Eventos;
        // An empty event list skips the batch call instead of posting an empty array.
        if (eventos is not null && eventos.Count > 0)
        {
            resultado = await EnviarEventosAsync(cliente, payload, ct).ConfigureAwait(false);
            if (!resultado.Sucesso) return resultado;
        }

        // A partial send is never reported: either every applicable route succeeded or the first
        // failure is returned.
        return ResultadoApi.Ok("Telemetria enviada (modo legado).");
    }

    private static Task<ResultadoApi> EnviarMaquinaAsync(EnvioAssinado cliente, TelemetriaPayload payload, CancellationToken ct)
    {
        var corpo = new Dictionary<string, object?>
        {
            ["name"] = payload.Maquina.Hostname,
            ["serial"] = payload.Maquina.Serial,
            // IP é obrigatório na rota legada de máquina; sem IP real vai o placeholder 0.0.0.0.
            ["ip"] = string.IsNullOrWhiteSpace(payload.Maquina.Ip) ? "0.0.0.0" : payload.Maquina.Ip,
            ["mac"] = payload.Maquina.Mac,
            ["os"] = payload.Maquina.SistemaOperacional,
            ["status"] = "online",
            ["last_boot_at"] = payload.Maquina.UltimoBootUtc?.ToString("o"),
            ["software_version"] = payload.Agente.Versao,
        };

        // Location, security and battery fields are added only when their group exists, so missing
        // groups omit the keys instead of sending nulls.
        if (payload.Localizacao is { } loc)
        {
            corpo["lat"] = loc.Latitude;
            corpo["lng"] = loc.Longitude;
            corpo["location_accuracy"] = loc.PrecisaoMetros;
        }

        if (payload.Seguranca is { } seg)
        {
            corpo["antivirus_name"] = seg.AntivirusNome;
            corpo["antivirus_enabled"] = seg.AntivirusAtivo;
            corpo["antivirus_up_to_date"] = seg.AntivirusAtualizado;
            corpo["pending_updates_count"] = seg.AtualizacoesPendentes;
        }

        if (payload.Bateria is { } bat)
            corpo["has_battery"] = bat.Presente;

        // Empty disk and process lists omit the key entirely.
        if (payload.Discos is { Count: > 0 })
        {
            corpo["disks"] = payload.Discos.Select(d => new Dictionary<string, object?>
            {
                ["drive"] = d.Unidade, ["percent"] = d.UsadoPercent, ["free_gb"] = d.LivreGb, ["total_gb"] = d.TotalGb,
            }).ToList();
        }

        if (payload.TopProcessos is { Count: > 0 })
        {
            corpo["top_processes"] = payload.TopProcessos.Select(p => new Dictionary<string, object?>
            {
                ["name"] = p.Nome, ["cpu"] = p.CpuSegundos, ["memory_mb"] = p.MemoriaMb,
            }).ToList();
        }

        return cliente(HttpMethod.Post, "/api/machines", corpo, "Máquina atualizada.", ct);
    }

    private static Task<ResultadoApi> EnviarMetricasAsync(EnvioAssinado cliente, TelemetriaPayload payload, CancellationToken ct)
    {
        // Only called when Metricas is not null, which the check in EnviarViaAsync guarantees.
        var m = payload.Metricas!;
        var corpo = new Dictionary<string, object?>
        {
            ["machine_name"] = payload.Maquina.Hostname,
            ["cpu"] = m.CpuPercent,
            ["memory"] = m.MemoriaPercent,
            ["disk"] = m.DiscoPercent,
            ["temperature"] = m.TemperaturaC,
            ["network_up"] = m.RedeSubidaKbps,
            ["network_down"] = m.RedeDescidaKbps,
            ["battery"] = payload.Bateria?.Percent,
            ["ping"] = m.PingMs,
        };
        return cliente(HttpMethod.Post, "/api/metrics", corpo, "Métricas enviadas.", ct);
    }

    private static Task<ResultadoApi> EnviarEventosAsync(EnvioAssinado cliente, TelemetriaPayload payload, CancellationToken ct)
    {
        var corpo = new Dictionary<string, object?>
        {
            ["machine_name"] = payload.Maquina.Hostname,
            ["eventos"] = payload.Eventos!.Select(e => new Dictionary<string, object?>
            {
                ["log_name"] = e.Log,
                ["provider_name"] = e.Provedor,
                ["event_id"] = e.EventoId,
                ["level"] = e.Nivel,
                ["message"] = e.Mensagem,
                ["occurred_at"] = e.OcorreuEmUtc.ToString("o"),
            }).ToList(),
        };
        return cliente(HttpMethod.Post, "/api/events/batch", corpo, "Eventos enviados.", ct);
    }

    private void RegistrarDescarteUmaVez(TelemetriaPayload payload)
    {
        if (_avisoDeDescarteRegistrado) return;
        _avisoDeDescarteRegistrado = true;

        var faltando = new List<string>();
        if (payload.Bateria?.SaudePercent is not null) faltando.Add("saúde da bateria");
        if (payload.Inventario is not null) faltando.Add("inventário detalhado (pentes de memória, discos físicos, BIOS)");
        if (payload.Seguranca?.FirewallAtivo is not null) faltando.Add("firewall");
        if (payload.Seguranca?.DiscoCriptografado is not null) faltando.Add("criptografia de disco");
        if (payload.Localizacao is not null) faltando.Add("fonte da localização");
        if (payload.Maquina.UsuarioLogado is not null) faltando.Add("usuário logado");
        if (payload.Diagnostico is not null) faltando.Add("auto-diagnóstico do agente (saúde dos módulos, fila offline)");

        // When none of the dropped groups are present, nothing is logged, yet the flag stays set.
        if (faltando.Count == 0) return;

        _log.LogWarning(
            "Transporte legado ativo: {Quantidade} grupo(s) de dados coletados não têm campo nas rotas atuais e não serão enviados ({Campos}). " +
            "Implemente POST /api/telemetry no servidor e defina Sentinel:UsarTransporteLegado=false. Ver docs/API-SERVIDOR.md.",
            faltando.Count, string.Join(", ", faltando));
    }
}
