/*
 * Identifies a sentinel by name, a type string and a long version number, and lists the JobStatus
 * entries for its jobs.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace App.Logging
{
	public class SentinelInfo
	{
		private string sentinelName;

		/// <summary>
		/// Stored as a long, so versions order and compare as numbers rather than as text.
		/// </summary>
		private long sentinelVersion;

		private string sentinelType;

		/// <summary>
		/// Typed as IEnumerable, so the getter returns whatever sequence was assigned. That may be
		/// a lazy query that runs again on each enumeration, or null if nothing was set.
		/// </summary>
		private IEnumerable<JobStatus> sentinelStates;

		public string SentinelName
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.sentinelName;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.sentinelName = value;
			}
		}

		public long SentinelVersion
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.sentinelVersion;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.sentinelVersion = value;
			}
		}

		public string SentinelType
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.sentinelType;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.sentinelType = value;
			}
		}

		public IEnumerable<JobStatus> SentinelStates
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.sentinelStates;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.sentinelStates = value;
			}
		}
	}
}
