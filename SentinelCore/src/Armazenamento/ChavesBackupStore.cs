using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Sentinel.Core.Armazenamento;

/// <summary>
/// Armazena a chave de recuperação do BitLocker da máquina, cifrada com DPAPI (escopo LocalMachine)
/// e gravada em base64. Best-effort em toda I/O — nunca lança.
/// </summary>
public static class ChavesBackupStore
{
    private const string Arquivo = "chaves_backup.dat";

    private sealed class Conteudo
    {
        public string? BitLockerKey { get; set; }

        public DateTime ColetadoEmUtc { get; set; }
    }

    /// <summary>
    /// A null or whitespace key is still saved as an entry with no key, replacing any key stored
    /// before.
    /// </summary>
    public static void SalvarBitLocker(string? chaveRecuperacao)
    {
        try
        {
            var conteudo = new Conteudo
            {
                BitLockerKey = string.IsNullOrWhiteSpace(chaveRecuperacao) ? null : chaveRecuperacao.Trim(),
                ColetadoEmUtc = DateTime.UtcNow
            };

            var json = JsonSerializer.Serialize(conteudo);
            // LocalMachine scope means any process on this machine can decrypt it (both the UI and
            // the service), but another machine cannot.
            var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.LocalMachine);

            // A failed write is swallowed, and no error reaches the caller.
            ArquivoJson.SalvarTexto(Arquivo, Convert.ToBase64String(cifrado));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lê a chave de recuperação BitLocker do armazenamento cifrado. Devolve null se não houver
    /// chave gravada ou se a leitura/decifragem falhar.
    /// </summary>
    public static string? LerBitLocker()
    {
        try
        {
            var texto = ArquivoJson.LerTexto(Arquivo);
            if (string.IsNullOrWhiteSpace(texto))
            {
                return null;
            }

            // Invalid base64, a failed decryption or bad JSON all end up in the catch and return
            // null.
            var bytes = Convert.FromBase64String(texto);
            var decifrado = ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine);
            var conteudo = JsonSerializer.Deserialize<Conteudo>(Encoding.UTF8.GetString(decifrado));

            return string.IsNullOrWhiteSpace(conteudo?.BitLockerKey) ? null : conteudo!.BitLockerKey;
        }
        catch
        {
            return null;
        }
    }
}
