/*
 * Turns a single stream of float samples into lighting-friendly audio features. Push fills a
 * 1024-sample ring, and once the ring is full it calls ProcessFrame every 512 samples.
 * ProcessFrame windows the latest block, runs the in-file FFT, and reduces the spectrum to
 * log-spaced bands, an overall level and a bass-onset beat pulse. Band and level values are
 * normalised against slowly falling peak trackers, then smoothed with fast attack and slow
 * release. Publish condenses this state into a new RgbAudioFrame, which Current returns; all
 * mutable state is guarded by _gate.
 */
namespace Sentinel.Core.Rgb;

public sealed class RgbAudioAnalyzer
{
    /// <summary>
    /// Transform length; Fft needs a power of two, and with the sample rate it sets the bin width,
    /// e.g. 48000 / 1024 = 46.875 Hz.
    /// </summary>
    private const int FftSize = 1024;
    /// <summary>
    /// Half of FftSize gives 50% overlap, so at 48 kHz a frame is analysed about every 10.7 ms.
    /// </summary>
    private const int Hop = 512;
    private const double MinFrequency = 30;
    private const double MaxFrequency = 16000;
    /// <summary>
    /// A band 28 dB or more below the running spectral peak reads as 0.
    /// </summary>
    private const double DynamicRangeDb = 28;
    /// <summary>
    /// Frames whose raw RMS is below this level, about -68 dBFS, skip the FFT and only decay.
    /// </summary>
    private const double SilenceRms = 0.0004;
    /// <summary>
    /// At 48 kHz, 43 hops of bass rises span about 0.46 s.
    /// </summary>
    private const int FluxHistory = 43;

    private readonly object _gate = new();
    private readonly double[] _window = new double[FftSize];
    private readonly double[] _ring = new double[FftSize];
    private readonly double[] _real = new double[FftSize];
    private readonly double[] _imag = new double[FftSize];
    /// <summary>
    /// Inclusive FFT bin range for each band, fixed in the constructor.
    /// </summary>
    private readonly int[] _bandStart = new int[RgbAudioFrame.Bands];
    private readonly int[] _bandEnd = new int[RgbAudioFrame.Bands];
    private readonly double[] _smoothed = new double[RgbAudioFrame.Bands];
    /// <summary>
    /// Slow running mean of _smoothed, used as each band's baseline.
    /// </summary>
    private readonly double[] _average = new double[RgbAudioFrame.Bands];
    private readonly double[] _punchy = new double[RgbAudioFrame.Bands];
    /// <summary>
    /// Circular history of bass rises; _fluxIndex is the next slot and _fluxCount the number of
    /// valid entries, up to FluxHistory.
    /// </summary>
    private readonly double[] _fluxes = new double[FluxHistory];
    private readonly int _sampleRate;

    private int _fluxCount;
    private int _fluxIndex;
    /// <summary>
    /// Next write slot, which is also the oldest sample once the ring is full.
    /// </summary>
    private int _ringPosition;
    private int _sinceHop;
    /// <summary>
    /// Counts up to FftSize, so no frame is analysed while part of the ring is still empty.
    /// </summary>
    private int _filled;

    /// <summary>
    /// Jumps up at once on a louder band and otherwise falls 6 dB per second.
    /// </summary>
    private double _peakDb = -60;
    /// <summary>
    /// Same kind of tracker for the broadband RMS level, falling 4 dB per second.
    /// </summary>
    private double _levelPeakDb = -50;
    private double _level;
    private double _previousBass;
    private double _beat;
    /// <summary>
    /// Starts well past the 0.16 s refractory period, so the first onset can fire.
    /// </summary>
    private double _secondsSinceBeat = 10;
    private RgbAudioFrame _current = RgbAudioFrame.Silent;

