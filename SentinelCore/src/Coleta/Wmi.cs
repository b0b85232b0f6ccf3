using System.Management;

namespace Sentinel.Core.Coleta;

/// <summary>
/// Auxiliares para consultas WMI tolerantes a falhas (Windows). Em qualquer exceção retorna vazio
/// para que um campo indisponível (ex.: BIOS serial em alguma versão de WMI) não derrube a execução.
/// </summary>
internal static class Wmi
{
    /// <summary>Primeira linha retornada pela consulta, ou <c>null</c> em qualquer falha.</summary>
    public static T? Primeiro<T>(string consulta, Func<ManagementBaseObject, T> selecionar, string? escopo = null)
    {
        try
        {
            using var pesquisador = escopo is null
                ? new ManagementObjectSearcher(consulta)
                : new ManagementObjectSearcher(escopo, consulta);
            using var resultados = pesquisador.Get();
            foreach (var item in resultados)
            {
                // Each row is disposed after use; this one returns on the first row, so the
                // remaining rows are released when the collection is disposed.
                using (item)
                {
                    return selecionar(item);
                }
            }
        }
        catch
        {
            // Consulta indisponível neste ambiente — devolve o padrão.
        }

        return default;
    }

    /// <summary>Todas as linhas retornadas pela consulta.</summary>
    public static List<T> Todos<T>(string consulta, Func<ManagementBaseObject, T> selecionar, string? escopo = null)
    {
        var lista = new List<T>();
        try
        {
            using var pesquisador = escopo is null
                ? new ManagementObjectSearcher(consulta)
                : new ManagementObjectSearcher(escopo, consulta);
            using var resultados = pesquisador.Get();
            foreach (var item in resultados)
            {
                // If one row fails, the loop stops, and the rows read before it are kept.
                using (item)
                {
                    lista.Add(selecionar(item));
                }
            }
        }
        catch
        {
            // Segue com a lista parcial (ou vazia).
        }

        return lista;
    }

    /// <summary>Texto da propriedade, já "aparado"; <c>null</c> se ausente/vazio/indisponível.</summary>
    public static string? Texto(ManagementBaseObject item, string propriedade)
    {
        try
        {
            var valor = item[propriedade]?.ToString()?.Trim();
            return string.IsNullOrWhiteSpace(valor) ? null : valor;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Valor numérico da propriedade (WMI costuma devolver <c>ulong</c> ou string); null se ausente.</summary>
    public static long? Inteiro(ManagementBaseObject item, string propriedade)
    {
        try
        {
            // Convert.ToInt64 throws on a ulong above long.MaxValue or on text that is not
            // numeric; both cases return null.
            return item[propriedade] is null ? null : Convert.ToInt64(item[propriedade]);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Vetor de texto da propriedade (ex.: <c>ServerNames</c>); null se a propriedade não existir ou não for um vetor de texto.</summary>
    public static string[]? Vetor(ManagementBaseObject item, string propriedade)
    {
        try
        {
            // Only a real string[] passes; an array of another element type gives null, not a
            // conversion.
            return item[propriedade] as string[];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Converte com segurança o formato CIM de data e hora.</summary>
    public static DateTime? Data(ManagementBaseObject item, string propriedade)
    {
        try
        {
            var valor = item[propriedade]?.ToString();
            if (string.IsNullOrWhiteSpace(valor))
                return null;

            // Converts the CIM text, which carries its own offset, to local time and then to UTC,
            // so callers always get UTC.
            return ManagementDateTimeConverter.ToDateTime(valor).ToUniversalTime();
        }
        catch
        {
            return null;
        }
    }
}
