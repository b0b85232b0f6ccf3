using System.Text;
using System.Text.Json;
using Sentinel.Core.Services;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Enregistreur de session de boost de jeu : échantillonne capteurs et ventilateurs une fois
/// par seconde, écrit les mesures au format CSV au fil de l'eau, puis produit un résumé
/// JSON statistique (min, max, moy) à l'arrêt de l'enregistrement.
/// </summary>
public sealed partial class GameBoostSessionRecorder : IDisposable
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(1);
    private const string CsvHeader = "TimestampUtc,GameExecutable,GameBoostState,CpuLoadPercent,CpuTemperatureC,CpuFrequencyMhz,GpuLoadPercent,GpuTemperatureC,GpuFrequencyMhz,RamUsedGb,Fans,TuningApplied,Errors";

    private readonly object _sync = new();
    private readonly Func<GameBoostSessionSampleData> _sampleSource;
    private readonly Func<DateTime> _utcNow;
    private readonly string _sessionsDirectory;

    // État partagé entre la boucle d'échantillonnage et le code appelant, protégé par _sync.
    private Timer? _timer;
    private StreamWriter? _csvWriter;
    private string? _csvPath;
    private string? _gameExecutable;
    private DateTime _startedAtUtc;
    private int _sampleCount;
    private readonly RunningStat _cpuTemp = new();
    private readonly RunningStat _gpuTemp = new();
    private readonly RunningStat _cpuLoad = new();
    private readonly RunningStat _gpuLoad = new();
    private readonly RunningStat _cpuFreq = new();
    private readonly RunningStat _gpuFreq = new();
    private readonly List<string> _tuningAppliedDistinct = new();
    private readonly List<string> _errors = new();
    private IReadOnlyList<string> _detectedChannelsEligibility = Array.Empty<string>();
    private bool _disposed;

    /// <param name="sampleSource">Fonction appelée une fois par seconde pour lire l'état courant (capteurs, ventilateurs, tunings).</param>
    /// <param name="sessionsDirectory">Répertoire de stockage des fichiers de session ; par défaut <c>%LOCALAPPDATA%\BSensei\Sentinel\GameBoost\Sessions</c>.</param>
    /// <param name="utcNow">Source d'horloge UTC injectable pour les tests ; par défaut <see cref="DateTime.UtcNow"/>.</param>
    public GameBoostSessionRecorder(
        Func<GameBoostSessionSampleData> sampleSource,
        string? sessionsDirectory = null,
        Func<DateTime>? utcNow = null)
    {
        _sampleSource = sampleSource ?? throw new ArgumentNullException(nameof(sampleSource));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _sessionsDirectory = sessionsDirectory ?? Path.Combine(
            InteractiveUserProfileResolver.TryGetInteractiveUserLocalAppData()
            ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EldeVo", "Sentinel", "GameBoost", "Sessions");
    }

    /// <summary>Indique si un enregistrement de session est actuellement en cours.</summary>
    public bool IsRecording
    {
        get { lock (_sync) return _timer != null; }
    }

    /// <summary>
    /// Démarre l'enregistrement d'une session et crée le fichier CSV associé. Les échantillons
    /// sont collectés toutes les secondes jusqu'à l'appel de <see cref="Stop"/>. Si un
    /// enregistrement est déjà en cours, l'appel est ignoré.
    /// </summary>
    /// <param name="gameExecutable">Exécutable du jeu suivi, utilisé dans le nom du fichier de session.</param>
    /// <param name="detectedChannelsEligibility">États d'éligibilité des canaux détectés au démarrage du Boost, joints au résumé JSON.</param>
    public void Start(string gameExecutable, IReadOnlyList<string>? detectedChannelsEligibility = null)
    {
        // Invalid input throws before any state is changed. A call while already recording returns
        // without changing the current session.
        ArgumentException.ThrowIfNullOrWhiteSpace(gameExecutable);

        lock (_sync)
        {
            if (_timer != null)
            {
                return;
            }

            _gameExecutable = gameExecutable;
            _startedAtUtc = _utcNow();
            _sampleCount = 0;
            _cpuTemp.Reset();
            _gpuTemp.Reset();
            _cpuLoad.Reset();
            _gpuLoad.Reset();
            _cpuFreq.Reset();
            _gpuFreq.Reset();
            _tuningAppliedDistinct.Clear();
            _errors.Clear();
            // A null list is stored as empty, so the summary never holds a null collection here.
            _detectedChannelsEligibility = detectedChannelsEligibility ?? Array.Empty<string>();

            try
            {
                Directory.CreateDirectory(_sessionsDirectory);
                _csvPath = BuildFilePath(gameExecutable, _startedAtUtc, "csv");
                // The file is written as UTF-8 without a byte order mark, so the header line
                // starts with its first column name and no leading marker.
                _csvWriter = new StreamWriter(_csvPath, append: false, encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                _csvWriter.WriteLine(CsvHeader);
                _csvWriter.Flush();
            }
            catch (Exception ex)
            {
                _csvWriter = null;
                _csvPath = null;
                _errors.Add($"Impossible de creer le fichier CSV de session : {ex.GetBaseException().Message}");
            }

            // The timer starts even when the CSV could not be created, so statistics are still
            // collected for the summary. The first sample comes one interval after Start, not
            // immediately.
            _timer = new Timer(_ => Tick(), state: null, dueTime: SampleInterval, period: SampleInterval);
        }
    }

    /// <summary>
    /// Arrête l'enregistrement en cours, ferme le fichier CSV et écrit le résumé JSON statistique.
    /// Retourne <see langword="null"/> si aucun enregistrement n'était en cours.
    /// </summary>
    /// <param name="restoredFans">Étapes de restauration des ventilateurs à inclure dans le résumé (avec les mesures de retour à la normale si elles ont été capturées).</param>
    /// <returns>Le résumé de la session, ou <see langword="null"/> si aucun enregistrement n'était actif.</returns>
    public GameBoostSessionSummary? Stop(IReadOnlyList<GameBoostSessionFanSample>? restoredFans = null)
    {
        lock (_sync)
        {
            if (_timer == null)
            {
                return null;
            }

            _timer.Dispose();
            _timer = null;

            var endedAtUtc = _utcNow();
            try
            {
                // A failed flush is ignored on purpose, so the writer is still disposed and the
                // summary is still produced.
                _csvWriter?.Flush();
            }
            catch
            {
            }
            finally
            {
                _csvWriter?.Dispose();
                _csvWriter = null;
            }

            var summary = BuildSummary(endedAtUtc, restoredFans ?? Array.Empty<GameBoostSessionFanSample>());
            try
            {
                var jsonPath = BuildFilePath(_gameExecutable ?? "jeu", _startedAtUtc, "json");
                var options = new JsonSerializerOptions { WriteIndented = true };
                // The path is set before serialization so the JSON file contains its own path.
                // BuildSummary always leaves it null.
                var payload = summary with { JsonPath = jsonPath };
                File.WriteAllText(jsonPath, JsonSerializer.Serialize(payload, options));
                return payload;
            }
            catch (Exception ex)
            {
                // When the JSON write fails, the summary is still returned with JsonPath null and
                // the failure appended to Errors. Nothing is written to disk in that case.
                return summary with
                {
                    Errors = summary.Errors
                        .Concat(new[] { $"Resume JSON non ecrit : {ex.GetBaseException().Message}" })
                        .ToArray()
                };
            }
        }
    }

    private void Tick()
    {
        GameBoostSessionSampleData data;
        try
        {
            // The sample source is read outside the lock, so a slow sensor read does not hold up
            // Stop or IsRecording. Any exception becomes an error row, so every tick still
            // produces one sample.
            data = _sampleSource();
        }
        catch (Exception ex)
        {
            data = new GameBoostSessionSampleData(
                GameBoostState: "Erreur echantillonnage",
                CpuTemperatureC: null,
                GpuTemperatureC: null,
                CpuLoadPercent: null,
                GpuLoadPercent: null,
                CpuFrequencyMhz: null,
                GpuFrequencyMhz: null,
                RamUsedGb: null,
                Fans: Array.Empty<GameBoostSessionFanSample>(),
                TuningApplied: Array.Empty<string>(),
                Errors: new[] { ex.GetBaseException().Message });
        }

        lock (_sync)
        {
            // A timer callback already queued can still run after Stop has disposed the timer, so
            // the check is repeated under the lock. Without it, a late sample would be written to
            // a closed writer or counted after the summary was built.
            if (_timer == null)
            {
                return;
            }

            var timestamp = _utcNow();
            _cpuTemp.Add(data.CpuTemperatureC);
            _gpuTemp.Add(data.GpuTemperatureC);
            _cpuLoad.Add(data.CpuLoadPercent);
            _gpuLoad.Add(data.GpuLoadPercent);
            _cpuFreq.Add(data.CpuFrequencyMhz);
            _gpuFreq.Add(data.GpuFrequencyMhz);

            foreach (var action in data.TuningApplied)
            {
                // The comparison is ordinal and the list keeps the order in which actions first
                // appeared. Each check is a linear scan, which suits the short list it holds.
                if (!_tuningAppliedDistinct.Contains(action, StringComparer.Ordinal))
                {
                    _tuningAppliedDistinct.Add(action);
                }
            }

            foreach (var error in data.Errors)
            {
                // Each error is prefixed with the ISO 8601 sample timestamp, so the summary can be
                // matched against CSV rows.
                _errors.Add($"{timestamp:O} {error}");
            }

            try
            {
                _csvWriter?.WriteLine(FormatCsvRow(timestamp, data));
                _csvWriter?.Flush();
            }
            catch (Exception ex)
            {
                _errors.Add($"{timestamp:O} Ecriture CSV echouee : {ex.GetBaseException().Message}");
            }

            // The count increases for every tick, including failed reads and rows the CSV did not
            // accept. SampleCount can therefore be higher than the number of values behind each
            // statistic.
            _sampleCount++;
        }
    }

    private GameBoostSessionSummary BuildSummary(DateTime endedAtUtc, IReadOnlyList<GameBoostSessionFanSample> restoredFans)
    {
        // The duration is clamped at zero in case the injected clock goes backwards between Start
        // and Stop.
        var durationSeconds = Math.Max(0, (endedAtUtc - _startedAtUtc).TotalSeconds);
        return new GameBoostSessionSummary(
            GameExecutable: _gameExecutable ?? "inconnu",
            StartedAtUtc: _startedAtUtc,
            EndedAtUtc: endedAtUtc,
            DurationSeconds: durationSeconds,
            SampleCount: _sampleCount,
            CpuTemperatureC: _cpuTemp.ToResult(),
            GpuTemperatureC: _gpuTemp.ToResult(),
            CpuLoadPercent: _cpuLoad.ToResult(),
            GpuLoadPercent: _gpuLoad.ToResult(),
            CpuFrequencyMhz: _cpuFreq.ToResult(),
            GpuFrequencyMhz: _gpuFreq.ToResult(),
            TuningAppliedDistinct: _tuningAppliedDistinct.ToArray(),
            RestoredFans: restoredFans,
            DetectedChannelsEligibility: _detectedChannelsEligibility,
            Errors: _errors.ToArray(),
            CsvPath: _csvPath ?? string.Empty,
            JsonPath: null!);
    }

    private string BuildFilePath(string gameExecutable, DateTime startedAtUtc, string extension)
    {
        var sanitized = SanitizeForFileName(gameExecutable);
        // Names differ only to the second. A session for the same executable started within the
        // same second gets the same name, and the CSV opened with append false starts empty.
        var fileName = $"{startedAtUtc:yyyyMMdd-HHmmss}-{sanitized}.{extension}";
        return Path.Combine(_sessionsDirectory, fileName);
    }

    private string FormatCsvRow(DateTime timestampUtc, GameBoostSessionSampleData data)
    {
        // All fans share one CSV field, separated by semicolons. The "~" prefix appears only when
        // the original value was estimated and is present.
        var fansText = string.Join(';', data.Fans.Select(fan =>
            $"{fan.ChannelId}({fan.Kind}) avant={(fan.OriginalEstimated && fan.OriginalPercent.HasValue ? "~" : string.Empty)}{FormatNullable(fan.OriginalPercent)} cible={FormatNullable(fan.TargetPercent)} actuel={FormatNullable(fan.CurrentPercent)}"));
        var tuningText = string.Join('|', data.TuningApplied);
        var errorsText = string.Join('|', data.Errors);

        return string.Join(',', new[]
        {
            CsvField(timestampUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
            CsvField(_gameExecutable ?? string.Empty),
            CsvField(data.GameBoostState),
            CsvField(FormatNullable(data.CpuLoadPercent)),
            CsvField(FormatNullable(data.CpuTemperatureC)),
            CsvField(FormatNullable(data.CpuFrequencyMhz)),
            CsvField(FormatNullable(data.GpuLoadPercent)),
            CsvField(FormatNullable(data.GpuTemperatureC)),
            CsvField(FormatNullable(data.GpuFrequencyMhz)),
            CsvField(FormatNullable(data.RamUsedGb)),
            CsvField(fansText),
            CsvField(tuningText),
            CsvField(errorsText)
        });
    }

    /// <summary>
    /// The invariant culture keeps a decimal point even where the locale uses a comma, which would
    /// otherwise split a value across two CSV columns. Up to three decimals are kept; 1.23456
    /// becomes "1.235" and 2.0 becomes "2".
    /// </summary>
    private static string FormatNullable(double? value) =>
        value?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    private static string CsvField(string value)
    {
        // A field is quoted only when it contains a comma, a quote or a line break, and inner
        // quotes are doubled. For example, a"b becomes "a""b".
        var needsQuoting = value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r');
        return needsQuoting ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : value;
    }

    /// <summary>Libère le minuteur et le fichier CSV ; si un enregistrement est encore actif, le clôt avec les ventilateurs non mesurés.</summary>
    public void Dispose()
    {
        // Stop returns null and does nothing when no recording is active. Disposing therefore only
        // closes a session that is still running.
        if (_disposed)
        {
            return;
        }

        Stop();
        _disposed = true;
    }

    /// <summary>Exécute immédiatement un échantillonnage, pour les tests.</summary>
    internal void TickForTests() => Tick();

    private sealed class RunningStat
    {
        private double _min = double.PositiveInfinity;
        private double _max = double.NegativeInfinity;
        private double _sum;
        private int _count;

        public void Add(double? value)
        {
            // Null, NaN and infinite readings are ignored. A single NaN would otherwise make the
            // sum, and with it the average, NaN for the rest of the session.
            if (value is null || !double.IsFinite(value.Value))
            {
                return;
            }

            var number = value.Value;
            if (number < _min)
            {
                _min = number;
            }

            if (number > _max)
            {
                _max = number;
            }

            _sum += number;
            _count++;
        }

        public void Reset()
        {
            _min = double.PositiveInfinity;
            _max = double.NegativeInfinity;
            _sum = 0;
            _count = 0;
        }

        /// <summary>
        /// Returns null when no finite value was recorded. For example, 40, 50 and 60 give min 40,
        /// max 60 and average 50.
        /// </summary>
        public GameBoostSessionMinMaxAvg? ToResult() =>
            _count == 0 ? null : new GameBoostSessionMinMaxAvg(_min, _max, _sum / _count);
    }
}
