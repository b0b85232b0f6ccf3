/*
 * Carries one command about a job: a type string, a job id, and two flags, one marking the job as
 * pending and one asking for it to be cancelled. SentinelResponse hands these out through
 * SentinelCommands. The setters do not check each other, so both flags can be true at once.
 */
using System;
using System.Diagnostics;

namespace App.Logging
{
	public class JobCommand
	{
		private string type;

		private bool isJobPending;

		private bool needToCancelJob;

		private int jobId;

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

		public bool IsJobPending
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.isJobPending;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.isJobPending = value;
			}
		}

		public bool NeedToCancelJob
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.needToCancelJob;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.needToCancelJob = value;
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
	}
}
