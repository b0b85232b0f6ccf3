/*
 * Reads the Windows edition and activation state from the registry and WMI, and installs and
 * activates a product key through the licensing service. Ler merges the registry EditionID, the OS
 * caption and the licensing product's status into a LicencaWindowsInfo. InstalarEAtivar installs
 * the key, asks the matching product to activate, then calls Ler again to confirm the result.
 * NormalizarChave reshapes raw input into five dash-separated groups, and TraduzirErro turns known
 * licensing HRESULTs into messages for the COM failure path.
 */
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Sentinel.Core.Coleta;

/// <summary>
/// Situação da ativação do Windows e ativação por chave (SLMGR via WMI).
/// </summary>
public sealed record LicencaWindowsInfo(
    string? Edicao, string? EdicaoId, bool? Ativado, string? Status, string? FinalChave)
{
    /// <summary>Edições "Home" (Core).</summary>
    public bool EhHome =>
        string.Equals(EdicaoId, "Core", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(EdicaoId, "CoreSingleLanguage", StringComparison.OrdinalIgnoreCase);
}

public static class LicencaWindows
{
    private const string AppIdWindows = "55c92734-d682-4d71-983e-d6ec3f16059f";

    public static LicencaWindowsInfo Ler()
    {
        string? edicaoId = null;
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process reads the real
            // CurrentVersion key instead of the WOW64-redirected one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cv = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            edicaoId = cv?.GetValue("EditionID") as string;
        }
        catch { /* segue sem a edição do registro */ }

        var nome = Wmi.Primeiro("SELECT Caption FROM Win32_OperatingSystem",
            item => Wmi.Texto(item, "Caption"));

        // The PartialProductKey IS NOT NULL filter keeps only the product entry that has a key
        // installed. The GUID restricts the query to that ApplicationID.
        var lic = Wmi.Primeiro("SELECT LicenseStatus, PartialProductKey FROM SoftwareLicensingProduct " +
                               $"WHERE ApplicationID='{AppIdWindows}' AND PartialProductKey IS NOT NULL",
            item => new { Status = Wmi.Inteiro(item, "LicenseStatus"),
                          Final = Wmi.Texto(item, "PartialProductKey") });

        var status = lic?.Status;
        // If no product row is found, both Ativado and Status stay null. Only LicenseStatus 1
        // counts as activated. An unlisted code such as 7 becomes "Status 7".
        return new LicencaWindowsInfo(
            Edicao: nome?.Trim(),
            EdicaoId: edicaoId,
            Ativado: status is null ? null : status == 1,
            Status: status switch
            {
                0 => "Não licenciado",
                1 => "Ativado",
                2 or 3 or 6 => "Período de carência",
                4 => "Não genuíno (carência)",
                5 => "Notificação (não ativado)",
                _ => status is null ? null : $"Status {status}",
            },
            FinalChave: lic?.Final);
    }

    /// <summary>
    /// Instala a chave do Windows e tenta ativar online (SLMGR via WMI).
    /// Mesmo efeito de rodar slmgr /ipk + /ato. Retorna mensagem de sucesso
    /// ou erro traduzido.
    /// </summary>
    public static (bool Sucesso, string Mensagem) InstalarEAtivar(string chave)
    {
        try
        {
            using var servico = new ManagementClass("root\\cimv2", "SoftwareLicensingService", null);
            foreach (var item in servico.GetInstances())
            {
                var svc = (ManagementObject)item;
                using (svc)
                {
                    // Only the first service instance is used; the break below stops after it.
                    // RefreshLicenseStatus runs after the install so the product query that
                    // follows sees the new key.
                    svc.InvokeMethod("InstallProductKey", new object[] { chave });
                    svc.InvokeMethod("RefreshLicenseStatus", null);
                }
                break;
            }

            // Localiza o produto pelos 5 últimos caracteres da chave instalada
            var sufixo = chave[^5..];
            // The suffix is escaped for a quoted WQL literal: backslash first, then the
            // apostrophe. The key must have at least five characters for the slice above.
            var sufixoWql = sufixo.Replace("\\", "\\\\").Replace("'", "\\'");
            using var busca = new ManagementObjectSearcher(
                "SELECT * FROM SoftwareLicensingProduct WHERE ApplicationID='" + AppIdWindows +
                "' AND PartialProductKey='" + sufixoWql + "'");
            foreach (var item in busca.Get())
            {
                var prod = (ManagementObject)item;
                using (prod) { prod.InvokeMethod("Activate", null); }
                break;
            }

            // Activation is confirmed by re-reading the status rather than trusting Activate. A
            // key that was installed but not activated returns false along with its status text.
            var info = Ler();
            return info.Ativado == true
                ? (true, $"Windows ativado ({info.Edicao}).")
                : (false, $"Chave instalada, mas a ativação não foi confirmada: " +
                          $"{info.Status ?? "status desconhecido"}.");
        }
        catch (COMException ex)
        {
            // The HRESULT is formatted as eight hex digits, for example 0xC004F050, next to the
            // translated text.
            return (false, $"O Windows recusou (0x{ex.HResult:X8}): {TraduzirErro(ex.HResult)}");
        }
        catch (ManagementException ex)
        {
            return (false, "Falha na API de licenciamento: " + ex.Message);
        }
    }

    /// <summary>Normaliza a chave no formato XXXXX-XXXXX-XXXXX-XXXXX-XXXXX; null se inválida.</summary>
    public static string? NormalizarChave(string? chave)
    {
        if (string.IsNullOrWhiteSpace(chave))
            return null;
        // After upper-casing, only A–Z and 0–9 are kept, so spaces, dashes and accented letters
        // are dropped. For example, "abcde fghij klmno pqrst 12345" becomes 25 characters and is
        // returned as "ABCDE-FGHIJ-KLMNO-PQRST-12345".
        var bruto = new string(chave.ToUpperInvariant().Where(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9').ToArray());
        if (bruto.Length != 25)
            return null;
        return string.Join("-", Enumerable.Range(0, 5).Select(i => bruto.Substring(i * 5, 5)));
    }

    /// <summary>
    /// The unchecked cast reinterprets a negative int HResult as its uint bit pattern so it can
    /// match the hex constants below.
    /// </summary>
    private static string TraduzirErro(int hresult) => unchecked((uint)hresult) switch
    {
        0xC004F050 => "chave inválida para esta edição/produto (numa máquina Home, a chave Pro exige a troca de edição).",
        0xC004C003 => "chave bloqueada pela Microsoft.",
        0xC004C008 => "chave já usada no limite de ativações.",
        0xC004F074 => "servidor de ativação inacessível (sem internet?).",
        0xC004C020 => "a chave MAK atingiu o limite de ativações.",
        0x8007232B => "servidor KMS não encontrado (chave de volume KMS).",
        _ => "veja o código no suporte da Microsoft.",
    };
}
