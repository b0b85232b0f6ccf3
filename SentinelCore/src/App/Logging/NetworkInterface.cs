/*
 * Describes one network interface with an id, a description, a hardware address, an interface
 * index, a prefix length, and flags for IPv4 and enabled state. Every property simply reads or
 * writes its backing field. The simple name matches
 * System.Net.NetworkInformation.NetworkInterface, so a file that imports both namespaces has to
 * qualify whichever one it means.
 */
using System.Diagnostics;

namespace App.Logging
{
	public class NetworkInterface
	{
		private string id;

		private string description;

		/// <summary>
		/// Stored as a byte, so it holds 0 to 255; a prefix of 24 fits, and nothing here checks it
		/// against the 32-bit or 128-bit limit of the address.
		/// </summary>
		private byte prefixLength;

		private string hardwareAddress;

		private int interfaceIndex;

		private bool isIPv4;

		private bool isEnabled;

		public string Id
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.id;
			}
			[DebuggerNonUserCode]
			[DebuggerStepThrough]
			set
			{
				this.id = value;
			}
		}

		public string Description
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.description;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.description = value;
			}
		}

		public byte PrefixLength
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.prefixLength;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.prefixLength = value;
			}
		}

		public string HardwareAddress
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.hardwareAddress;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.hardwareAddress = value;
			}
		}

		public int InterfaceIndex
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.interfaceIndex;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.interfaceIndex = value;
			}
		}

		public bool IsIPv4
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.isIPv4;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.isIPv4 = value;
			}
		}

		public bool IsEnabled
		{
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			get
			{
				return this.isEnabled;
			}
			[DebuggerStepThrough]
			[DebuggerNonUserCode]
			set
			{
				this.isEnabled = value;
			}
		}
	}
}
