namespace Sentinel.Core.Armazenamento;

/// <summary>
/// Consentimento do usuário para o Sentinel coletar localização (GPS ou aproximada por IP) e
/// enviar ao servidor. Gravado em C:\ProgramData\Sentinel\consentimento_localizacao.json.
/// </summary>
public sealed class Consentimento
{
    public bool Aceito { get; set; }

    public DateTime? AceitoEmUtc { get; set; }

    public bool Ativo { get; set; }
}

public static class ConsentimentoStore
{
    private const string Arquivo = "consentimento_localizacao.json";

    public static Consentimento Ler()
    {
        return ArquivoJson.Ler(Arquivo, () => new Consentimento());
    }

    public static void Salvar(Consentimento consentimento)
    {
        ArquivoJson.Salvar(Arquivo, consentimento);
    }

    /// <summary>
    /// A localização só pode ser coletada com o consentimento aceito e ativo.
    /// </summary>
    public static bool PodeColetarLocalizacao()
    {
        var consentimento = Ler();
        // Both flags must be true; the default with no file is false and false, so no consent
        // means no collection.
        return consentimento is not null && consentimento.Aceito && consentimento.Ativo;
    }
}
