using Sentinel.Core.Api;
using Sentinel.Core.Modelos;

namespace Sentinel.Core.Armazenamento;

/// <summary>Estado do agente gravado pelo serviço - a UI apenas lê e exibe.</summary>
public sealed class EstadoAgente
{
    public string? VersaoAgente { get; set; }

    public DateTime? IniciadoEmUtc { get; set; }

    public MetricasInfo? UltimasMetricas { get; set; }

    public BateriaInfo? UltimaBateria { get; set; }

    /// <summary>
    /// Fabricante/modelo/CPU/RAM/BIOS coletados junto com o último envio de métricas.
    /// </summary>
    public InventarioInfo? UltimoInventario { get; set; }

    /// <summary>
    /// Itens de segurança coletados junto com o último envio de métricas.
    /// </summary>
    public SegurancaInfo? UltimaSeguranca { get; set; }

    /// <summary>
    /// Última localização coletada pelo agente (GPS ou IP, conforme a origem).
    /// </summary>
    public LocalizacaoInfo? UltimaLocalizacao { get; set; }

    public IReadOnlyList<DiscoInfo>? UltimosDiscos { get; set; }

    public DateTime? UltimoEnvioUtc { get; set; }

    public string? UltimoErroEnvio { get; set; }

    /// <summary>
    /// Cumulative counters, kept across restarts because they are saved in the file.
    /// </summary>
    public int EnviosComSucesso { get; set; }

    public int EnviosComFalha { get; set; }

    /// <summary>Conta um envio de telemetria: o sucesso guarda o instante e limpa o erro, a falha guarda a mensagem.</summary>
    public void RegistrarEnvio(ResultadoApi resultado)
    {
        if (resultado.Sucesso)
        {
            UltimoEnvioUtc = DateTime.UtcNow;
            UltimoErroEnvio = null;
            EnviosComSucesso++;
        }
        else
        {
            UltimoErroEnvio = resultado.Mensagem;
            EnviosComFalha++;
        }
    }

    /// <summary>
    /// Quando o agente enviou o lote de eventos de segurança mais recente (independente do
    /// resultado). Distinto de <see cref="UltimoEnvioUtc"/>, que é da última métrica enviada.
    /// </summary>
    public DateTime? UltimoEnvioEventosUtc { get; set; }

    /// <summary>Quantos eventos de segurança o agente mandou no último lote.</summary>
    public int UltimoTotalEventosEnviados { get; set; }

    public string? Patrimonio { get; set; }

    /// <summary>Há uma atualização baixada aguardando ser aplicada.</summary>
    public bool AtualizacaoPendente { get; set; }

    public string? VersaoPendente { get; set; }

    /// <summary>Quando a atualização pendente foi baixada (UTC).</summary>
    public DateTime? AtualizacaoBaixadaEmUtc { get; set; }

    /// <summary>Atualização mandatória.</summary>
    public bool AtualizacaoForcada { get; set; }

    /// <summary>Quantas vezes já se tentou aplicar a atualização mandatória sem sucesso.</summary>
    public int TentativasAplicarAtualizacao { get; set; }

    /// <summary>Nome que a máquina deve receber no próximo boot.</summary>
    public string? RenomeacaoPendenteReinicio { get; set; }
}

public static class EstadoAgenteStore
{
    private const string Arquivo = "estado_agente.json";

    public static EstadoAgente Ler()
    {
        return ArquivoJson.Ler(Arquivo, () => new EstadoAgente());
    }

    public static void Salvar(EstadoAgente estado)
    {
        ArquivoJson.Salvar(Arquivo, estado);
    }

    /// <summary>
    /// Read-modify-write with no lock: two processes updating at the same time can overwrite each
    /// other's change.
    /// </summary>
    public static void Atualizar(Action<EstadoAgente> alteracao)
    {
        var estado = Ler();
        alteracao(estado);
        Salvar(estado);
    }
}
