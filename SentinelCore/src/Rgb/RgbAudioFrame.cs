/*
 * Immutable snapshot of audio analysis used by RGB effects. Every scalar and each of the 16
 * spectrum bands is forced into 0..1, and SecondsSinceBeat is kept non-negative. Synthetic builds
 * a repeatable beat-like frame from a time value, with two beats per second.
 */
namespace Sentinel.Core.Rgb;

public sealed class RgbAudioFrame
{
    /// <summary>
    /// Silent has all values at zero and reports 10 seconds since the last beat.
    /// </summary>
    public static readonly RgbAudioFrame Silent = new(0, 0, 0, 0, 0, 10, new double[BandCount]);
    public const int BandCount = 16;
    public const int Bands = BandCount;

    public RgbAudioFrame(double level, double bass, double mid, double treble, double beat,
        double secondsSinceBeat, IReadOnlyList<double> spectrum)
    {
        Level = Clamp01(level);
        Bass = Clamp01(bass);
        Mid = Clamp01(mid);
        Treble = Clamp01(treble);
        Beat = Clamp01(beat);
        SecondsSinceBeat = Math.Max(0, secondsSinceBeat);
        var bands = new double[BandCount];
        // A shorter spectrum leaves the remaining bands at 0, and entries past 16 are ignored. The
        // values are copied, so later changes to the caller's list do not affect the frame.
        for (var i = 0; i < BandCount && i < spectrum.Count; i++) bands[i] = Clamp01(spectrum[i]);
        Spectrum = bands;
    }

    public double Level { get; }
    public double Bass { get; }
    public double Mid { get; }
    public double Treble { get; }
    public double Beat { get; }
    public double SecondsSinceBeat { get; }
    public IReadOnlyList<double> Spectrum { get; }

    public static RgbAudioFrame Synthetic(double time)
    {
        // Phase is the fractional part of time×2; for example, time 1.3 gives 2.6 − 2 = 0.6.
        var phase = time * 2 - Math.Floor(time * 2);
        // The envelope is 1 at each half-second beat and decays to exp(−4.2) ≈ 0.015 at phase 0.6.
        var envelope = Math.Exp(-phase * 7);
        var bands = new double[BandCount];
        for (var i = 0; i < BandCount; i++)
        {
            var slow = 0.5 + 0.5 * Math.Sin(time * (1.1 + i * 0.23) + i * 1.7);
            // Only bands 0–3 receive the beat, weighted 1, 0.85, 0.7 and 0.55.
            var beat = i < 4 ? envelope * (1 - i * 0.15) : 0;
            bands[i] = Math.Clamp(0.25 + 0.55 * slow * (1 - i * 0.03) + 0.45 * beat, 0, 1);
        }
        // Bass averages bands 0–3, mid averages bands 4, 7 and 10, and treble averages bands 11,
        // 13 and 15. SecondsSinceBeat is phase×0.5 because beats are 0.5 s apart, so phase 0.6
        // gives 0.3 s.
        return new RgbAudioFrame(Math.Clamp(0.35 + 0.5 * envelope + 0.1 * Math.Sin(time * 3), 0, 1),
            (bands[0] + bands[1] + bands[2] + bands[3]) / 4,
            (bands[4] + bands[7] + bands[10]) / 3,
            (bands[11] + bands[13] + bands[15]) / 3,
            envelope,
            phase * 0.5,
            bands);
    }

    private static double Clamp01(double value)
    {
        // NaN and infinities become 0 rather than being passed to Math.Clamp.
        if (!double.IsFinite(value)) return 0;
        return Math.Clamp(value, 0, 1);
    }
}
