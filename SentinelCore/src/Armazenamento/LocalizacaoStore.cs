using Sentinel.Core.Modelos;

namespace Sentinel.Core.Armazenamento;

/// <summary>
/// Última localização coletada pelo agente, gravada em C:\ProgramData\Sentinel\ultima_localizacao.json.
/// </summary>
public static class LocalizacaoStore
{
    private const string Arquivo = "ultima_localizacao.json";

    /// <summary>
    /// Por quanto tempo uma localização gravada é considerada "fresca o bastante" para ser reutilizada
    /// sem esperar uma nova coleta.
    /// </summary>
    public static readonly TimeSpan ValidadeCache = TimeSpan.FromHours(2);

    public static LocalizacaoInfo? Ler()
    {
        // Returns null when there is no file or it cannot be read.
        return ArquivoJson.Ler(Arquivo, () => (LocalizacaoInfo?)null);
    }

    public static void Salvar(LocalizacaoInfo localizacao)
    {
        ArquivoJson.Salvar(Arquivo, localizacao);
    }

    /// <summary>Igual a <see cref="Ler"/>, mas so devolve a leitura se ela foi capturada dentro de
    /// <see cref="ValidadeCache"/> - null caso contrario.</summary>
    public static LocalizacaoInfo? LerSeFresco()
    {
        var localizacao = Ler();
        if (localizacao is null)
        {
            return null;
        }

        // Example: captured at 10:00 UTC, it is still returned at 12:00 and becomes null after
        // that. A future capture time also counts as fresh.
        return (DateTime.UtcNow - localizacao.CapturadoEmUtc) <= ValidadeCache ? localizacao : null;
    }

    /// <summary>Apaga o cache de localizacao.</summary>
    public static void Limpar()
    {
        ArquivoJson.Excluir(Arquivo);
    }
}
