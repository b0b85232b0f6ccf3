/*
 * Carries a reply to a sentinel: an acceptance flag, a message, a sequence of JobCommand entries,
 * and a ThreadSettings object with the requested thread counts. All four values are stored as
 * given, with no defaults beyond false and null.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace App.Logging
{
	public class SentinelResponse
	{
		private bool isSentinelAccepted;

		private string message;

		/// <summary>
		/// Starts null, so a reader should check for null before iterating.
		/// </summary>
		private IEnumerable<JobCommand> sentinelCommands;

		private ThreadSettings desiredThreads;

		public bool IsSentinelAccepted
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.isSentinelAccepted;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.isSentinelAccepted = value;
			}
		}

		public string Message
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.message;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.message = value;
			}
		}

		public IEnumerable<JobCommand> SentinelCommands
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.sentinelCommands;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.sentinelCommands = value;
			}
		}

		public ThreadSettings DesiredThreads
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.desiredThreads;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.desiredThreads = value;
			}
		}
	}
}
