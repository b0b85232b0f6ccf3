namespace Sentinel.Core.Armazenamento;

/// <summary>
/// Patrimônio local (C:\ProgramData\Sentinel\patrimonio.txt), gravado em texto puro.
/// </summary>
public static class PatrimonioStore
{
    private const string Arquivo = "patrimonio.txt";

    public static string? Ler()
    {
        return ArquivoJson.LerTexto(Arquivo);
    }

    public static void Salvar(string patrimonio)
    {
        // Trimmed on save and also on read by LerTexto.
        ArquivoJson.SalvarTexto(Arquivo, patrimonio.Trim());
    }
}
