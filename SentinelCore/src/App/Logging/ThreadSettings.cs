/*
 * Holds three thread counts, one each for ping, TCP scan and SNMP work, and is carried as the
 * DesiredThreads of a SentinelResponse. The setters accept any int, including zero or negative
 * values.
 */
using System.Diagnostics;

namespace App.Logging
{
	public class ThreadSettings
	{
		private int pingThreads;

		private int tcpScanThreads;

		private int snmpThreads;

		public int PingThreads
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.pingThreads;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.pingThreads = value;
			}
		}

		public int TcpScanThreads
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.tcpScanThreads;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.tcpScanThreads = value;
			}
		}

		public int SnmpThreads
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.snmpThreads;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.snmpThreads = value;
			}
		}
	}
}
