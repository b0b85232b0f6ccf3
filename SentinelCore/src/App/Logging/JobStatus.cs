/*
 * Reports one job's state as a type string, a status string, the job id and an integer progress
 * value. SentinelInfo carries a sequence of these in SentinelStates. Every setter stores whatever
 * it is given.
 */
using System;
using System.Diagnostics;

namespace App.Logging
{
	public class JobStatus
	{
		private string type;

		private string status;

		private int jobId;

		/// <summary>
		/// The setter does no clamping, so values below 0 or above 100 are stored as given.
		/// </summary>
		private int jobProgressPercent;

		public string Type
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.type;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.type = value;
			}
		}

		public string Status
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.status;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.status = value;
			}
		}

		public int JobId
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.jobId;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.jobId = value;
			}
		}

		public int JobProgressPercent
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.jobProgressPercent;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.jobProgressPercent = value;
			}
		}
	}
}
