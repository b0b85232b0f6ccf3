/*
 * Pairs a job id and a sentinel name with a list of HostInfo entries gathered for that job.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace App.Logging
{
	public class JobResult
	{
		private int jobId;

		private string sentinelName;

		/// <summary>
		/// The empty constructor leaves this null, so a caller must assign a list before adding to
		/// HostResults.
		/// </summary>
		private List<HostInfo> hostResults;

		public int JobId
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.jobId;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.jobId = value;
			}
		}

		public string SentinelName
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.sentinelName;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.sentinelName = value;
			}
		}

		public List<HostInfo> HostResults
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.hostResults;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.hostResults = value;
			}
		}

		/// <summary>
		/// Sets no fields, so JobId starts at 0 and both reference properties start null.
		/// </summary>
		[DebuggerNonUserCode]
		[DebuggerStepThrough]
		public JobResult()
		{
		}
	}
}
