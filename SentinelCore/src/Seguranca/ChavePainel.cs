using System.Security.Cryptography;
using System.Text;
using Sentinel.Core.Ativacao;

namespace Sentinel.Core.Seguranca;

/// <summary>
/// Chave de acesso ao painel offline: derivada da chave da máquina e do serial (HMAC-SHA256 de
/// <c>painel|SERIAL</c>), 12 símbolos do alfabeto da chave do produto em grupos de 4. O site, que
/// conhece a chave da máquina, calcula a mesma.
/// </summary>
public static class ChavePainel
{
    private const string Alfabeto = "23456789ABCDEFGHJKMNPQRTVWXYZ";
    private const int Tamanho = 12;

    public static string Gerar(string serial, string chaveMaquina)
    {
        var hash = HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(chaveMaquina),
            Encoding.UTF8.GetBytes("painel|" + serial.Trim().ToUpperInvariant()));
        var chave = new StringBuilder();
        for (var i = 0; i < Tamanho; i++)
        {
            if (i > 0 && i % 4 == 0) chave.Append('-');
            chave.Append(Alfabeto[hash[i] % Alfabeto.Length]);
        }
        return chave.ToString();
    }

    /// <summary>Aceita com ou sem hífens, em qualquer caixa.</summary>
    public static bool Conferir(string segredo, string serial, string chaveMaquina) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(ChaveProduto.Normalizar(segredo)),
            Encoding.UTF8.GetBytes(ChaveProduto.Normalizar(Gerar(serial, chaveMaquina))));
}