    public RgbAudioAnalyzer(int sampleRate)
    {
        // Clamping keeps a zero or negative rate out of the bin-width and band-edge arithmetic.
        _sampleRate = Math.Clamp(sampleRate, 8000, 192000);
        for (var i = 0; i < FftSize; i++)
        {
            // Hann window.
            _window[i] = 0.5 - (0.5 * Math.Cos(2 * Math.PI * i / (FftSize - 1)));
        }

        const int bins = FftSize / 2;
        var resolution = _sampleRate / (double)FftSize;
        // 16 kHz, or one bin below Nyquist for low rates: 8000 Hz gives 4000 - 7.8125 = 3992.1875
        // Hz.
        var top = Math.Min(MaxFrequency, (_sampleRate / 2.0) - resolution);
        for (var band = 0; band < RgbAudioFrame.Bands; band++)
        {
            // Edges are spaced geometrically from 30 Hz to top, so every band covers the same
            // frequency ratio.
            var low = MinFrequency * Math.Pow(top / MinFrequency, band / (double)RgbAudioFrame.Bands);
            var high = MinFrequency * Math.Pow(top / MinFrequency, (band + 1) / (double)RgbAudioFrame.Bands);
            // Bin 0 (DC) is never used; at 48 kHz the 30 Hz edge gives floor(0.64) = 0, which is
            // lifted to bin 1.
            var first = Math.Max(1, (int)Math.Floor(low / resolution));
            var last = Math.Max(first, (int)Math.Ceiling(high / resolution) - 1);
            // Low bands can be narrower than one bin and collide; each is pushed to start after
            // the previous one, so bands share a bin only when capped at bin 511.
            if (band > 0 && first <= _bandEnd[band - 1])
            {
                first = Math.Min(_bandEnd[band - 1] + 1, bins - 1);
            }

            _bandStart[band] = first;
            _bandEnd[band] = Math.Min(Math.Max(first, last), bins - 1);
        }
    }

    public RgbAudioFrame Current { get { lock (_gate) { return _current; } } }

    /// <summary>
    /// Restores the seed values and empty buffers but keeps the window and band tables from
    /// construction.
    /// </summary>
    public void Reset()
    {
        lock (_gate)
        {
            Array.Clear(_ring);
            Array.Clear(_smoothed);
            Array.Clear(_average);
            Array.Clear(_punchy);
            Array.Clear(_fluxes);
            _fluxCount = 0;
            _fluxIndex = 0;
            _ringPosition = 0;
            _sinceHop = 0;
            _filled = 0;
            _peakDb = -60;
            _levelPeakDb = -50;
            _level = 0;
            _previousBass = 0;
            _beat = 0;
            _secondsSinceBeat = 10;
            _current = RgbAudioFrame.Silent;
        }
    }

    public void Push(ReadOnlySpan<float> samples)
    {
        lock (_gate)
        {
            foreach (var sample in samples)
            {
                // NaN and infinity are stored as silence, so they cannot reach the RMS, the FFT or
                // the trackers.
                _ring[_ringPosition] = float.IsFinite(sample) ? sample : 0;
                _ringPosition = (_ringPosition + 1) % FftSize;
                if (_filled < FftSize)
                {
                    _filled++;
                }

                // Hops are counted from construction or Reset. The hop at 512 samples is skipped
                // while the ring is half full, so the first frame is analysed at 1024.
                if (++_sinceHop < Hop)
                {
                    continue;
                }

                _sinceHop = 0;
                if (_filled == FftSize)
                {
                    ProcessFrame();
                }
            }
        }
    }

