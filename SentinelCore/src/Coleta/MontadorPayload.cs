using Sentinel.Core.Armazenamento;
using Sentinel.Core.Atualizacao;
using Sentinel.Core.Ativacao;
using Sentinel.Core.Modelos;
using Sentinel.Core.Registro;

namespace Sentinel.Core.Coleta;

/// <summary>
/// Monta o snapshot do que o agente já coletou. Aceita dados parciais: basta a identidade para
/// montar um payload, e cada <c>Definir*</c> preenche uma fatia conforme as camadas de coleta vão
/// terminando — sem esperar a coleta mais lenta do ciclo. O esqueleto da instalação manda o que tem
/// disponível cedo; a telemetria pesada pode chegar num ciclo seguinte.
/// Thread-safe: Montar() lê enquanto ColetorRapido/ColetorSeguranca escrevem — um ciclo nunca pega
/// metade de um snapshot, e um Definir* concorrente não descarta dados.
/// </summary>
public sealed class MontadorPayload
{
    private readonly IAutoAtualizador _atualizador;
    private readonly string _modo;
    private readonly RegistroSaudeModulos? _saude;
    private readonly object _trava = new();

    private MaquinaInfo? _maquina;
    private InventarioInfo? _inventario;
    private MetricasInfo? _metricas;
    private BateriaInfo? _bateria;
    private LocalizacaoInfo? _localizacao;
    private SegurancaInfo? _seguranca;
    private IReadOnlyList<DiscoInfo>? _discos;
    private IReadOnlyList<ProcessoInfo>? _processos;

    public MontadorPayload(IAutoAtualizador atualizador, string modo, RegistroSaudeModulos? saude = null)
    {
        _atualizador = atualizador;
        _modo = modo;
        _saude = saude;
    }

    public void DefinirMaquina(MaquinaInfo maquina) { lock (_trava) _maquina = maquina; }
    public void DefinirInventario(InventarioInfo inventario) { lock (_trava) _inventario = inventario; }
    public void DefinirMetricas(MetricasInfo metricas) { lock (_trava) _metricas = metricas; }
    public void DefinirBateria(BateriaInfo bateria) { lock (_trava) _bateria = bateria; }
    public void DefinirLocalizacao(LocalizacaoInfo localizacao) { lock (_trava) _localizacao = localizacao; }

    /// <summary>
    /// Security, disks and processes are swapped together under one lock so a payload never mixes
    /// lists from different collections.
    /// </summary>
    public void DefinirSeguranca(SegurancaInfo seguranca, IReadOnlyList<DiscoInfo> discos, IReadOnlyList<ProcessoInfo> processos)
    {
        lock (_trava)
        {
            _seguranca = seguranca;
            _discos = discos;
            _processos = processos;
        }
    }

    /// <summary>Tem o mínimo para montar um payload (a identidade da máquina no servidor).</summary>
    public bool TemIdentidade { get { lock (_trava) return _maquina != null; } }

    public TelemetriaPayload? Montar(IReadOnlyList<EventoWindows>? eventos = null)
    {
        lock (_trava)
        {
            // Without a machine identity there is no payload at all; every other slice may still
            // be null and goes out as null.
            if (_maquina == null) return null;

            // Built entirely under the lock, so Define calls running at the same time cannot leave
            // the snapshot with security from one cycle and disks from another.
            return new TelemetriaPayload
            {
                Agente = new AgenteInfo
                {
                    Versao = _atualizador.VersaoAtual,
                    Modo = _modo,
                    ColetadoEmUtc = DateTime.UtcNow,
                },
                Maquina = _maquina,
                Inventario = _inventario,
                Metricas = _metricas,
                Bateria = _bateria,
                Localizacao = _localizacao,
                Seguranca = _seguranca,
                Discos = _discos,
                TopProcessos = _processos,
                Eventos = eventos,
                Diagnostico = MontarDiagnostico(),
            };
        }
    }

    private DiagnosticoAgente MontarDiagnostico()
    {
        var estado = EstadoAgenteStore.Ler();
        var ativacao = AtivacaoStore.Ler();

        // Clamped at zero so a clock moved backwards after start never gives a negative uptime;
        // with no recorded start the field stays null.
        long? uptime = estado.IniciadoEmUtc is { } inicio
            ? (long)Math.Max(0, (DateTime.UtcNow - inicio).TotalSeconds)
            : null;

        // Null when no health registry was given; an empty snapshot is also sent as null further
        // down.
        var modulos = _saude?.Instantaneo()
            .Select(m => new SaudeModuloInfo
            {
                Nome = m.Nome,
                UltimoSucessoUtc = m.UltimoSucessoUtc,
                UltimaFalhaUtc = m.UltimaFalhaUtc,
                UltimoErro = m.UltimoErro,
                FalhasConsecutivas = m.FalhasConsecutivas,
            }).ToList();

        return new DiagnosticoAgente
        {
            UptimeSegundos = uptime,
            IniciadoEmUtc = estado.IniciadoEmUtc,
            EstadoAtivacao = ativacao.Estado switch
            {
                EstadoAtivacao.Ativado => "ativado",
                EstadoAtivacao.Pendente => "pendente",
                EstadoAtivacao.Recusado => "recusado",
                _ => "nao_ativado",
            },
            AtualizacaoPendente = _atualizador.AtualizacaoPendente || estado.AtualizacaoPendente,
            FilaOfflinePendentes = FilaOffline.ContarPendentes(),
            EnviosComSucesso = estado.EnviosComSucesso,
            EnviosComFalha = estado.EnviosComFalha,
            UltimoErroEnvio = estado.UltimoErroEnvio,
            Modulos = modulos is { Count: > 0 } ? modulos : null,
        };
    }
}
