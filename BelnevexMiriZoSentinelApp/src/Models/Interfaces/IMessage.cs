namespace Belnevex.MiriZo.Sentinel.App.Models.Interfaces
{
    /// <summary>
    /// Marks a message that the event aggregator routes by its type.
    /// </summary>
    interface IMessage
    {
    }
}