    private void ProcessFrame()
    {
        double rms = 0;
        for (var i = 0; i < FftSize; i++)
        {
            // Starting at _ringPosition reads the ring oldest-first, so the window is applied in
            // time order.
            var sample = _ring[(_ringPosition + i) % FftSize];
            // RMS is taken from the raw samples, before windowing.
            rms += sample * sample;
            _real[i] = sample * _window[i];
            _imag[i] = 0;
        }

        rms = Math.Sqrt(rms / FftSize);
        var hopSeconds = Hop / (double)_sampleRate;
        _secondsSinceBeat += hopSeconds;
        // The beat pulse decays with a 0.11 s time constant, even in silence; at 48 kHz each hop
        // multiplies it by about 0.91.
        _beat *= Math.Exp(-hopSeconds / 0.11);

        // Silent frames leave both peak trackers and the flux history untouched.
        if (rms < SilenceRms)
        {
            Decay(hopSeconds);
            Publish();
            return;
        }

        Fft(_real, _imag);

        var decibels = new double[RgbAudioFrame.Bands];
        var peak = double.NegativeInfinity;
        for (var band = 0; band < RgbAudioFrame.Bands; band++)
        {
            double power = 0;
            var bins = 0;
            for (var bin = _bandStart[band]; bin <= _bandEnd[band]; bin++)
            {
                power += (_real[bin] * _real[bin]) + (_imag[bin] * _imag[bin]);
                bins++;
            }

            // Root of the mean bin power, scaled by 2 / 512; every band has at least one bin, and
            // Math.Max also guards the division.
            var amplitude = Math.Sqrt(power / Math.Max(1, bins)) * 2 / (FftSize / 2);
            // The 1e-9 offset keeps log10 finite for an empty band, flooring it near -180 dB.
            decibels[band] = 20 * Math.Log10(amplitude + 1e-9);
            peak = Math.Max(peak, decibels[band]);
        }

        _peakDb = peak > _peakDb ? peak : _peakDb - (6 * hopSeconds);
        var floor = _peakDb - DynamicRangeDb;
        var shaped = new double[RgbAudioFrame.Bands];
        for (var band = 0; band < RgbAudioFrame.Bands; band++)
        {
            // Maps [peak - 28 dB, peak] onto 0..1; a peak of -20 dB and a band at -34 dB give (-34
            // + 48) / 28 = 0.5.
            shaped[band] = Math.Clamp((decibels[band] - floor) / DynamicRangeDb, 0, 1);
            // Attack closes 75% of the gap per hop, release only 10%.
            var rate = shaped[band] > _smoothed[band] ? 0.75 : 0.10;
            _smoothed[band] += (shaped[band] - _smoothed[band]) * rate;
            // Baseline moves 1.5% per hop, a time constant of about 67 hops, roughly 0.7 s at 48
            // kHz.
            _average[band] += (_smoothed[band] - _average[band]) * 0.015;
        }

        var levelDb = 20 * Math.Log10(rms + 1e-9);
        _levelPeakDb = levelDb > _levelPeakDb ? levelDb : _levelPeakDb - (4 * hopSeconds);
        // Maps the 36 dB below the level's own falling peak onto 0..1; the result is then smoothed
        // with 0.6 attack and 0.12 release.
        var normalised = Math.Clamp((levelDb - (_levelPeakDb - 36)) / 36, 0, 1);
        _level += (normalised - _level) * (normalised > _level ? 0.6 : 0.12);

        // Mean of the first four shaped bands, taken before smoothing.
        var bass = (shaped[0] + shaped[1] + shaped[2] + shaped[3]) / 4;
        // Only increases count, so a falling bass never lowers the flux average.
        var rise = Math.Max(0, bass - _previousBass);
        _previousBass = bass;
        double average = 0;
        for (var i = 0; i < _fluxCount; i++)
        {
            average += _fluxes[i];
        }

        // Excludes the current rise, which is stored only afterwards; with an empty history the
        // average is 0.
        average = _fluxCount == 0 ? 0 : average / _fluxCount;
        _fluxes[_fluxIndex] = rise;
        _fluxIndex = (_fluxIndex + 1) % FluxHistory;
        _fluxCount = Math.Min(FluxHistory, _fluxCount + 1);

        // Adaptive threshold plus a refractory period for kick transients.
        if (rise > (average * 1.6) + 0.035 && _secondsSinceBeat > 0.16 && bass > 0.30)
        {
            // With an average rise of 0.05 the threshold is 0.08 + 0.035 = 0.115; the rise must
            // also come more than 0.16 s after the last beat, with bass above 0.30.
            _beat = 1;
            _secondsSinceBeat = 0;
        }

        Publish();
    }

