/*
 * Turns effect settings, an LED layout, a time value and sensor or audio readings into one frame
 * of LED colors. `All` is the catalog of effect descriptors, and `Describe` resolves an id against
 * it, falling back to the static entry. `Render` clears the buffer and derives speed, travel and
 * repetition values from the settings. It then handles the simpler effects itself and passes any
 * other id to `RenderAdditional`, which passes what it doesn't handle to `RenderAudio`. Repeatable
 * variation comes from `Hash01` and `Noise`, which map the same input to the same value every
 * time.
 */
namespace Sentinel.Core.Rgb;

/// <summary>
/// Procedural lighting engine. Every effect is a pure function of time and LED
/// position: there is no per-frame state, so a preview and the background
/// service render identically.
/// </summary>
public static class RgbEffects
{
    /// <summary>
    /// Ids the renderer switches on. `Render` dispatches on the catalog's own id returned by
    /// `Describe`, so a settings id that differs only in letter case still reaches the right case.
    /// </summary>
    public const string Off = "off", Static = "static", Custom = "custom", Gradient = "gradient", Breathing = "breathing", Blink = "blink", Fade = "fade";
    public const string RainbowCycle = "rainbow-cycle", RainbowWave = "rainbow-wave", Wave = "wave", Comet = "comet", Chase = "chase";
    public const string Fire = "fire", Twinkle = "twinkle", Temperature = "temperature", Meter = "meter", Scanner = "scanner", ColorWipe = "color-wipe", Aurora = "aurora", Ocean = "ocean", Lava = "lava", Plasma = "plasma", Heartbeat = "heartbeat", Candle = "candle", Lightning = "lightning", Police = "police", Rain = "rain", Fireworks = "fireworks", RainbowPulse = "rainbow-pulse";
    /// <summary>
    /// Audio effects. Their colors are driven by `sensors.Audio` inside `RenderAudio` rather than
    /// by time alone.
    /// </summary>
    public const string AudioSpectrum = "audio-spectrum", AudioVu = "audio-vu", AudioPulse = "audio-pulse", AudioBass = "audio-bass", AudioRainbow = "audio-rainbow", AudioRipple = "audio-ripple", AudioFire = "audio-fire", AudioStrobe = "audio-strobe";

    /// <summary>
    /// Shared palette entries used as descriptor defaults and as the single color given to new
    /// settings whose effect has no defaults.
    /// </summary>
    private static readonly RgbColor Brand = new(255, 46, 136), Cyan = new(0, 200, 255), Green = new(0, 220, 80), Yellow = new(255, 200, 0), Red = new(255, 20, 20), Violet = new(140, 60, 255), Blue = new(30, 70, 255);

    /// <summary>
    /// Each entry pairs an id with flags, a default color list and a category. `Render` uses the
    /// default colors whenever the settings hold none. Entries with an empty default list (off,
    /// custom, the rainbow effects) rely on the white/black fallbacks inside the renderers.
    /// </summary>
    public static IReadOnlyList<RgbEffectDescriptor> All { get; } =
    [
        new(Off, 0, 0, false, false, false, false, false, false, [], RgbEffectCategory.Basic),
        new(Static, 1, 1, false, false, false, false, false, false, [Brand], RgbEffectCategory.Basic),
        new(Custom, 0, 0, false, false, false, false, false, true, [], RgbEffectCategory.Basic),
        new(Gradient, 2, 8, false, false, false, false, false, false, [Brand, Cyan], RgbEffectCategory.Basic),
        new(Breathing, 1, 8, true, false, false, false, true, false, [Brand], RgbEffectCategory.Animated),
        new(Blink, 1, 8, true, false, false, false, true, false, [Brand], RgbEffectCategory.Animated),
        new(Fade, 2, 8, true, false, false, false, true, false, [Brand, Cyan, Violet], RgbEffectCategory.Animated),
        new(RainbowCycle, 0, 0, true, false, false, false, true, false, [], RgbEffectCategory.Animated),
        new(RainbowWave, 0, 0, true, true, true, false, true, false, [], RgbEffectCategory.Animated),
        new(RainbowPulse, 0, 0, true, true, true, false, true, false, [], RgbEffectCategory.Animated),
        new(Wave, 2, 8, true, true, true, false, true, false, [Brand, Cyan], RgbEffectCategory.Animated),
        new(Comet, 1, 2, true, true, true, false, true, false, [Brand, RgbColor.Black], RgbEffectCategory.Animated),
        new(Chase, 1, 2, true, true, true, false, true, false, [Brand, RgbColor.Black], RgbEffectCategory.Animated),
        new(Scanner, 1, 2, true, false, true, false, true, false, [Red, RgbColor.Black], RgbEffectCategory.Animated),
        new(ColorWipe, 2, 8, true, true, false, false, true, false, [Brand, Cyan, Violet], RgbEffectCategory.Animated),
        new(Police, 2, 2, true, false, false, false, true, false, [Red, Blue], RgbEffectCategory.Animated),
        new(Heartbeat, 1, 8, true, false, false, false, true, false, [Red], RgbEffectCategory.Animated),
        new(Fire, 2, 8, true, false, false, false, true, false, [RgbColor.Black, new(120, 0, 0), Red, new(255, 120, 0), Yellow], RgbEffectCategory.Ambient),
        new(Twinkle, 1, 8, true, false, false, false, true, false, [RgbColor.White, Cyan, Brand], RgbEffectCategory.Ambient),
        new(Aurora, 2, 8, true, true, true, false, true, false, [new(0, 255, 150), new(0, 170, 255), Violet], RgbEffectCategory.Ambient),
        new(Ocean, 2, 8, true, true, true, false, true, false, [new(0, 30, 110), new(0, 110, 255), Cyan, new(190, 255, 255)], RgbEffectCategory.Ambient),
        new(Lava, 2, 8, true, true, true, false, true, false, [new(40, 0, 0), new(160, 10, 0), new(255, 70, 0), new(255, 170, 20)], RgbEffectCategory.Ambient),
        new(Plasma, 2, 8, true, true, true, false, true, false, [Brand, Violet, Cyan, Brand], RgbEffectCategory.Ambient),
        new(Candle, 1, 2, true, false, false, false, true, false, [new(255, 120, 20), new(255, 40, 0)], RgbEffectCategory.Ambient),
        new(Rain, 1, 4, true, true, false, false, true, false, [Cyan, new(80, 120, 255)], RgbEffectCategory.Ambient),
        new(Lightning, 1, 2, true, false, false, false, true, false, [new(200, 220, 255), new(0, 0, 25)], RgbEffectCategory.Ambient),
        new(Fireworks, 1, 8, true, false, false, false, true, false, [Brand, Yellow, Cyan, Green, Violet], RgbEffectCategory.Ambient),
        new(Temperature, 2, 8, false, false, false, true, false, false, [Cyan, Green, Yellow, Red], RgbEffectCategory.System),
        new(Meter, 2, 8, false, true, false, true, false, false, [Green, Yellow, Red], RgbEffectCategory.System),
        new(AudioSpectrum, 2, 8, false, true, false, false, false, false, [Cyan, Violet, Brand], RgbEffectCategory.Audio, true),
        new(AudioVu, 2, 8, false, true, false, false, false, false, [Green, Yellow, Red], RgbEffectCategory.Audio, true),
        new(AudioPulse, 1, 8, false, false, false, false, false, false, [Brand, Cyan], RgbEffectCategory.Audio, true),
        new(AudioBass, 2, 8, false, false, false, false, false, false, [Blue, Cyan, Brand, Red], RgbEffectCategory.Audio, true),
        new(AudioRainbow, 0, 0, true, true, true, false, false, false, [], RgbEffectCategory.Audio, true),
        new(AudioRipple, 2, 8, true, false, false, false, false, false, [Brand, Cyan], RgbEffectCategory.Audio, true),
        new(AudioFire, 2, 8, true, false, false, false, false, false, [RgbColor.Black, new(120, 0, 0), Red, new(255, 120, 0), Yellow], RgbEffectCategory.Audio, true),
        new(AudioStrobe, 1, 2, false, false, false, false, false, false, [RgbColor.White, RgbColor.Black], RgbEffectCategory.Audio, true)
    ];

