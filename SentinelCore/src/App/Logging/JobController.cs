/*
 * Runs one scan job as a chain of callbacks, and it only starts when Update is called. Update
 * marks the controller busy and starts retrieval; OnJobRetrieved submits a starting status for a
 * matching job type; OnJobUpdated then starts the SNMP walk through StartWalk. OnWalkCompleted
 * uploads the walk result, and OnResultPublished submits a final status, whose OnJobUpdated
 * callback returns the controller to idle. Stage and Request are the shared state that carries one
 * job across these callbacks. Any unsupported type or failure sends a message and ends in
 * SetStatus(false, 0).
 */
namespace App.Logging {
	public class JobController : App.Logging.IScanJob {
		/// <summary>
		/// OnResultPublished sets this to 2 before the final submit. For any value but 1,
		/// OnJobUpdated ends the job instead of starting a walk.
		/// </summary>
		public int Stage;
		/// <summary>
		/// Holds the most recently retrieved job. OnResultPublished reads and changes this field
		/// rather than an argument, so a new retrieval replaces the job that later callbacks act
		/// on.
		/// </summary>
		public App.Logging.JobRecord Request;
		private string currentStatus;
		private int currentJobId;
		private App.Logging.IAsyncScanner jobRetriever;
		private App.Logging.IResultSubmitter resultSubmitter;
		private App.Logging.IResultUploader resultUploader;
		private App.Logging.ISnmpWalkScanner walkScanner;
		private App.Logging.IMessageSender messageSender;
		private App.Logging.ILogWriter logWriter;
		public JobController(App.Logging.IAsyncScanner retriever, App.Logging.IResultSubmitter submitter, App.Logging.IResultUploader uploader, App.Logging.ISnmpWalkScanner scanner, App.Logging.IMessageSender sender, App.Logging.ILogWriter writer) {
			this.jobRetriever = retriever;
			// Each collaborator's completion event is wired to a handler here. After construction,
			// the controller advances only when these events fire.
			this.jobRetriever.Finished += (new App.Logging.JobRetriever.JobRetrievedHandler(this.OnJobRetrieved));
			this.resultSubmitter = submitter;
			this.resultSubmitter.StatusChanged += (new App.Logging.JobUpdater.JobUpdatedHandler(this.OnJobUpdated));
			this.resultUploader = uploader;
			this.resultUploader.ResultReceived += (new App.Logging.RetryUploader.ResultHandler(this.OnResultPublished));
			this.walkScanner = scanner;
			this.walkScanner.ResultReceived += (new App.Logging.SnmpScanner.CompletedHandler(this.OnWalkCompleted));
			this.messageSender = sender;
			this.logWriter = writer;
			// The controller starts idle with job id 0, the same state that SetStatus(false)
			// produces.
			this.CurrentStatus = App.Logging.StringTable.GetString(1);
			this.CurrentJobId = 0;
		}
		public string CurrentStatus {
			get {
				return this.currentStatus;
			}
			set {
				this.currentStatus = value;
			}
		}
		public int CurrentJobId {
			get {
				return this.currentJobId;
			}
			set {
				this.currentJobId = value;
			}
		}
		/// <summary>
		/// Reports the walk scanner's pending count. Values assigned to this property are
		/// discarded.
		/// </summary>
		public int MaxThreads {
			get {
				return this.walkScanner.GetPendingCount();
			}
			set {
			}
		}
		/// <summary>
		/// The busy flag only chooses between two status strings. The job id is stored as given,
		/// and every idle call in this class passes 0.
		/// </summary>
		public void SetStatus(bool busy, int jobId = 0) {
			this.CurrentStatus = (busy ? App.Logging.StringTable.GetString(10) : App.Logging.StringTable.GetString(1));
			this.CurrentJobId = jobId;
		}
		public void Update(App.Logging.JobCommand command) {
			// The controller is marked busy with the command's job id before retrieval starts, so
			// the status reflects the job while the retriever runs. The retrieved job comes back
			// through OnJobRetrieved.
			this.SetStatus(true, command.JobId);
			this.jobRetriever.RunAsync(command.JobId);
		}
		public void OnJobRetrieved(bool success, App.Logging.JobRecord job) {
			// Only a null job is treated as failure here; the success flag is not checked.
			if (job == null) {
				this.messageSender.SendMessageAsync(App.Logging.StringTable.GetString(3502), App.Logging.StringTable.GetString(126), App.Logging.StringTable.GetString(129));
				this.SetStatus(false, 0);
				return;
			}
			this.Request = job;
			if ((this.Request.Type == App.Logging.StringTable.GetString(3253))) {
				this.Stage = 1;
				this.Request.Status = App.Logging.StringTable.GetString(163);
				// Stage 1 tells OnJobUpdated that this submit is the start of the job, so
				// its completion begins the walk.
				System.Threading.Tasks.Task<bool> submitTask = this.resultSubmitter.SubmitAsync(this.Request);
				return;
			}
			// Any other job type is reported with the type appended. The controller goes idle
			// without submitting anything.
			System.Threading.Tasks.Task<bool> messageTask = this.messageSender.SendMessageAsync(App.Logging.StringTable.GetString(3623), (App.Logging.StringTable.GetString(3755) + this.Request.Type), App.Logging.StringTable.GetString(129));
			this.SetStatus(false, 0);
		}
		public void OnJobUpdated(bool success, App.Logging.JobRecord job) {
			// A failed submit ends the job at either stage, before Stage is consulted.
			if (!success) {
				this.messageSender.SendMessageAsync(App.Logging.StringTable.GetString(3822), App.Logging.StringTable.GetString(126), App.Logging.StringTable.GetString(129));
				this.SetStatus(false, 0);
				return;
			}
			if ((this.Stage == 1)) {
				if ((job.Type == App.Logging.StringTable.GetString(3253))) {
					// On success the controller stays busy until the walk reports back through
					// OnWalkCompleted.
					if ((this.StartWalk(job) == false)) {
						this.messageSender.SendMessageAsync(App.Logging.StringTable.GetString(3945), App.Logging.StringTable.GetString(126), App.Logging.StringTable.GetString(129));
						this.SetStatus(false, 0);
						return;
					}
				}
				else {
					System.Threading.Tasks.Task<bool> messageTask = this.messageSender.SendMessageAsync(App.Logging.StringTable.GetString(4143), (App.Logging.StringTable.GetString(4289) + job.Type), App.Logging.StringTable.GetString(129));
					this.SetStatus(false, 0);
					return;
				}
			}
			else {
				// This branch handles the final submit made from OnResultPublished. It returns the
				// controller to idle and resets the scanner for the next job.
				this.SetStatus(false, 0);
				this.walkScanner.Reset();
			}
		}
		public void OnWalkCompleted(bool completed) {
			// The scanner result is serialized to JSON, and that JSON text is serialized again.
			// For example, a result that serializes as [1] becomes the quoted string "[1]" with
			// its quotes escaped.
			string payload = Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.JsonConvert.SerializeObject(this.walkScanner.Result));
			// The upload outcome comes back through OnResultPublished.
			System.Threading.Tasks.Task<bool> uploadTask = this.resultUploader.UploadAsync(payload);
		}
		public void OnResultPublished(bool success) {
			// Assumes Request was set by OnJobRetrieved; a result arriving before any job would throw
			// on the null Request.
			if ((this.Request.Type == App.Logging.StringTable.GetString(3253))) {
				// Stage is set before the submit so that the resulting OnJobUpdated call takes the
				// finishing branch.
				this.Stage = 2;
				// The upload outcome only chooses the status and whether a message is sent.
				// Request is submitted in either case.
				if (success) {
					this.Request.Status = App.Logging.StringTable.GetString(1303);
				}
				else {
					System.Threading.Tasks.Task<bool> messageTask = this.messageSender.SendMessageAsync(App.Logging.StringTable.GetString(4344), App.Logging.StringTable.GetString(2309), App.Logging.StringTable.GetString(129));
					this.Request.Status = App.Logging.StringTable.GetString(1437);
				}
				System.Threading.Tasks.Task<bool> submitTask = this.resultSubmitter.SubmitAsync(this.Request);
				return;
			}
			System.Threading.Tasks.Task<bool> errorTask = this.messageSender.SendMessageAsync(App.Logging.StringTable.GetString(4474), (App.Logging.StringTable.GetString(4289) + this.Request.Type), App.Logging.StringTable.GetString(129));
			this.SetStatus(false, 0);
		}
		private bool StartWalk(App.Logging.JobRecord job) {
			try {
				string hostsJson;
				// Each parameter is looked up by key. A missing key leaves its string null for the
				// deserialization below.
				bool hasHosts = job.Parameters.TryGetValue(App.Logging.StringTable.GetString(4601), out hostsJson);
				string oidsJson;
				bool hasOids = job.Parameters.TryGetValue(App.Logging.StringTable.GetString(4640), out oidsJson);
				string oidGroupsJson;
				bool hasOidGroups = job.Parameters.TryGetValue(App.Logging.StringTable.GetString(4667), out oidGroupsJson);
				string credentialsJson;
				job.Parameters.TryGetValue(App.Logging.StringTable.GetString(4704), out credentialsJson);
				string threadsText;
				bool hasThreads = job.Parameters.TryGetValue(App.Logging.StringTable.GetString(817), out threadsText);
				Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement.SnmpCredentials credentials = Newtonsoft.Json.JsonConvert.DeserializeObject<Belnevex.MiriZo.Sentinel.Core.Models.ModelsSharedWithPortal.SnmpManagement.SnmpCredentials>(credentialsJson);
				System.Collections.Generic.List<string> hosts = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<string>>(hostsJson);
				System.Collections.Generic.List<string> oids = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<string>>(oidsJson);
				System.Collections.Generic.List<System.Collections.Generic.List<string>> oidGroups = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<System.Collections.Generic.List<string>>>(oidGroupsJson);
				// For example, the text "4" gives 4 threads. Non-numeric or missing text throws
				// and falls into the catch.
				int threads = int.Parse(threadsText);
				this.walkScanner.Start(hosts, oids, oidGroups, credentials, job.JobId, threads);
				return true;
			} catch (System.Exception ex) {
				this.messageSender.SendMessageAsync(App.Logging.StringTable.GetString(4727), (App.Logging.StringTable.GetString(4879) + ex.Message), App.Logging.StringTable.GetString(129));
				return false;
			}
		}
	}
}
