using System;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Décodage INDÉPENDANT DU MATÉRIEL de la PM table AMD Zen2 "Matisse"
/// (Ryzen série 3000). Sans pilote ni lecture privilégiée :
/// ces fonctions ne font que lire des octets fournis par l'appelant.
/// </summary>
internal static class Zen2PmTableMatisse
{
    /// <summary>
    /// Seule version de PM table « Matisse » décodée ici : 0x00240903.
    /// </summary>
    internal const uint SupportedVersion = 0x00240903;

    /// <summary>
    /// Taille de la PM table pour cette version.
    /// </summary>
    internal const int TableSizeBytes = 1304;

    /// <summary>
    /// Nombre minimal de quadwords de 64 bits nécessaires pour décoder PPT/TDC/EDC.
    /// </summary>
    internal const int RequiredQuadWords = 5;

    /// <summary>
    /// Décode les trois limites d'alimentation d'une PM table Matisse :
    ///   - PPT : quadWords[0] bits basse dword
    ///   - TDC : quadWords[1] bits basse dword
    ///   - EDC : quadWords[4] bits basse dword
    /// Caste en float sans plage de garde. Unités W / A / A, telles que rapportées par le SMU.
    /// </summary>
    internal static bool TryDecode(uint tableVersion, ulong[] quadWords, out float packagePowerTrackingWatts, out float thermalDesignCurrentAmps, out float electricalDesignCurrentAmps, out string reason)
    {
        // Outputs are zeroed first so every false return still leaves them definitely assigned at
        // 0.
        packagePowerTrackingWatts = 0f;
        thermalDesignCurrentAmps = 0f;
        electricalDesignCurrentAmps = 0f;

        // Any other table version returns false, because its layout is not decoded here.
        if (tableVersion != SupportedVersion)
        {
            reason = $"Version de PM table non prise en charge : 0x{tableVersion:X8} "
                + $"(seule 0x{SupportedVersion:X8}/Matisse est decodee ici ; "
                + "aucune approximation pour une autre version).";
            return false;
        }

        // Indexing quadWords[4] below needs at least five entries. A null array is reported the
        // same way as a short one.
        if (quadWords is null || quadWords.Length < RequiredQuadWords)
        {
            reason = "Lecture PM table insuffisante pour decoder PPT/TDC/EDC "
                + $"(attendu {RequiredQuadWords} quadwords).";
            return false;
        }

        // The low halves of quadwords 0, 1 and 4 are dwords 0, 2 and 8, the same limit slots
        // TryDecodeLive reads. Unlike there, no range check is applied.
        packagePowerTrackingWatts = LowDwordAsFloat(quadWords[0]);
        thermalDesignCurrentAmps = LowDwordAsFloat(quadWords[1]);
        electricalDesignCurrentAmps = LowDwordAsFloat(quadWords[4]);
        // Reason is null only on success.
        reason = null;
        return true;
    }