    /// <summary>
    /// Case-insensitive lookup. An unknown or null id resolves to the static descriptor, so a bad
    /// id renders as a solid color instead of failing. `First` throws if the static entry is ever
    /// removed from `All`.
    /// </summary>
    public static RgbEffectDescriptor Describe(string id) => All.FirstOrDefault(effect => string.Equals(effect.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All.First(effect => effect.Id == Static);
    /// <summary>
    /// Fade, Wave and ColorWipe only count as animated when the settings hold at least two colors.
    /// With one color there is nothing to blend between over time. All other effects take the flag
    /// from their descriptor.
    /// </summary>
    public static bool IsAnimated(RgbEffectSettings settings) => Describe(settings.EffectId).Animated && (settings.EffectId is Fade or Wave or ColorWipe ? settings.Colors.Count > 1 : true);
    public static bool IsSensorDriven(RgbEffectSettings settings) => Describe(settings.EffectId).SensorDriven;
    public static bool IsAudioDriven(RgbEffectSettings settings) => Describe(settings.EffectId).AudioDriven;
    /// <summary>
    /// The audio effects whose rendering reads the band chosen by `AudioSource`. AudioRipple reads
    /// only the beat timing and overall level, and AudioStrobe reads only the beat, so the source
    /// setting does not affect them.
    /// </summary>
    public static bool UsesAudioSource(string effectId) => effectId is AudioSpectrum or AudioVu or AudioPulse or AudioBass or AudioRainbow or AudioFire;

    /// <summary>Quadratic curve: low settings stay usable, 100 is a fast strobe.</summary>
    public static double SpeedHz(int speed) => 0.05 + 1.95 * Math.Pow(Math.Clamp(speed, 1, 100) / 100d, 2);

    /// <summary>Gradient repetitions along the strip; larger sizes give fewer turns. Inverted 1..100.</summary>
    public static double Cycles(int size) => 0.25 + 2d * (1 - Math.Clamp(size, 1, 100) / 100d);

    /// <summary>
    /// Builds settings for an effect id. The resulting id is the canonical catalog id, even for an
    /// unknown input that fell back to static.
    /// </summary>
    public static RgbEffectSettings CreateDefault(string effectId)
    {
        var descriptor = Describe(effectId);
        // The defaults are copied into a new list. An effect with no defaults starts with Brand,
        // so new settings always carry at least one color. Bass-driven AudioBass starts on the
        // bass band, and every other effect starts on the overall level.
        return new RgbEffectSettings { EffectId = descriptor.Id, Colors = descriptor.DefaultColors.Count > 0 ? [.. descriptor.DefaultColors] : [Brand], AudioSource = descriptor.Id == AudioBass ? RgbAudioSource.Bass : RgbAudioSource.Level };
    }

    /// <summary>
    /// Render one frame into <paramref name="output"/>. Index N is LED N.
    /// </summary>
    public static void Render(RgbEffectSettings settings, RgbLayout layout, double time, RgbSensors sensors, Span<RgbColor> output)
    {
        // Only LEDs that exist both in the buffer and in the layout are drawn. For example, a
        // 64-slot buffer with a 30-LED layout draws 30 LEDs.
        var count = Math.Min(output.Length, layout.LedCount);
        // The whole buffer is cleared, including slots past `count`. Effects that write only some
        // LEDs (custom, meter, rain) therefore leave the rest black rather than showing the
        // previous frame.
        for (var index = 0; index < output.Length; index++) output[index] = RgbColor.Black;
        // Everything below assumes at least one LED, for example `count - 1` in the position math.
        if (count <= 0) return;

        var descriptor = Describe(settings.EffectId);
        // Falls back to the descriptor's defaults when the settings list is empty. The result can
        // still be empty for effects with no defaults, which is why the cases below check
        // `colors.Count`.
        var colors = settings.Colors.Count > 0 ? settings.Colors : descriptor.DefaultColors;
        // Speed 1 gives about 0.05 Hz, 50 gives 0.5375 Hz and 100 gives 2 Hz, because the curve is
        // quadratic.
        var rate = SpeedHz(settings.Speed);
        var travelSign = settings.Direction == RgbDirection.Backward ? -1d : 1d;
        // Shared scroll offset: it moves half a unit per cycle of `rate`, and its sign follows the
        // direction. At speed 50 one full unit takes about 2 / 0.5375 ≈ 3.7 s. Bounce is treated
        // as forward here.
        var travel = travelSign * time * rate * 0.5;
        // Size 1 gives 2.23 repetitions along the strip, 50 gives 1.25 and 100 gives 0.25.
        var cycles = Cycles(settings.Size);

        switch (descriptor.Id)
        {
            case Static:
                Fill(output, count, colors.Count > 0 ? colors[0] : RgbColor.Black);
                break;
            case Custom:
                if (settings.LedColors is { } custom)
                {
                    // Copies per-LED colors up to the shorter of the strip and the list. LEDs
                    // without an entry stay black from the clear above.
                    for (var index = 0; index < count && index < custom.Count; index++) output[index] = custom[index];
                }
                break;
            case Gradient:
                // The gradient is laid out by layout position, not by index, and does not wrap.
                // The first palette color sits at one end and the last at the other.
                for (var index = 0; index < count; index++) output[index] = RgbPalette.Sample(colors, layout.Position(index), wrap: false);
                break;
            case Breathing:
            {
                // `phase` counts whole breaths. Each integer step advances to the next palette
                // color.
                var phase = time * rate;
                var shown = colors.Count == 0 ? 0 : PositiveModulo((int)Math.Floor(phase), colors.Count);
                // Raised cosine: brightness is 0 at every whole phase and peaks at 1 halfway. The
                // color change at the integer boundary therefore happens while the LEDs are dark
                // and is never seen.
                var brightness = 0.5 - 0.5 * Math.Cos(2 * Math.PI * phase);
                Fill(output, count, colors[shown].Scale(brightness));
                break;
            }
            case Blink:
            {
                var phase = time * rate;
                // Same color stepping as Breathing. For example, phase 2.3 with three colors shows
                // color 2.
                var shown = colors.Count == 0 ? 0 : PositiveModulo((int)Math.Floor(phase), colors.Count);
                // Lit for the first half of each cycle and black for the second half.
                Fill(output, count, phase - Math.Floor(phase) < 0.5 ? colors[shown] : RgbColor.Black);
                break;
            }
            case Fade:
                // One color for the whole strip, taken from the palette at a position that moves
                // by `rate`/2 per second and wraps. The backward direction runs through the
                // palette in reverse.
                Fill(output, count, RgbPalette.Sample(colors, time * rate * 0.5 * travelSign, wrap: true));
                break;
            case RainbowCycle:
                // Whole-strip hue that moves at the same rate and in the same direction as Fade's
                // palette position.
                Fill(output, count, RgbColor.FromHsv(time * rate * 0.5 * travelSign, 1, 1));
                break;
            case RainbowWave:
                // Hue depends on position times repetitions minus travel. A given hue therefore
                // moves toward higher positions when going forward and toward lower ones when
                // going backward.
                for (var index = 0; index < count; index++) output[index] = RgbColor.FromHsv(layout.Position(index) * cycles - travel, 1, 1);
                break;
            case Wave:
                // Same scrolling math as RainbowWave, but sampling the wrapping palette instead of
                // the hue wheel.
                for (var index = 0; index < count; index++) output[index] = RgbPalette.Sample(colors, layout.Position(index) * cycles - travel, wrap: true);
                break;
            case Comet:
                RenderComet(settings, colors, layout, time, rate, output, count);
                break;
            case Chase:
            {
                // Spacing between lit LEDs: size 1 gives 2, size 50 gives 4 and size 100 gives 6.
                var length = 2 + (int)Math.Round(Math.Clamp(settings.Size, 1, 100) / 100d * 4d);
                // The pattern shifts by one LED `4 * rate` times per second. The offset goes
                // negative when running backward, which `PositiveModulo` handles.
                var offset = (int)Math.Floor(time * rate * 4d * travelSign);
                var lit = colors.Count > 0 ? colors[0] : RgbColor.White;
                var rest = colors.Count > 1 ? colors[1] : RgbColor.Black;
                // Every `length`-th LED, counted from the moving offset, gets the first color, and
                // the rest get the second. For example, with length 4 and offset 1, LEDs 1, 5 and
                // 9 are lit.
                for (var index = 0; index < count; index++) output[index] = PositiveModulo(index - offset, length) == 0 ? lit : rest;
                break;
            }
            case Fire:
                for (var index = 0; index < count; index++)
                {
                    // The first noise layer scrolls along the strip at `6 * rate` cells per second
                    // in the chosen direction. The second, slower layer scales it by 0.55 to 1.0,
                    // so flames swell and fade unevenly.
                    var heat = Noise(index * 0.55 - travelSign * time * rate * 6, 11) * (0.55 + 0.45 * Noise(index * 0.2 + time * rate * 3, 29));
                    // Scaling by 1.25 before clamping lets the hottest end of the palette be
                    // reached, since the product of the two layers rarely gets near 1. The palette
                    // is read cold to hot.
                    output[index] = RgbPalette.Sample(colors, Math.Clamp(heat * 1.25, 0, 1), false);
                }
                break;
            case Twinkle:
                for (var index = 0; index < count; index++)
                {
                    // Per-LED constant in 0..1 that gives each LED its own twinkle speed (0.6x to
                    // 1.6x) and phase offset. The same LED keeps the same rhythm on every frame.
                    var seed = Hash01((uint)(index * unchecked((int)0x9E3779B1) + 7));
                    var phase = time * rate * 0.7 * (0.6 + seed) + seed * 10;
                    // Negative half-waves are clipped to 0 and the rest is raised to the sixth
                    // power. This turns each cycle into a brief sparkle with a long dark gap.
                    var sparkle = Math.Pow(Math.Max(0, Math.Sin(2 * Math.PI * phase)), 6);
                    // Picks a fixed palette color per LED from a second hash. `Hash01` can return
                    // exactly 1.0, which would give index `colors.Count`; the modulo folds that
                    // back to 0.
                    var shown = (int)(Hash01((uint)(index * 40503 + 3)) * colors.Count) % Math.Max(1, colors.Count);
                    output[index] = colors[shown].Scale(sparkle);
                }
                break;
            case Temperature:
            {
                var value = sensors.Get(settings.Sensor);
                if (value is null)
                {
                    // With no reading, the strip shows the palette's first color at a quarter
                    // brightness rather than going dark.
                    Fill(output, count, RgbPalette.Sample(colors, 0, false).Scale(0.25));
                    break;
                }
                // The normalized reading chooses a single palette point. For example, with min 30,
                // max 90 and a reading of 60, the point is the middle of the palette.
                Fill(output, count, RgbPalette.Sample(colors, Normalize(value.Value, settings), false));
                break;
            }
            case Meter:
            {
                var value = sensors.Get(settings.Sensor);
                // With no reading, the meter stays fully dark.
                if (value is null) break;
                var reverse = settings.Direction == RgbDirection.Backward;
                // Number of LEDs to light, fractional. For example, a reading at 43% of the range
                // on 10 LEDs gives 4.3.
                var filled = Normalize(value.Value, settings) * count;
                for (var index = 0; index < count; index++)
                {
                    var position = reverse ? count - 1 - index : index;
                    // The LED at fill position p is full when `filled` ≥ p + 1 and partly lit at
                    // the boundary. With `filled` 4.3, positions 0 to 3 are full, position 4 is at
                    // 0.3 and the rest are off.
                    var fill = Math.Clamp(filled - position, 0, 1);
                    // Backward fills from the far end. The color is taken at the fill position, so
                    // the palette runs from the empty end to the full end either way.
                    if (fill > 0) output[index] = RgbPalette.Sample(colors, layout.Position(position), false).Scale(fill);
                }
                break;
            }
            case Off:
                break;
            default:
                RenderAdditional(descriptor.Id, settings, colors, layout, time, rate, travelSign, travel, cycles, sensors, output, count);
                break;
        }
    }

    /// <summary>
    /// Renders the non-audio effects not handled inline in `Render`, and hands every other id to
    /// `RenderAudio`. `primary` and `secondary` fall back to white and black when the list is
    /// short.
    /// </summary>
    private static void RenderAdditional(string id, RgbEffectSettings settings, IReadOnlyList<RgbColor> colors, RgbLayout layout, double time, double rate, double travelSign, double travel, double cycles, RgbSensors sensors, Span<RgbColor> output, int count)
    {
        var primary = colors.Count > 0 ? colors[0] : RgbColor.White;
        var secondary = colors.Count > 1 ? colors[1] : RgbColor.Black;
        var reverse = settings.Direction == RgbDirection.Backward;
        switch (id)
        {
            case Scanner:
            {
                // One sweep out and back takes 2 / `rate` seconds. `unit` runs 0 to 2, and the
                // head moves from LED 0 to the last LED and back.
                var phase = time * rate * 0.5;
                phase -= Math.Floor(phase);
                var unit = phase * 2;
                var forward = unit <= 1;
                var center = (forward ? unit : 2 - unit) * (count - 1);
                // The beam widens with both size and strip length. For example, size 100 on 20
                // LEDs gives 0.7 + 3.2 = 3.9.
                var width = 0.7 + Math.Clamp(settings.Size, 1, 100) / 100d * (count * 0.12 + 0.8);
                for (var index = 0; index < count; index++)
                {
                    // `distance` is positive for LEDs behind the head, relative to the direction
                    // of motion.
                    var distance = forward ? center - index : index - center;
                    // LEDs behind the head get a Gaussian about 6.3 times wider than those ahead,
                    // so the beam has a sharp leading edge and a long trailing glow.
                    var tail = distance < 0 ? width * width * 0.7 : width * width * 4.4;
                    output[index] = RgbColor.Lerp(secondary, primary, Math.Exp(-(distance * distance) / tail));
                }
                break;
            }

            case ColorWipe:
            {
                // Each whole step of `phase` wipes from palette color `current` to the next one. A
                // step lasts 2.5 / `rate` seconds.
                var phase = time * rate * 0.4;
                var current = (int)Math.Floor(phase);
                // The 1.15 factor lets an edge that trails `progress` by `Edge` cover position 1
                // before the phase rolls over. At progress 1.15, position 1 gets a blend weight of
                // (1.15 − 1) / 0.15 = 1.
                var progress = (phase - current) * 1.15;
                const double Edge = 0.15;
                var from = colors.Count == 0 ? RgbColor.Black : colors[PositiveModulo(current, colors.Count)];
                var to = colors.Count == 0 ? RgbColor.Black : colors[PositiveModulo(current + 1, colors.Count)];
                for (var index = 0; index < count; index++)
                {
                    var position = layout.Position(index);
                    if (reverse) position = 1 - position;
                    // The edge is 0.15 of the strip wide. For example, progress 0.5 at position
                    // 0.4 gives a weight of 0.67 toward the new color.
                    output[index] = RgbColor.Lerp(from, to, (progress - position) / Edge);
                }
                break;
            }

            case Aurora:
                {
                    // Two noise fields drift in opposite directions at different speeds. `drift`
                    // picks the palette color and `glow` sets brightness from 0.25 to 1.
                    var wander = time * rate * 0.35 * travelSign;
                    for (var index = 0; index < count; index++)
                    {
                        var position = layout.Position(index);
                        var drift = Noise(position * cycles * 2.6 + wander, 5);
                        var glow = Noise(position * cycles * 1.6 - wander * 0.7, 9);
                        output[index] = RgbPalette.Sample(colors, drift, false).Scale(0.25 + 0.75 * Math.Pow(glow, 1.3));
                    }
                    break;
                }

            case Ocean:
                {
                    for (var index = 0; index < count; index++)
                    {
                        var position = layout.Position(index);
                        // Two sine swells move in opposite directions. Because the weights 0.65
                        // and 0.35 add up to 1, the combined value stays within the palette's 0..1
                        // range.
                        var first = 0.5 + 0.5 * Math.Sin(2 * Math.PI * (position * cycles * 1.4 - travel * 1.4));
                        var second = 0.5 + 0.5 * Math.Sin(2 * Math.PI * (position * cycles * 0.6 + travel * 0.8));
                        output[index] = RgbPalette.Sample(colors, first * 0.65 + second * 0.35, false);
                    }
                    break;
                }

            case Lava:
                {
                    for (var index = 0; index < count; index++)
                    {
                        var position = layout.Position(index);
                        // Two noise layers weighted 0.6 and 0.4. Only the first follows the
                        // direction setting; the second always runs toward higher positions, so
                        // blobs keep churning in either direction.
                        var value = Noise(position * cycles * 2.2 + travelSign * time * rate * 0.5, 17) * 0.6 + Noise(position * cycles * 4.1 - time * rate * 0.7, 23) * 0.4;
                        output[index] = RgbPalette.Sample(colors, Math.Clamp(value * 1.15, 0, 1), false);
                    }
                    break;
                }

            case Plasma:
                {
                    for (var index = 0; index < count; index++)
                    {
                        var position = layout.Position(index);
                        // The sum of three sines lies in −3..3, and `0.5 + value / 6` maps it onto
                        // 0..1. The wrapping palette makes the ends join, and the default palette
                        // starts and ends on the same color for that reason.
                        var value = Math.Sin(2 * Math.PI * (position * cycles * 2 + travelSign * time * rate * 0.6)) + Math.Sin(2 * Math.PI * (position * cycles * 1.3 - time * rate * 0.4)) + Math.Sin(2 * Math.PI * (position * cycles * 0.7 + time * rate * 0.9));
                        output[index] = RgbPalette.Sample(colors, 0.5 + value / 6, wrap: true);
                    }
                    break;
                }

            case Heartbeat:
                {
                    // One beat every 1 / (0.6 × `rate`) seconds. `position` is the point within
                    // the beat, from 0 to 1.
                    var phase = time * rate * 0.6;
                    var position = phase - Math.Floor(phase);
                    // Two Gaussian pulses, a full one at 0.08 of the beat and a 70% one at 0.28,
                    // give a double thump followed by a rest.
                    var beat = Math.Max(Math.Exp(-Math.Pow((position - 0.08) / 0.05, 2)), 0.7 * Math.Exp(-Math.Pow((position - 0.28) / 0.06, 2)));
                    // A floor of 0.06 keeps a faint glow between beats. The color advances through
                    // the palette once per beat.
                    Fill(output, count, (colors.Count > 0 ? colors[PositiveModulo((int)Math.Floor(phase), colors.Count)] : RgbColor.White).Scale(0.06 + 0.94 * beat));
                    break;
                }

            case Candle:
                for (var index = 0; index < count; index++)
                {
                    // Two noise octaves running at 7× and 17× `rate`, offset per LED so neighbors
                    // flicker differently. The result lies in 0..1.
                    var flicker = Noise(time * rate * 7 + index * 1.3, 3) * 0.55 + Noise(time * rate * 17 + index * 2.1, 7) * 0.45;
                    // Low flicker both dims the LED (down to 35%) and shifts it up to halfway
                    // toward the second color.
                    output[index] = RgbColor.Lerp(primary, secondary, (1 - flicker) * 0.5).Scale(0.35 + 0.65 * flicker);
                }
                break;

            case Lightning:
                {
                    var phase = time * rate * 1.4;
                    // Each whole phase is one storm slot. Whether the slot flashes, and the
                    // brightness pattern across the LEDs, are fixed by hashing the slot number.
                    var storm = (int)Math.Floor(phase);
                    var local = phase - storm;
                    // A slot flashes only when its hash falls below 0.45. The flash envelope is a
                    // full strike to 0.06, a dip to 0.15 until 0.14, a second strike at 0.8 until
                    // 0.22, then an exponential fade.
                    var flash = Hash01((uint)(storm * unchecked((int)0x85EBCA77) + 11)) < 0.45 ? local < 0.06 ? 1 : local < 0.14 ? 0.15 : local < 0.22 ? 0.8 : Math.Exp(-(local - 0.22) * 18) : 0;
                    for (var index = 0; index < count; index++)
                    {
                        // Per-LED brightness factor from 0.45 to 1, which changes with each storm.
                        var wander = 0.45 + 0.55 * Hash01((uint)(index * 374761393 + storm * 668265263));
                        output[index] = RgbColor.Lerp(secondary, primary, flash * wander);
                    }
                    break;
                }

            case Police:
                {
                    var first = colors.Count > 0 ? colors[0] : RgbColor.White;
                    // Unlike the shared `secondary`, a missing second color here is white, so both
                    // halves stay visible.
                    var second = colors.Count > 1 ? colors[1] : RgbColor.White;
                    var phase = time * rate * 3;
                    var side = (int)Math.Floor(phase);
                    var local = phase - side;
                    // Each side gets three bursts per slot, each lit for 55% of its third.
                    var burstOn = local * 3 - Math.Floor(local * 3) < 0.55;
                    var firstSide = side % 2 == 0;
                    for (var index = 0; index < count; index++)
                    {
                        // The strip is split at position 0.5. A single LED counts as the first
                        // side, so it flashes only on even slots.
                        var isFirstSide = count == 1 || layout.Position(index) < 0.5;
                        // On even slots the first half flashes the first color, and on odd slots
                        // the second half flashes the second color.
                        output[index] = burstOn && isFirstSide == firstSide ? isFirstSide ? first : second : RgbColor.Black;
                    }
                    break;
                }

            case Rain:
                {
                    // One streak per five LEDs, with at least one. The tail is a quarter of the
                    // strip and at least 2 LEDs long.
                    var streaks = Math.Max(1, count / 5);
                    var tail = Math.Max(2, count * 0.25);
                    for (var streak = 0; streak < streaks; streak++)
                    {
                        // Each streak gets its own fixed speed (0.45× to 1.35× `rate`) and start
                        // offset from hashes of its index, so streaks fall out of step with each
                        // other.
                        var streakRate = rate * (0.45 + 0.9 * Hash01((uint)(streak * unchecked((int)0x9E3779B1) + 31)));
                        var phase = time * streakRate + Hash01((uint)(streak * 40503 + 17));
                        // The head travels from 0 to `count + tail`, so the whole tail leaves the
                        // strip before the streak wraps.
                        var head = (phase - Math.Floor(phase)) * (count + tail);
                        var color = colors.Count > 0 ? colors[streak % colors.Count] : RgbColor.White;
                        for (var index = 0; index < count; index++)
                        {
                            var distance = head - (reverse ? count - 1 - index : index);
                            if (distance < 0 || distance > tail) continue;
                            // Brightness falls off quadratically from the head back to the end of
                            // the tail.
                            var streakColor = color.Scale(Math.Pow(1 - distance / tail, 2));
                            // A channel-wise maximum rather than overwrite, so a dim tail never
                            // darkens a brighter overlapping streak.
                            output[index] = new(Math.Max(output[index].R, streakColor.R), Math.Max(output[index].G, streakColor.G), Math.Max(output[index].B, streakColor.B));
                        }
                    }
                    break;
                }

            case Fireworks:
                {
                    var phase = time * rate * 0.8;
                    // Each whole phase is one burst. Its center and color are fixed by hashing the
                    // burst number, and `life` runs from 0 to 1 over the burst.
                    var burst = (int)Math.Floor(phase);
                    var life = phase - burst;
                    var center = Hash01((uint)(burst * unchecked((int)0xC2B2AE3D) + 5)) * (count - 1);
                    // The ring spreads out to 0.4 of the strip plus 2 LEDs. It widens from 0.8 to
                    // 2.3 and fades as (1 − life)².
                    var radius = life * (count * 0.4 + 2);
                    var width = 0.8 + life * 1.5;
                    var intensity = Math.Pow(1 - life, 2);
                    var color = colors.Count > 0 ? colors[(int)(Hash01((uint)(burst * 668265263 + 9)) * colors.Count) % colors.Count] : RgbColor.White;
                    for (var index = 0; index < count; index++)
                    {
                        // A Gaussian around the points at distance `radius` from the center gives
                        // two fronts moving outward in both directions.
                        var shell = Math.Exp(-Math.Pow(Math.Abs(index - center) - radius, 2) / (2 * width * width));
                        // Roughly half the LEDs, chosen per burst by hash, are shown at 55%
                        // brightness, which makes the shell look grainy.
                        var sparkle = Hash01((uint)(index * unchecked((int)0x9E3779B1) + burst * 97)) > 0.5 ? 1 : 0.55;
                        output[index] = color.Scale(shell * intensity * sparkle);
                    }
                    break;
                }

            case RainbowPulse:
                {
                    // Brightness breathes between 0.3 and 1.0 at 0.6 × `rate` over a RainbowWave
                    // pattern.
                    var pulse = 0.3 + 0.7 * (0.5 - 0.5 * Math.Cos(2 * Math.PI * time * rate * 0.6));
                    for (var index = 0; index < count; index++) output[index] = RgbColor.FromHsv(layout.Position(index) * cycles - travel, 1, 1).Scale(pulse);
                    break;
                }

            default:
                RenderAudio(id, settings, colors, layout, time, rate, travel, cycles, sensors, output, count);
                break;
        }
    }

    /// <summary>
    /// Renders the audio effects from `sensors.Audio`. Every id here is in the audio set, and any
    /// unmatched id leaves the cleared buffer black. With no audio frame, the silent frame is used
    /// so that the effects idle instead of failing.
    /// </summary>
    private static void RenderAudio(string id, RgbEffectSettings settings, IReadOnlyList<RgbColor> colors, RgbLayout layout, double time, double rate, double travel, double cycles, RgbSensors sensors, Span<RgbColor> output, int count)
    {
        var audio = sensors.Audio ?? RgbAudioFrame.Silent;
        // Sensitivity 0 to 100 maps to a gain of 0.6 to 1.6.
        var gain = 0.6 + Math.Clamp(settings.Sensitivity, 0, 100) / 100d;
        var primary = colors.Count > 0 ? colors[0] : RgbColor.White;
        var secondary = colors.Count > 1 ? colors[1] : RgbColor.Black;
        var reverse = settings.Direction == RgbDirection.Backward;
        var mirrored = settings.Direction == RgbDirection.Bounce;
        var source = settings.AudioSource;
        double RawSourceLevel() => source switch { RgbAudioSource.Bass => audio.Bass, RgbAudioSource.Mid => audio.Mid, RgbAudioSource.Treble => audio.Treble, _ => audio.Level };
        var rawLevel = RawSourceLevel();
        // `level` is the chosen band after the noise gate in `Shape`, and `overall` is the
        // full-mix level gated the same way.
        var level = Shape(rawLevel, gain);
        var overall = Shape(audio.Level, gain);
        // A gentler gate for meters that need to move smoothly. For example, raw 0.5 with gain 1.1
        // gives (0.55 − 0.08) / 0.92 ≈ 0.51.
        var linearLevel = Math.Clamp((rawLevel * gain - 0.08) / 0.92, 0, 1);

        switch (id)
        {
            case AudioSpectrum:
            {
                // Sources keep some fixed vertical identity: bass lives lower,
                // treble higher. The full source is still spread across the strip.
                var range = source switch { RgbAudioSource.Bass => (0, 5), RgbAudioSource.Mid => (4, 11), RgbAudioSource.Treble => (10, 15), _ => (0, 15) };
                for (var index = 0; index < count; index++)
                {
                    // Maps the LED to a fractional spectrum bin within the band's range. The code
                    // indexes bins 0 to 15, so the audio frame's spectrum must hold at least 16
                    // entries.
                    var target = range.Item1 + AudioPosition(layout.Position(index), reverse, mirrored) * (range.Item2 - range.Item1);
                    var low = (int)Math.Floor(target); var high = Math.Min(low + 1, 15); var between = target - low;
                    // Linear interpolation between neighboring bins. For example, a target of 3.4
                    // takes 60% of bin 3 and 40% of bin 4; `high` is capped at 15 so the top bin
                    // is never exceeded.
                    var magnitude = audio.Spectrum[low] + (audio.Spectrum[high] - audio.Spectrum[low]) * between;
                    output[index] = RgbPalette.Sample(colors, layout.Position(index), false).Scale(Shape(magnitude, gain));
                }
                break;
            }
            case AudioVu:
            {
                // When mirrored, `filled` is a 0..1 reach outward from the center. Otherwise it is
                // an LED count, as in Meter.
                var filled = linearLevel * (mirrored ? 1 : count);
                for (var index = 0; index < count; index++)
                {
                    if (mirrored)
                    {
                        var side = Math.Max(1, (count - 1) / 2d);
                        var distance = Math.Abs(index - (count - 1) / 2d) / side;
                        // `distance` is 0 at the center and 1 at the ends. The difference is
                        // steepened so the lit edge fades over about one LED. For example, with 11
                        // LEDs, LED 8 has distance 0.6, and a reach of 0.7 gives (0.1 × 5.5) =
                        // 0.55.
                        var fill = Math.Clamp((filled - distance) * Math.Max(2, count / 2d), 0, 1);
                        output[index] = fill <= 0 ? RgbColor.Black : RgbPalette.Sample(colors, distance, false).Scale(fill);
                    }
                    else
                    {
                        var position = reverse ? count - 1 - index : index;
                        var fill = Math.Clamp(filled - position, 0, 1);
                        output[index] = fill <= 0 ? RgbColor.Black : RgbPalette.Sample(colors, layout.Position(position), false).Scale(fill);
                    }
                }
                break;
            }
            case AudioPulse:
            {
                var addsBeatPunch = source is RgbAudioSource.Level or RgbAudioSource.Bass;
                // For the overall and bass bands, the beat adds a kick on top of the level. The
                // beat weight grows from 0.8 to 1.3 across the gain range.
                var shaped = addsBeatPunch ? Math.Clamp(audio.Beat * (0.5 + 0.5 * gain) + level * 0.7, 0, 1) : level;
                // The mid band chooses where in the palette the color sits, independently of
                // brightness.
                var chroma = RgbPalette.Sample(colors, Math.Clamp(Shape(audio.Mid, gain) * 1.2, 0, 1), false);
                Fill(output, count, chroma.Scale(0.03 + 0.97 * shaped));
                break;
            }
            case AudioBass:
            {
                var color = RgbPalette.Sample(colors, level, false);
                // Half of the overall level keeps the strip lit when the chosen band is quiet. The
                // floor is 12% brightness.
                Fill(output, count, color.Scale(0.12 + 0.88 * Math.Clamp(Math.Max(level, overall * 0.5), 0, 1)));
                break;
            }
            case AudioRainbow:
                // Audio rides on top of the hue rotation rather than replacing
                // movement. Silence still cycles; brightness follows sound.
                for (var index = 0; index < count; index++) output[index] = RgbColor.FromHsv(layout.Position(index) * cycles - travel + level * 0.4, 1, 1).Scale(0.12 + 0.88 * level);
                break;
            case AudioRipple:
            {
                // The ring's distance from the center grows with the time since the last beat, at
                // a speed of 0.8 + `rate`. Its strength decays with e^(−2.2 s).
                var wave = audio.SecondsSinceBeat * (0.8 + rate);
                var strength = Math.Exp(-audio.SecondsSinceBeat * 2.2);
                for (var index = 0; index < count; index++)
                {
                    // 0 at the strip center and 1 at either end. A single LED sits at the center.
                    var distance = count <= 1 ? 0 : Math.Abs(layout.Position(index) - 0.5) * 2;
                    // A Gaussian ring of width 0.14 sits at the current wave distance. A small
                    // overall-level term keeps a faint background between beats.
                    var wavefront = Math.Exp(-Math.Pow(distance - wave, 2) / (2 * 0.14 * 0.14)) * strength;
                    output[index] = RgbPalette.Sample(colors, Math.Clamp(wave, 0, 1), false).Scale(Math.Clamp(wavefront * Math.Max(0.4, gain) + overall * 0.12, 0, 1));
                }
                break;
            }
            case AudioFire:
            {
                // Loudness scales the heat from 0.12 up to 1.07. Unlike Fire, the flames ignore
                // the direction setting.
                var heat = 0.12 + 0.95 * level;
                for (var index = 0; index < count; index++)
                {
                    var noise = Noise(index * 0.55 - time * rate * 6, 11) * (0.55 + 0.45 * Noise(index * 0.2 + time * rate * 3, 29));
                    output[index] = RgbPalette.Sample(colors, Math.Clamp(noise * 1.25 * heat, 0, 1), false);
                }
                break;
            }
            case AudioStrobe:
            {
                // The whole strip switches between the two colors. It is on only while the beat,
                // scaled by gain, exceeds 0.55.
                var onBeat = audio.Beat * gain > 0.55;
                Fill(output, count, onBeat ? primary : secondary);
                break;
            }
        }
    }

    /// <summary>
    /// Anything at or below 0.36 after gain is cut to 0. The rest is stretched back to 0..1 and
    /// curved with exponent 1.9. For example, value 0.5 with gain 1.2 gives 0.6, then (0.24 /
    /// 0.64)^1.9 ≈ 0.155.
    /// </summary>
    private static double Shape(double value, double gain)
    {
        // Treat low output as noise floor, then rescale the usable range.
        var amplified = Math.Clamp(value * gain, 0, 1);
        return amplified <= 0.36 ? 0 : Math.Pow((amplified - 0.36) / 0.64, 1.9);
    }

    private static double AudioPosition(double position, bool backward, bool mirrored)
    {
        // When mirrored, the result is 0 at the strip center and 1 at both ends. Otherwise
        // backward flips the 0..1 position.
        if (mirrored) return Math.Abs(position - 0.5) * 2;
        return backward ? 1 - position : position;
    }

    /// <summary>
    /// Integer mixing of xor-shifts and multiplications, with overflow wrapping. The result is in
    /// 0..1 inclusive and is exactly 1 when the mixed value is `uint.MaxValue`, which is why
    /// callers that scale by a count also take a modulo.
    /// </summary>
    internal static double Hash01(uint value)
    {
        unchecked
        {
            value ^= value >> 16;
            value *= 0x7FEB352D;
            value ^= value >> 15;
            value *= 0x846CA68B;
            value ^= value >> 16;
        }
        return value / (double)uint.MaxValue;
    }

    /// <summary>Seamless value noise, not an RNG. The same x always returns the same value.</summary>
    internal static double Noise(double x, uint seed)
    {
        // Hashes the integer points on either side of x and blends them with a smoothstep, so the
        // output is continuous in x and stays in 0..1. For example, x = 2.25 blends 2 and 3 with
        // weight 0.25² × (3 − 0.5) ≈ 0.156.
        var cell = Math.Floor(x);
        var fraction = x - cell;
        var smooth = fraction * fraction * (3 - 2 * fraction);
        var index = (int)cell;
        // The seed is added after the lattice index is wrapped to `uint`, so different seeds give
        // unrelated sequences for the same x.
        var a = Hash01(unchecked((uint)(index * 374761393)) + seed);
        var b = Hash01(unchecked((uint)((index + 1) * 374761393)) + seed);
        return a + (b - a) * smooth;
    }

    /// <summary>
    /// One head travels the strip every 2 / `rate` seconds. Backward runs from the far end, and
    /// bounce goes out and back within the same period. `direction` flips so the tail always trails
    /// the motion.
    /// </summary>
    private static void RenderComet(RgbEffectSettings settings, IReadOnlyList<RgbColor> colors, RgbLayout layout, double time, double rate, Span<RgbColor> output, int count)
    {
        var primary = colors.Count > 0 ? colors[0] : RgbColor.White;
        var tail = colors.Count > 1 ? colors[1] : RgbColor.Black;
        var progress = time * rate * 0.5;
        progress -= Math.Floor(progress);
        double direction = 1, center;
        switch (settings.Direction)
        {
            case RgbDirection.Backward: direction = -1; center = (1 - progress) * (count - 1); break;
            case RgbDirection.Bounce:
                var doubled = progress * 2;
                var forward = doubled <= 1;
                direction = forward ? 1 : -1;
                center = (forward ? doubled : 2 - doubled) * (count - 1);
                break;
            default: center = progress * (count - 1); break;
        }
        // The tail covers 10% to 80% of the strip, with a minimum of one LED. For example, size 50
        // on 30 LEDs gives 0.45 × 30 = 13.5.
        var length = Math.Max(1, (0.1 + Math.Clamp(settings.Size, 1, 100) / 100d * 0.7) * count);
        for (var index = 0; index < count; index++)
        {
            var distance = direction * (center - index);
            // Up to one LED ahead of the head ramps from 0 to 1, which smooths the leading edge
            // between LEDs. Behind the head, brightness falls off quadratically to 0 at `length`.
            var brightness = distance < -1 || distance > length ? 0 : distance <= 0 ? 1 + distance : Math.Pow(1 - distance / length, 2);
            output[index] = RgbColor.Lerp(tail, primary, brightness);
        }
    }

    /// <summary>
    /// Maps a reading into 0..1 between the configured minimum and maximum, clamping readings
    /// outside the range. A zero or inverted range always gives 0 instead of dividing by zero.
    /// </summary>
    private static double Normalize(double value, RgbEffectSettings settings)
    {
        var span = settings.SensorMax - settings.SensorMin;
        return span <= 0 ? 0 : Math.Clamp((value - settings.SensorMin) / span, 0, 1);
    }
    /// <summary>
    /// Writes only the first `count` slots. The rest keep the black from `Render`'s clear.
    /// </summary>
    private static void Fill(Span<RgbColor> output, int count, RgbColor color) { for (var index = 0; index < count; index++) output[index] = color; }
    /// <summary>
    /// C#'s `%` keeps the dividend's sign, so −1 % 4 is −1; adding the modulo gives 3. `modulo`
    /// must be nonzero.
    /// </summary>
    private static int PositiveModulo(int value, int modulo) { var result = value % modulo; return result < 0 ? result + modulo : result; }
}
