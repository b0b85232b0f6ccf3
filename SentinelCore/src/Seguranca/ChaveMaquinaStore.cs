namespace Sentinel.Core.Seguranca;

/// <summary>Chave da máquina (<c>machine_key</c>) recebida na ativação; assina toda chamada à API.</summary>
public static class ChaveMaquinaStore
{
    private const string Arquivo = "chave_maquina.dat";

    public static string? Ler() => SegredoLocal.Ler(Arquivo);

    public static void Salvar(string chave) => SegredoLocal.Salvar(Arquivo, chave.Trim());
}