    /// <summary>
    /// Décode les paires mesure / limite vivantes d'une PM table Matisse, par index de dword :
    ///   - PPT : dword 1 (mesure) / dword 0 (limite)
    ///   - TDC : dword 3 / dword 2
    ///   - EDC : dword 9 / dword 8
    ///   - température : dword 5 / dword 4
    ///   - FIT : dword 7 / dword 6
    /// Une valeur non finie ou hors plage reste null.
    /// </summary>
    internal static bool TryDecodeLive(uint tableVersion, ulong[] quadWords, out CpuLiveLimitStatus status, out string reason)
    {
        // Status stays null on every failure path.
        status = null;
        if (tableVersion != SupportedVersion)
        {
            reason = $"Version de PM table non prise en charge : 0x{tableVersion:X8} "
                + $"(seule 0x{SupportedVersion:X8}/Matisse est decodee ici).";
            return false;
        }

        if (quadWords is null || quadWords.Length < RequiredQuadWords)
        {
            reason = "Lecture PM table insuffisante pour decoder l'etat en direct "
                + $"(attendu {RequiredQuadWords} quadwords).";
            return false;
        }

        // Each measurement may be 0, but PPT, TDC, EDC and thermal limits must be at least 1. Each
        // field is null on its own, so one bad dword does not void the others.
        status = new CpuLiveLimitStatus(
            PptWatts: DecodeDword(quadWords, 1, 0.0, 1000.0), PptLimitWatts: DecodeDword(quadWords, 0, 1.0, 1000.0),
            TdcAmps: DecodeDword(quadWords, 3, 0.0, 1000.0), TdcLimitAmps: DecodeDword(quadWords, 2, 1.0, 1000.0),
            EdcAmps: DecodeDword(quadWords, 9, 0.0, 1000.0), EdcLimitAmps: DecodeDword(quadWords, 8, 1.0, 1000.0),
            ThermalCelsius: DecodeDword(quadWords, 5, 0.0, 200.0), ThermalLimitCelsius: DecodeDword(quadWords, 4, 1.0, 200.0),
            Fit: DecodeDword(quadWords, 7, 0.0, 1e6), FitLimit: DecodeDword(quadWords, 6, 0.0, 1e6));
        reason = null;
        return true;
    }
    /// <summary>
    /// The unchecked cast keeps the raw 32 bits, and Int32BitsToSingle reinterprets them as an IEEE
    /// float rather than converting the number.
    /// </summary>
    private static float LowDwordAsFloat(ulong quadWord) =>
        BitConverter.Int32BitsToSingle(unchecked((int)(quadWord & 0xFFFFFFFFUL)));

    /// <summary>
    /// Lit le dword indiqué comme float, le caste en double et l'arrondit à 3 décimales ;
    /// null si non fini ou hors plage.
    /// </summary>
    internal static double? DecodeDword(ulong[] words, int dword, double minimum, double maximum)
    {
        // Dword n lives in quadword n / 2, so the highest index read, dword 9, needs words[4];
        // that is why at least five quadwords are required.
        ulong qword = words[dword / 2];
        // An even dword is the low 32 bits and an odd dword is the high 32 bits. For example,
        // dword 5 is the upper half of words[2].
        float value = BitConverter.Int32BitsToSingle(
            dword % 2 == 0
                ? unchecked((int)(qword & 0xFFFFFFFFUL))
                : unchecked((int)(qword >> 32)));
        // NaN and infinities fail IsFinite, and the range checks reject the rest. A limit whose
        // minimum is 1.0 becomes null when it reads zero.
        if (!float.IsFinite(value) || value < minimum || value > maximum) return null;
        // Rounding happens after widening to double, so a float such as 65.12345 yields 65.123
        // rather than extra float noise digits.
        return Math.Round((double)value, 3);
    }
}

/// <summary>
/// État vivant des limites d'un CPU AMD Zen2 « Matisse », dérivé de sa PM table :
/// mesure / limite du SMU pour chaque paire.
/// Décodé par <see cref="Zen2PmTableMatisse.TryDecodeLive"/>.
/// </summary>
/// <param name="PptWatts">Dword 1 — puissance du package mesurée.</param>
/// <param name="PptLimitWatts">Dword 0 — limite PPT.</param>
/// <param name="TdcAmps">Dword 3 — courant TDC mesuré.</param>
/// <param name="TdcLimitAmps">Dword 2 — limite TDC.</param>
/// <param name="EdcAmps">Dword 9 — courant EDC mesuré.</param>
/// <param name="EdcLimitAmps">Dword 8 — limite EDC.</param>
/// <param name="ThermalCelsius">Dword 5 — température mesurée.</param>
/// <param name="ThermalLimitCelsius">Dword 4 — limite thermique.</param>
/// <param name="Fit">Dword 7 — valeur FIT.</param>
/// <param name="FitLimit">Dword 6 — limite FIT.</param>
public sealed record CpuLiveLimitStatus(double? PptWatts, double? PptLimitWatts, double? TdcAmps, double? TdcLimitAmps, double? EdcAmps, double? EdcLimitAmps, double? ThermalCelsius, double? ThermalLimitCelsius, double? Fit, double? FitLimit);
