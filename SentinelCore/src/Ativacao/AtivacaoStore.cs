using Sentinel.Core.Armazenamento;

namespace Sentinel.Core.Ativacao;

/// <summary>Estado local da ativação (ativacao.json no diretório compartilhado).</summary>
public sealed class SituacaoAtivacao
{
    public EstadoAtivacao Estado { get; set; }

    /// <summary>Chave guardada para a retomada de uma ativação pendente.</summary>
    public string? ChaveProdutoNormalizada { get; set; }

    public DateTime? UltimaTentativaUtc { get; set; }

    public int Tentativas { get; set; }

    /// <summary>Marcado pelo instalador quando a instalação foi feita sem rede.</summary>
    public bool InstalacaoOffline { get; set; }

    public string? UltimaMensagem { get; set; }

    public DateTime? AtivadoEmUtc { get; set; }

    public string? Patrimonio { get; set; }

    public string? HostnameAtivado { get; set; }

    public string? SerialAtivado { get; set; }
}

public static class AtivacaoStore
{
    private const string Arquivo = "ativacao.json";

    public static SituacaoAtivacao Ler() => ArquivoJson.Ler(Arquivo, () => new SituacaoAtivacao());

    /// <summary>Ler-alterar-gravar, como no <see cref="EstadoAgenteStore"/>.</summary>
    public static void Atualizar(Action<SituacaoAtivacao> alteracao)
    {
        var situacao = Ler();
        alteracao(situacao);
        ArquivoJson.Salvar(Arquivo, situacao);
    }
}
