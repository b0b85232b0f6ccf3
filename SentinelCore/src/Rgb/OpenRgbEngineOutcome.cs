/*
 * Gives the result of ensuring the OpenRGB engine is running.
 */
namespace Sentinel.Core.Rgb
{
    public enum OpenRgbEngineOutcome { AlreadyRunning, Started, Missing, StartFailed, NotResponding }
}
