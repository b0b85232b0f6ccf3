using System.Threading.Tasks;

namespace App.Logging
{
    /// <summary>
    /// Stores a job's status on the portal and reports the outcome through StatusChanged.
    /// </summary>
    public interface IResultSubmitter
    {
        event JobUpdater.JobUpdatedHandler StatusChanged;
        Task<bool> SubmitAsync(JobRecord job);
    }

    /// <summary>
    /// Sends a job's result to the portal and reports the outcome through ResultReceived.
    /// </summary>
    public interface IResultUploader
    {
        event RetryUploader.ResultHandler ResultReceived;
        Task<bool> UploadAsync(string json);
    }

    /// <summary>
    /// The addresses handed to a ping scan.
    /// </summary>
    public interface IByteChunkSequence
    {
    }

    /// <summary>
    /// Holds the delegate a ping scan reports its end with.
    /// </summary>
    public class PingScanner
    {
        public delegate void PingCompletedHandler(bool isCancelled);
    }

    /// <summary>
    /// The job kinds a keepalive command names; their names are the command's Type.
    /// </summary>
    public enum SentinelStateType
    {
        Task,
        TcpScan,
        SnmpScan,
        Host,
        PingReachability
    }

    /// <summary>
    /// A job's state when it runs nothing; its name is the status text.
    /// </summary>
    public enum Status
    {
        Idle
    }
}
