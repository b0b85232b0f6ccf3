/*
 * Stores what is known about one host: an address and a DNS hostname as text, an integer
 * round-trip value, and a MAC address with a separate OUI string. Every property only reads or
 * writes its field, and JobResult keeps these in its HostResults list.
 */
using System.Diagnostics;

namespace App.Logging
{
	public class HostInfo
	{
		private string address;

		/// <summary>
		/// Starts at 0, so a value that was never set looks the same as a zero reading.
		/// </summary>
		private int rtt;

		private string dnsHostname;

		private string macAddress;

		private string macAddressOui;

		public string Address
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.address;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.address = value;
			}
		}

		public int Rtt
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.rtt;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.rtt = value;
			}
		}

		public string DnsHostname
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.dnsHostname;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.dnsHostname = value;
			}
		}

		public string MacAddress
		{
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			get
			{
				return this.macAddress;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.macAddress = value;
			}
		}

		public string MacAddressOui
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.macAddressOui;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.macAddressOui = value;
			}
		}
	}
}
