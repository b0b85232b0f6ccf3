/*
 * Records one host's SNMP outcome: its IP address as text, the RespondsToSnmp and
 * AuthenticatesRequest flags, and two string-to-string result maps. SnmpJobResult2 collects these
 * for each job.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace App.Logging
{
	public class SnmpHostResult2
	{
		private string ipAddress;

		private bool respondsToSnmp;

		private bool authenticatesRequest;

		/// <summary>
		/// Each key maps to a single value: Add throws on a repeated key, while the indexer
		/// replaces the old value.
		/// </summary>
		private Dictionary<string, string> targetOidResultList;

		/// <summary>
		/// Has the same string-to-string shape as the map above and is also null until assigned.
		/// </summary>
		private Dictionary<string, string> targetOidTableResultList;

		public string IpAddress
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.ipAddress;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.ipAddress = value;
			}
		}

		public bool RespondsToSnmp
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.respondsToSnmp;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.respondsToSnmp = value;
			}
		}

		public bool AuthenticatesRequest
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.authenticatesRequest;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.authenticatesRequest = value;
			}
		}

		public Dictionary<string, string> TargetOidResultList
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.targetOidResultList;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.targetOidResultList = value;
			}
		}

		public Dictionary<string, string> TargetOidTableResultList
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.targetOidTableResultList;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.targetOidTableResultList = value;
			}
		}
	}
}
