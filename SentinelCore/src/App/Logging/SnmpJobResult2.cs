/*
 * Pairs a job id with the list of SnmpHostResult2 entries for that job. The list is null until a
 * caller assigns one.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace App.Logging
{
	public class SnmpJobResult2
	{
		private int jobId;

		private List<SnmpHostResult2> results;

		public int JobId
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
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

		public List<SnmpHostResult2> Results
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.results;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.results = value;
			}
		}
	}
}