    /// <summary>
    /// Exponential fade over the hop's duration: bands and level use 0.18 s, baselines 0.6 s.
    /// </summary>
    private void Decay(double seconds)
    {
        for (var band = 0; band < RgbAudioFrame.Bands; band++)
        {
            _smoothed[band] *= Math.Exp(-seconds / 0.18);
            _average[band] *= Math.Exp(-seconds / 0.6);
        }

        _level *= Math.Exp(-seconds / 0.18);
        // After silence, the first loud frame counts its whole bass value as a rise.
        _previousBass = 0;
    }

    private void Publish()
    {
        for (var band = 0; band < RgbAudioFrame.Bands; band++)
        {
            var positive = Math.Max(0, _smoothed[band] - _average[band]);
            // Smoothed 0.6 over a baseline of 0.4 gives 0.6 + 0.24 - 0.1 = 0.74; a steady band is
            // pulled down by a quarter of its baseline.
            _punchy[band] = Math.Clamp(_smoothed[band] + (1.2 * positive) - (0.25 * _average[band]), 0, 1);
        }

        // Group reads bands 0–3, 4–10 and 11–15, so at least 16 bands are assumed.
        _current = new RgbAudioFrame(
            _level,
            Group(0, 3),
            Group(4, 10),
            Group(11, 15),
            _beat,
            _secondsSinceBeat,
            _punchy);
    }

    /// <summary>
    /// 40% mean plus 60% maximum over an inclusive range; 0.2, 0.4, 0.6 and 0.8 give 0.2 + 0.48 =
    /// 0.68.
    /// </summary>
    private double Group(int first, int last)
    {
        double average = 0;
        double peak = 0;
        for (var band = first; band <= last; band++)
        {
            average += _punchy[band];
            peak = Math.Max(peak, _punchy[band]);
        }

        return ((average / (last - first + 1)) * 0.4) + (peak * 0.6);
    }

    // In-place iterative radix-2 FFT, kept dependency-free.
    private static void Fft(double[] real, double[] imag)
    {
        var count = real.Length;
        // Bit-reversal permutation: reversed counts in mirrored bit order, and the input <
        // reversed check swaps each pair only once.
        for (int input = 1, reversed = 0; input < count; input++)
        {
            // Mirrored increment: clear set bits from the top down, then set the first clear one.
            var bit = count >> 1;
            while ((reversed & bit) != 0)
            {
                reversed ^= bit;
                bit >>= 1;
            }

            reversed ^= bit;
            if (input < reversed)
            {
                (real[input], real[reversed]) = (real[reversed], real[input]);
                (imag[input], imag[reversed]) = (imag[reversed], imag[input]);
            }
        }

        // Butterfly stages of length 2, 4, up to count; the negative angle makes this a forward
        // transform.
        for (var length = 2; length <= count; length <<= 1)
        {
            var angle = -2 * Math.PI / length;
            var wr = Math.Cos(angle);
            var wi = Math.Sin(angle);
            for (var offset = 0; offset < count; offset += length)
            {
                // The twiddle factor starts at 1 and is rotated by (wr, wi) on each item instead
                // of calling Cos and Sin.
                double cr = 1;
                double ci = 0;
                var half = length >> 1;
                for (var item = 0; item < half; item++)
                {
                    var even = offset + item;
                    var odd = even + half;
                    var tr = (real[odd] * cr) - (imag[odd] * ci);
                    var ti = (real[odd] * ci) + (imag[odd] * cr);
                    real[odd] = real[even] - tr;
                    imag[odd] = imag[even] - ti;
                    real[even] += tr;
                    imag[even] += ti;
                    var next = (cr * wr) - (ci * wi);
                    ci = (cr * wi) + (ci * wr);
                    cr = next;
                }
            }
        }
    }
}
