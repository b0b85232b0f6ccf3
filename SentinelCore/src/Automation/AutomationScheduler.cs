namespace Sentinel.Core.Automation;

/// <summary>
/// La boucle périodique du service. Pure quant au Win32 : tout y passe par des dépendances
/// injectées — testable sans Windows.
/// </summary>
/// <remarks>
/// Le pas est de 5 s. Chaque pas garde sa propre exception :
/// une erreur sur un passage ne tue pas la boucle.
/// </remarks>
public sealed class AutomationScheduler
{
    /// <summary>Pas de la boucle.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private readonly AutomationService _service;
    private readonly Func<AutomationInputs> _inputs;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<string> _log;

    public AutomationScheduler(AutomationService service, Func<AutomationInputs> inputs,
        Func<TimeSpan, CancellationToken, Task> delay, Action<string> log)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _inputs = inputs ?? throw new ArgumentNullException(nameof(inputs));
        _delay = delay ?? throw new ArgumentNullException(nameof(delay));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public int Cycles { get; private set; }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The token is checked before each pass, so an already cancelled token gives no pass
            // at all.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // An OperationCanceledException from Tick is not caught here. It ends RunAsync
                    // through the finally block.
                    _service.Tick(_inputs());
                }
                catch (Exception ex) when (ex is not OutOfMemoryException
                                                and not OperationCanceledException)
                {
                    // Pas le message d'exception : il peut porter des chemins.
                    _log("Regles d'automatisation ignorees ce passage : " + ex.GetType().Name);
                }

                // Counted even when the pass threw.
                Cycles++;
                try
                {
                    // The delay starts after the pass, so passes are at least Interval plus Tick
                    // time apart.
                    await _delay(Interval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the wait ends quietly, and the finally block still
                    // releases.
                    return;
                }
            }
        }
        finally
        {
            // Quelle que soit la sortie : le profil imposé est retiré, le moteur repart froid.
            _service.Release();
        }
    }
}
