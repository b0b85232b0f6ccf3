using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Re-asserts "automatic" (vendor/silicon curve) on graphics-card fan channels at a
/// few points after boot, so a stop, a manual speed or a crash left by a previous session
/// can never win out over the silicon's own response.
/// </summary>
/// <remarks>
/// A pass is skipped when fans cannot be controlled or while a game is detected;
/// cancellation stops the whole loop.
/// </remarks>
public sealed class FanStartupAutomaticScheduler
{
    /// <summary>Offsets, relative to boot, of the successive passes.</summary>
    public static readonly IReadOnlyList<TimeSpan> PassOffsets =
    [
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(180)
    ];

    private readonly Func<bool> _canControlFans;
    private readonly Func<bool> _gameActive;
    private readonly Func<FanStartupReassertResult> _reassert;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<string> _log;

    public FanStartupAutomaticScheduler(
        Func<bool> canControlFans,
        Func<bool> gameActive,
        Func<FanStartupReassertResult> reassert,
        Func<TimeSpan, CancellationToken, Task> delay,
        Action<string> log)
    {
        _canControlFans = canControlFans ?? throw new ArgumentNullException(nameof(canControlFans));
        _gameActive = gameActive ?? throw new ArgumentNullException(nameof(gameActive));
        _reassert = reassert ?? throw new ArgumentNullException(nameof(reassert));
        _delay = delay ?? throw new ArgumentNullException(nameof(delay));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>Passes actually performed (gaming / no-control skips do not count).</summary>
    public int Passes { get; private set; }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Offsets are absolute from start, so each wait is the gap to the previous one: 10 s,
            // then 50 s, then 120 s.
            var previousOffset = TimeSpan.Zero;
            for (var index = 0; index < PassOffsets.Count; index++)
            {
                var offset = PassOffsets[index];
                await _delay(offset - previousOffset, cancellationToken).ConfigureAwait(false);
                previousOffset = offset;
                cancellationToken.ThrowIfCancellationRequested();

                // No log for missing control, since that state is expected to persist and would
                // repeat on every pass.
                if (!Check(_canControlFans))
                {
                    continue;
                }

                // A throwing game probe reads as false here, so the pass proceeds as if no game
                // ran.
                if (Check(_gameActive))
                {
                    _log($"Ventilateurs de la carte graphique au démarrage (passe {index + 1}/{PassOffsets.Count}) : un jeu est détecté, rien n'est touché.");
                    continue;
                }

                Passes++;
                var result = Reassert();
                // The first pass always logs; later passes log only when something changed or
                // details were reported, to avoid repeated no-op lines.
                if (index == 0 || result.Applied || result.Details.Count > 0)
                {
                    _log(Describe(index + 1, PassOffsets.Count, offset, result));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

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
    /// Exceptions become a non-applied result so later passes still run; cancellation is left to
    /// end the loop.
    /// </summary>
    private FanStartupReassertResult Reassert()
    {
        try
        {
            return _reassert();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new FanStartupReassertResult(
                false,
                "Retour en automatique en erreur : " + exception.GetBaseException().Message,
                Array.Empty<string>());
        }
    }

    private static string Describe(int pass, int total, TimeSpan offset, FanStartupReassertResult result)
    {
        var message = $"Ventilateurs de la carte graphique au démarrage (passe {pass}/{total}, +{offset.TotalSeconds:0} s) : {result.Reason}";
        if (result.Details.Count > 0)
        {
            message += " " + string.Join(" ; ", result.Details) + ".";
        }

        return message;
    }
}
