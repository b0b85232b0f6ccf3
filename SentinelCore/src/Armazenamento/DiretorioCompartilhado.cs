namespace Sentinel.Core.Armazenamento;

/// <summary>
/// Raiz fixa no ProgramData onde ficam os stores compartilhados entre UI e serviço.
/// Toda I/O em C:\ProgramData\Sentinel passa por aqui - o caminho e o override de teste
/// ficam num único lugar.
/// </summary>
public static class DiretorioCompartilhado
{
    public const string VariavelOverride = "SENTINEL_SHARED_DIR_OVERRIDE";

    /// <summary>
    /// The environment variable is read on every access, so setting it at runtime redirects every
    /// later read and write.
    /// </summary>
    public static string Caminho =>
        Environment.GetEnvironmentVariable(VariavelOverride) ?? @"C:\ProgramData\Sentinel";

    /// <summary>
    /// Caminho completo de um arquivo dentro do diretório compartilhado, criando a pasta se preciso.
    /// </summary>
    public static string Arquivo(string nome)
    {
        // A failure creating the folder is ignored; the file operation that follows fails and is
        // handled by the caller.
        try { Directory.CreateDirectory(Caminho); } catch { }
        return Path.Combine(Caminho, nome);
    }
}
