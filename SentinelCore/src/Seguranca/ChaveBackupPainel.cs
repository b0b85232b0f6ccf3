using System.Security.Cryptography;
using System.Text;
using Sentinel.Core.Ativacao;

namespace Sentinel.Core.Seguranca;

/// <summary>
/// Chave backup do painel, gerada na ativação (25 símbolos, no formato da chave do produto) e
/// guardada pelo DPAPI. Chega à equipe pelo envio de chaves ao site e destrava o painel offline
/// mesmo sem a chave da máquina.
/// </summary>
public static class ChaveBackupPainel
{
    private const string Arquivo = "chave_backup_painel.dat";

    public static bool Existe => Ler() is not null;

    public static string? Ler() => SegredoLocal.Ler(Arquivo);

    /// <summary>Gera só se ainda não houver: a chave já enviada ao site continua valendo.</summary>
    public static void GerarEGuardar()
    {
        if (Existe) return;
        SegredoLocal.Salvar(Arquivo, ChaveProduto.Gerar(RandomNumberGenerator.GetBytes(24)));
    }

    public static bool Conferir(string segredo) =>
        Ler() is { } chave
        && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(ChaveProduto.Normalizar(segredo)),
            Encoding.UTF8.GetBytes(ChaveProduto.Normalizar(chave)));
}
