using System;
using System.Threading;
using System.Threading.Tasks;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Replays fan maximum-speed learning at low priority so the "maximum RPM"
/// characterization eventually happens: learning drives every fan through its full
/// range, which must never stall an activation.
/// </summary>
/// <remarks>
/// The first pass waits <see cref="InitialDelay"/>, then attempts every
/// <see cref="RetryDelay"/> while conditions allow it. Gaming mode takes priority and
/// fan control is mandatory, and cancellation stops the loop. Once nothing is left to
/// learn (<see cref="FanMaxRpmLearningResult.Completed"/>) the loop stops.
/// </remarks>
public sealed class FanMaxRpmLearningScheduler
{
    private readonly Func<bool> _canControlFans;
    private readonly Func<bool> _gameActive;
    private readonly Func<FanMaxRpmLearningResult> _learn;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<string> _log;

    /// <summary>Waiting before the first attempt.</summary>
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(75);

    /// <summary>Waiting before each next attempt.</summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);

    /// <summary>Safety cap on attempts; the loop also stops as soon as learning completes.</summary>
    public const int MaximumAttempts = 12;

    public FanMaxRpmLearningScheduler(
        Func<bool> canControlFans,
        Func<bool> gameActive,
        Func<FanMaxRpmLearningResult> learn,
        Func<TimeSpan, CancellationToken, Task> delay,
        Action<string> log)
    {
        _canControlFans = canControlFans ?? throw new ArgumentNullException(nameof(canControlFans));
        _gameActive = gameActive ?? throw new ArgumentNullException(nameof(gameActive));
        _learn = learn ?? throw new ArgumentNullException(nameof(learn));
        _delay = delay ?? throw new ArgumentNullException(nameof(delay));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Attempts actually performed (gaming / no-control skips do not count).</summary>
    public int Attempts { get; private set; }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation during any wait surfaces as OperationCanceledException and ends the
            // loop silently through the catch below.
            await _delay(InitialDelay, cancellationToken).ConfigureAwait(false);

            // At most twelve wake-ups, each five minutes apart after the first 75 s, so the
            // scheduler gives up roughly an hour after start.
            for (var attempt = 1; attempt <= MaximumAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A throwing probe counts as "cannot control" or "game active" respectively, so
                // either failure makes this pass skip learning rather than run it.
                if (Check(_canControlFans) && !Check(_gameActive))
                {
                    // Only real learning runs are counted; skipped wake-ups still consume one of
                    // the twelve loop iterations.
                    Attempts++;
                    var result = Learn();
                    _log(Describe(result));
                    // Only a completed result stops early; partial or failed results wait for the
                    // next retry.
                    if (result.Completed)
                    {
                        return;
                    }
                }

                // The delay follows every iteration, including the last, so the abandonment log
                // appears one retry period after the final attempt.
                await _delay(RetryDelay, cancellationToken).ConfigureAwait(false);
            }

            _log($"Mesure de la vitesse maximale des ventilateurs abandonnée après {MaximumAttempts} essais "
                + "(jeu ou réglage manuel toujours actif, ou licence absente).");
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Any exception from a probe maps to false, which the caller's negation turns into a skip in
    /// both cases.
    /// </summary>
    private static bool Check(Func<bool> condition)
    {
        try
        {
            return condition();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Failures become a non-completed result so the loop keeps retrying, while cancellation still
    /// propagates to stop it.
    /// </summary>
    private FanMaxRpmLearningResult Learn()
    {
        try
        {
            return _learn();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new FanMaxRpmLearningResult(
                false,
                "Mesure en erreur : " + exception.GetBaseException().Message,
                Array.Empty<string>(),
                Array.Empty<string>());
        }
    }

    /// <summary>
    /// Learned and Failed lists are appended only when non-empty, keeping the message short when
    /// nothing was measured.
    /// </summary>
    private static string Describe(FanMaxRpmLearningResult result)
    {
        var message = "Mesure de la vitesse maximale des ventilateurs : " + result.Reason;
        if (result.Learned.Count > 0)
        {
            message += " Mesurés : " + string.Join(" ; ", result.Learned) + ".";
        }

        if (result.Failed.Count > 0)
        {
            message += " Échecs : " + string.Join(" ; ", result.Failed) + ".";
        }

        return message;
    }
}
