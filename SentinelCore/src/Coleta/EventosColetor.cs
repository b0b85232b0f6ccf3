using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Coleta;

/// <summary>Eventos críticos e de erro dos logs System e Application, os mais recentes primeiro.</summary>
public sealed class EventosColetor : IEventosColetor
{
    private static readonly string[] Logs = ["System", "Application"];

    /// <summary>Teto por log e por coleta, para um driver que inunda o log não estourar o envio.</summary>
    private const int MaximoPorLog = 200;

    private readonly ILogger<EventosColetor> _log;

    public EventosColetor(ILogger<EventosColetor> log)
    {
        _log = log;
    }

    public Task<IReadOnlyList<EventoWindows>> ColetarDesdeAsync(DateTime desdeUtc, CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<EventoWindows>>(() =>
        {
            var desde = desdeUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            var eventos = new List<EventoWindows>();
            foreach (var nomeLog in Logs)
            {
                try
                {
                    var consulta = new EventLogQuery(nomeLog, PathType.LogName,
                        $"*[System[(Level=1 or Level=2) and TimeCreated[@SystemTime>'{desde}']]]")
                    {
                        ReverseDirection = true,
                    };
                    using var leitor = new EventLogReader(consulta);
                    for (var lidos = 0; lidos < MaximoPorLog && leitor.ReadEvent() is { } registro; lidos++)
                    {
                        using (registro)
                        {
                            ct.ThrowIfCancellationRequested();
                            eventos.Add(new EventoWindows
                            {
                                Log = nomeLog,
                                Provedor = registro.ProviderName,
                                EventoId = registro.Id,
                                Nivel = registro.Level == 1 ? "Critical" : "Error",
                                Mensagem = Descricao(registro),
                                OcorreuEmUtc = registro.TimeCreated?.ToUniversalTime() ?? DateTime.UtcNow,
                            });
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogDebug(ex, "Log de eventos {Log} indisponível.", nomeLog);
                }
            }
            return eventos;
        }, ct);

    private static string? Descricao(EventRecord registro)
    {
        // O texto depende da DLL de mensagens do provedor, que pode não estar instalada.
        try { return registro.FormatDescription(); }
        catch { return null; }
    }
}
