using System.Security.Cryptography;
using System.Text;

namespace Sentinel.Core.Seguranca;

/// <summary>Cabeçalhos <c>X-Machine-*</c> de uma requisição.</summary>
public sealed record AssinaturaMaquina(string Hostname, string Serial, long Timestamp, string Hash);

/// <summary>
/// Assinatura HMAC 2.0 das chamadas do agente: <c>X-Machine-Hash</c> = HMAC-SHA256, com a chave da
/// máquina, de <c>hostname|serial|timestamp</c> (timestamp em segundos Unix), em hexadecimal minúsculo.
/// </summary>
public static class MachineSigner
{
    public static AssinaturaMaquina Assinar(string hostname, string serial, string chave)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return new AssinaturaMaquina(hostname, serial, timestamp, CalcularHash(hostname, serial, timestamp, chave));
    }

    public static string CalcularHash(string hostname, string serial, long timestamp, string chave) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(chave),
            Encoding.UTF8.GetBytes($"{hostname}|{serial}|{timestamp}")));
}
