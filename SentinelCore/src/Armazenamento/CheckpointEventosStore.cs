using System.Globalization;

namespace Sentinel.Core.Armazenamento;

// Guarda até quando o ciclo de eventos já analisou. No
// primeiro ciclo olha o último dia.
public static class CheckpointEventosStore
{
    private const string Arquivo = "eventos_checkpoint.txt";

    public static DateTime LerUltimoEnvio()
    {
        var bruto = ArquivoJson.LerTexto(Arquivo);
        // No checkpoint file yet means first run, so analysis starts one day back from now.
        if (bruto is null) return DateTime.UtcNow.AddDays(-1);
        // An unreadable checkpoint also falls back to one day back; RoundtripKind keeps the offset
        // written by the "o" format, then the value is normalised to UTC.
        return DateTime.TryParse(
            bruto,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var quando)
            ? quando.ToUniversalTime()
            : DateTime.UtcNow.AddDays(-1);
    }

    public static void SalvarUltimoEnvio(DateTime quandoUtc)
    {
        ArquivoJson.SalvarTexto(
            Arquivo,
            quandoUtc.ToString("o", CultureInfo.InvariantCulture));
    }
}
