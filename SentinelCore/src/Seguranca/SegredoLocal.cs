using System.Security.Cryptography;
using System.Text;
using Sentinel.Core.Armazenamento;

namespace Sentinel.Core.Seguranca;

/// <summary>
/// Segredo em texto protegido pelo DPAPI (escopo LocalMachine: a UI e o serviço desta máquina
/// abrem, outra máquina não), em base64 no diretório compartilhado.
/// </summary>
internal static class SegredoLocal
{
    /// <summary>Lança se não conseguir proteger ou gravar: quem chama não pode seguir sem o segredo.</summary>
    public static void Salvar(string arquivo, string valor)
    {
        var bytes = Encoding.UTF8.GetBytes(valor);
        if (!PastaProtegida.ModoTeste)
            bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        if (!ArquivoJson.SalvarTexto(arquivo, Convert.ToBase64String(bytes)))
            throw new IOException($"Não foi possível gravar {arquivo}.");
    }

    /// <summary>Null se não houver arquivo ou ele não abrir nesta máquina.</summary>
    public static string? Ler(string arquivo)
    {
        try
        {
            var texto = ArquivoJson.LerTexto(arquivo);
            if (texto is null) return null;
            var bytes = Convert.FromBase64String(texto);
            if (!PastaProtegida.ModoTeste)
                bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine);
            var valor = Encoding.UTF8.GetString(bytes);
            return string.IsNullOrWhiteSpace(valor) ? null : valor;
        }
        catch { return null; }
    }
}
