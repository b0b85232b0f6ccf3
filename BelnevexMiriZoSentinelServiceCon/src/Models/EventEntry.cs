namespace Belnevex.MiriZo.Sentinel.ServiceConfigurator.Models
{
    /// <summary>
    /// One line of the event list: when the service wrote it, and what.
    /// </summary>
    public class EventEntry
    {
        public string Time { get; set; }

        public string Event { get; set; }
    }
}
