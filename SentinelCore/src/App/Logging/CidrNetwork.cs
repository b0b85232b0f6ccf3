/*
 * Models an IPv4 or IPv6 subnet from an address plus a prefix length. Construction copies the
 * address bytes and derives a netmask, a network (first) address and a broadcast (last) address,
 * then classifies the address as a host route, a network address or a host inside its subnet.
 * Later methods work only on those byte arrays: byte-wise ordering, containment between two
 * ranges, integer conversion, prefix and host text, and stepping to the next address. Instances
 * are not changed after construction.
 */
namespace App.Logging
{
    using System;
    using System.Net;

    /// <summary>
    /// IP Subnet represented in CIDR notation
    /// </summary>
    public class CidrNetwork
    {
        private byte[] addressBytes;
        private byte[] netmaskBytes;
        private byte[] networkBytes;
        private byte[] broadcastBytes;
        private byte prefixLength;
        /// <summary>
        /// Holds the IP version (4 or 6), not the byte count, so a 16-byte address stores 6 here.
        /// </summary>
        private byte addressLength;
        /// <summary>
        /// False only when the address equals its own network address with a prefix shorter than
        /// the full width; host routes and addresses with host bits set are true.
        /// </summary>
        private bool isValidCidr;
        private bool isNetworkAddress;
        private bool isHostRoute;

        /// <summary>
        /// The default prefix of 128 is turned into 32 for IPv4 in Initialize, so omitting it
        /// always gives a single-address host route.
        /// </summary>
        public CidrNetwork(IPAddress address, byte prefixLength = 128)
        {
            Initialize(address, prefixLength);
        }

        public CidrNetwork(byte[] address, byte prefixLength = 128)
        {
            // IPAddress accepts only 4- or 16-byte arrays and throws on other lengths before
            // Initialize runs.
            IPAddress ipAddress = new IPAddress(address);
            Initialize(ipAddress, prefixLength);
        }

        public CidrNetwork(string address, byte prefixLength = 128)
        {
            // IPAddress.Parse throws FormatException on text that is not an address.
            IPAddress ipAddress = IPAddress.Parse(address);
            Initialize(ipAddress, prefixLength);
        }

        /// <summary>
        /// Relation codes returned by GetRelation; Disjoint shares the value 0 with Equal, so
        /// callers must know which method produced a value.
        /// </summary>
        public static readonly int Disjoint = 0;  // Not subnet
        public static readonly int Supernet = 1;  // Subnet is identical
        public static readonly int Subnet = 2;  // Subnet contains anotherSubnet
        public static readonly int PartialOverlap = 3;  // Subnet contained by anotherSubnet
        /// <summary>
        /// Ordering codes returned by CompareBytes.
        /// </summary>
        public static readonly int Equal = 0;
        public static readonly int Greater = 1;
        public static readonly int Less = -1;

        /// <summary>
        /// Gets the base IP address.
        /// </summary>
        /// <value>The base IP address.</value>
        public byte[] AddressBytes
        {
            get
            {
                return addressBytes;
            }
        }

        /// <summary>
        /// Gets the IP address mask.
        /// </summary>
        /// <value>The IP address mask.</value>
        public byte[] NetmaskBytes           // MaskIP (255.255.255.0)
        {
            get
            {
                return netmaskBytes;
            }
        }

        public byte[] NetworkBytes               // Starting address of this subnet ( NetworkID )
        {
            get
            {
                return networkBytes;
            }
        }

        public byte[] BroadcastBytes           // End address of this subnet ( Broadcast Address )
        {
            get
            {
                return broadcastBytes;
            }
        }

        /// <summary>
        /// Gets the prefix.
        /// </summary>
        /// <value>The prefix.</value>
        public byte PrefixLength // The range of this subnet. Prefix = 24 means "255.255.255.0"
        {
            get
            {
                return prefixLength;
            }

            private set
            {
                prefixLength = value;
            }
        }


        /// <summary>
        /// Gets the address family version (4 or 6).
        /// </summary>
        /// <value>4 for IPv4, 6 for IPv6.</value>
        public byte AddressLength
        {
            get
            {
                return addressLength;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a host route or a host address inside its subnet.
        /// </summary>
        /// <value><c>true</c> if this instance is not a plain network address; otherwise, <c>false</c>.</value>
        public bool IsValidCidr
        {
            get
            {
                return isValidCidr;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a network address.
        /// </summary>
        /// <value><c>true</c> if this instance is a network address; otherwise, <c>false</c>.</value>
        public bool IsNetworkAddress
        {
            get
            {
                return isNetworkAddress;
            }
        }


        /// <summary>
        /// Gets a value indicating whether this instance is a host route.
        /// </summary>
        /// <value><c>true</c> if this instance covers a single address; otherwise, <c>false</c>.</value>
        public bool IsHostRoute
        {
            get { return isHostRoute; }
        }


        /// <summary>
        /// Builds a throwaway instance only to reach the instance method CompareBytes. Only address
        /// bytes are compared, so prefix lengths are ignored, and mixing IPv4 with IPv6 throws.
        /// </summary>
        public static bool GreaterThan(CidrNetwork left, CidrNetwork right)
        {
            if (new CidrNetwork(StringTable.GetString(9258)).CompareBytes(left.AddressBytes, right.AddressBytes) == Greater)
            {
                return true;
            }
            return false;
        }

        public static bool LessThan(CidrNetwork left, CidrNetwork right)
        {
            if (new CidrNetwork(StringTable.GetString(9258)).CompareBytes(left.AddressBytes, right.AddressBytes) == Less)
            {
                return true;
            }
            return false;
        }

        public static bool GreaterThanOrEqual(CidrNetwork left, CidrNetwork right)
        {
            int comparison = new CidrNetwork(StringTable.GetString(9258)).CompareBytes(left.AddressBytes, right.AddressBytes);

            if (comparison == Greater ||
                comparison == Equal)
            {
                return true;
            }
            return false;
        }

        public static bool LessThanOrEqual(CidrNetwork left, CidrNetwork right)
        {
            int comparison = new CidrNetwork(StringTable.GetString(9258)).CompareBytes(left.AddressBytes, right.AddressBytes);

            if (comparison == Less ||
                comparison == Equal)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Initializes this instance from the specified address and prefix length.
        /// </summary>
        /// <param name="address">The IP address.</param>
        /// <param name="prefix">The prefix length.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// </exception>
        private void Initialize(IPAddress address, byte prefix)
        {
            // GetAddressBytes yields 4 bytes for IPv4 and 16 for IPv6; the array is copied below
            // so the instance keeps its own bytes.
            byte[] sourceBytes = address.GetAddressBytes();

            int length = sourceBytes.Length;
            if (length != 4 && length != 16)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString(9263) + address + StringTable.GetString(9342) +
                    prefix + StringTable.GetString(9377) + length + StringTable.GetString(9424));
            }

            // Maps the constructors' default of 128 to the full IPv4 width before range checks, so
            // only an explicit IPv4 prefix from 33 to 127 is rejected by the next check.
            if (prefix == 128 && length == 4)
            {
                prefix  = 32;
            }

            if (prefix > 32 && length == 4)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString(9485) + (address?.ToString()) + StringTable.GetString(9342) + prefix);
            }

            if (prefix > 128)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString(9631) + (address?.ToString()) + StringTable.GetString(9342) + prefix);
            }

            addressBytes = new byte[length];
            for (int i = 0; i < length; i++)
            {
                addressBytes[i] = sourceBytes[i];
            }
            PrefixLength = prefix;
            // addressLength must be set before BuildNetmask, which branches on it.
            addressLength = (byte)(length == 4 ? 4 : 6);

            BuildNetmask();

            networkBytes = new byte[addressBytes.Length];
            for (int i = 0; i < addressBytes.Length; i++)
            {
                networkBytes[i] = (byte)(addressBytes[i] & netmaskBytes[i]);
            }

            broadcastBytes = new byte[addressBytes.Length];
            for (int i = 0; i < addressBytes.Length; i++)
            {
                broadcastBytes[i] = (byte)(networkBytes[i] | ~netmaskBytes[i]);
            }

            if (length == 4 && prefixLength == 32 || length == 16 && prefixLength == 128)
            {
                isValidCidr = true;
                isNetworkAddress = false;
                isHostRoute = true;
            }
            else
            {
                isHostRoute = false;
                if (CompareBytes(addressBytes, networkBytes) == Equal)
                {
                    isNetworkAddress = true;
                    isValidCidr = false;
                }
                else
                {
                    isNetworkAddress = false;
                    isValidCidr = true;
                }
            }
        }

        public int CompareBytes(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString(9775) + left.Length + StringTable.GetString(9971) + right.Length);
            }

            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] < right[i])
                    return Less;
                if (left[i] > right[i])
                    return Greater;
            }

            return Equal;
        }

        /// <summary>
        /// Full-width prefixes return early with an all-0xFF mask. Other prefixes fill whole 0xFF
        /// bytes, then one partial byte.
        /// </summary>
        private void BuildNetmask()
        {
            if (AddressLength == 4)
            {
                netmaskBytes = new byte[4];
                if (prefixLength == 32)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        netmaskBytes[i] = 0xFF;
                    }
                    return;
                }
            }
            else
            {
                netmaskBytes = new byte[16];
                if (prefixLength == 128)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        netmaskBytes[i] = 0xFF;
                    }
                    return;
                }
            }

            for (int i = 0; i < netmaskBytes.Length; i++)
            {
                netmaskBytes[i] = 0;
            }

            // Example, prefix 20: two bytes take 0xFF and remaining drops to 4. Then 0xFF << 4 is
            // 0xFF0, which truncates to 0xF0, giving 255.255.240.0.
            byte remaining = prefixLength;
            for (int i = 0; i < addressBytes.Length; i++)
            {
                if (remaining == 0)
                {
                    break;
                }
                else if (remaining >= 8)
                {
                    netmaskBytes[i] = 0xFF;
                    remaining -= 8;
                }
                else
                {
                    netmaskBytes[i] = (byte)(0xFF << (8 - remaining));
                    remaining = 0;
                }
            }
        }

        /// <summary>
        /// Returns only the address text; the prefix length is not included.
        /// </summary>
        public override string ToString()
        {
            return new IPAddress(addressBytes).ToString();
        }

        public uint ToUInt32()
        {
            if (addressLength == 6)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString(10014) + addressBytes?.ToString() + StringTable.GetString(9342) + netmaskBytes?.ToString());
            }

            return ((uint)addressBytes[0] << 24) + ((uint)addressBytes[1] << 16) + ((uint)addressBytes[2] << 8) + addressBytes[3];
        }

        /// <summary>
        /// Packs only the first 8 of the 16 IPv6 bytes, yielding the upper 64 bits of the address.
        /// </summary>
        public ulong ToUInt64()
        {
            if (addressLength == 4)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString(10188) + addressBytes?.ToString() + StringTable.GetString(9342) + netmaskBytes?.ToString());
            }

            return ((ulong)addressBytes[0] << 56)
                    + ((ulong)addressBytes[1] << 48)
                    + ((ulong)addressBytes[2] << 40)
                    + ((ulong)addressBytes[3] << 32)
                    + ((ulong)addressBytes[4] << 24)
                    + ((ulong)addressBytes[5] << 16)
                    + ((ulong)addressBytes[6] << 8)
                    + (ulong)addressBytes[7];
        }

        /// <summary>
        /// Host routes and host addresses return false at once. Otherwise the loop checks that
        /// ORing each address byte into the mask leaves the mask unchanged, meaning no address bit
        /// lies outside the mask.
        /// </summary>
        public bool HasOnlyNetmaskBits()
        {
            if (isValidCidr)
            {
                return false;
            }
            for (int i = 0; i < addressBytes.Length; i++)
            {
                if ((addressBytes[i] | netmaskBytes[i]) != netmaskBytes[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the ranges network to broadcast of both instances and requires equal byte
        /// lengths. The checks run in order: no intersection, identical ranges, other starting
        /// below and reaching at least to this broadcast, same start, then other starting later.
        /// </summary>
        public int GetRelation(CidrNetwork other)
        {
            if (addressBytes.Length != other.AddressBytes.Length)
            {
                throw new ArgumentException(StringTable.GetString(10370) + (new IPAddress(addressBytes)?.ToString()) + StringTable.GetString(10534) + prefixLength + StringTable.GetString(10537) +
                    other + StringTable.GetString(10534) + other.PrefixLength);
            }

            // Ranges do not intersect when other ends before this starts or starts after this
            // ends.
            if (CompareBytes(other.BroadcastBytes, networkBytes) == Less ||
                CompareBytes(other.NetworkBytes, broadcastBytes) == Greater)
            {
                return Disjoint; //"Not subnet"
            }

            if (CompareBytes(networkBytes, other.NetworkBytes) == Equal)
            {
                if (CompareBytes(broadcastBytes, other.BroadcastBytes) == Equal)
                {
                    return Supernet; //Subnet is identical
                }
            }

            if (CompareBytes(other.NetworkBytes, networkBytes) == Less)
            {
                if (CompareBytes(other.BroadcastBytes, broadcastBytes) == Greater ||
                    CompareBytes(other.BroadcastBytes, broadcastBytes) == Equal)
                {
                    return PartialOverlap; //Subnet contained by anotherSubnet
                }
            }

            if (CompareBytes(networkBytes, other.NetworkBytes) == Equal)
            {
                if (CompareBytes(broadcastBytes, other.BroadcastBytes) == Greater)
                {
                    return Subnet; //Subnet contains anotherSubnet
                }
                else
                {
                    return PartialOverlap; //Subnet contained by anotherSubnet
                }
            }

            if (CompareBytes(other.NetworkBytes, networkBytes) == Greater)
            {
                return Subnet; //Subnet contains anotherSubnet
            }

            // Reached only if other starts below this and ends inside it, which ranges derived
            // from prefix masks do not produce.
            throw new InvalidOperationException(StringTable.GetString(10566) + ToString() + StringTable.GetString(10706) + prefixLength + StringTable.GetString(10737) +
                other + StringTable.GetString(10706) + other.PrefixLength);
        }

        public int MaskToPrefixLength(string mask)
        {
            CidrNetwork maskNetwork = new CidrNetwork(IPAddress.Parse(mask));
            uint maskValue = maskNetwork.ToUInt32();

            if (maskValue == 0xFFFFFFFF) return 32;
            if (maskValue == 0xFFFFFFFE) return 31;
            if (maskValue == 0xFFFFFFFC) return 30;
            if (maskValue == 0xFFFFFFF8) return 29;
            if (maskValue == 0xFFFFFFF0) return 28;
            if (maskValue == 0xFFFFFFE0) return 27;
            if (maskValue == 0xFFFFFFC0) return 26;
            if (maskValue == 0xFFFFFF80) return 25;
            if (maskValue == 0xFFFFFF00) return 24;
            if (maskValue == 0xFFFFFE00) return 23;
            if (maskValue == 0xFFFFFC00) return 22;
            if (maskValue == 0xFFFFF800) return 21;
            if (maskValue == 0xFFFFF000) return 20;
            if (maskValue == 0xFFFFE000) return 19;
            if (maskValue == 0xFFFFC000) return 18;
            if (maskValue == 0xFFFF8000) return 17;
            if (maskValue == 0xFFFF0000) return 16;
            if (maskValue == 0xFFFE0000) return 15;
            if (maskValue == 0xFFFC0000) return 14;
            if (maskValue == 0xFFF80000) return 13;
            if (maskValue == 0xFFF00000) return 12;
            if (maskValue == 0xFFE00000) return 11;
            if (maskValue == 0xFFC00000) return 10;
            if (maskValue == 0xFF800000) return 9;
            if (maskValue == 0xFF000000) return 8;
            if (maskValue == 0xFE000000) return 7;
            if (maskValue == 0xFC000000) return 6;
            if (maskValue == 0xF8000000) return 5;
            if (maskValue == 0xF0000000) return 4;
            if (maskValue == 0xE0000000) return 3;
            if (maskValue == 0xC0000000) return 2;
            if (maskValue == 0x80000000) return 1;
            if (maskValue == 0x00000000) return 0;

            return -1;
        }

        public string ToNetworkPrefixString(bool includeTrailingDot = true)
        {
            int octetCount = prefixLength / 8;
            string result = "";

            if (addressLength == 4)
            {
                for (int i = 0; i < octetCount; i++)
                {
                    result += addressBytes[i] + StringTable.GetString(3280);
                }
            }
            else
            {
                result = new IPAddress(networkBytes).ToString();
            }

            if (!includeTrailingDot)
            {
                // Strips trailing '.' characters from the end of the built text.
                result = result.TrimEnd('.');
            }

            return result;

        }

        public string ToHostString(bool includeLeadingDot = true)
        {
            int octetCount = prefixLength / 8;
            string result = "";

            if (addressLength == 4)
            {
                for (int i = octetCount; i < 4; i++)
                {
                    result += StringTable.GetString(3280) + addressBytes[i];
                }
            }
            else
            {
                result = new IPAddress(networkBytes).ToString();
            }

            if (!includeLeadingDot)
            {
                result = result.TrimStart('.');
            }

            return result;

        }


        public CidrNetwork NextAddress()
        {
            byte[] next = new byte[addressBytes.Length];
            for (int i = 0; i < addressBytes.Length; i++)
            {
                next[i] = addressBytes[i];
            }
            bool carried = false;
            for (int i = next.Length - 1; i >= 0; i--)
            {
                if (next[i] == 0xFF)
                {
                    carried = true;
                }
                else
                {
                    ++next[i];
                    if (!carried)
                    {
                        break;
                    }
                    for (int j = i + 1; j < next.Length; j++)
                    {
                        next[j] = 0;
                    }

                    // If every byte is 0xFF, nothing is incremented and the same address comes
                    // back.
                    break;
                }
            }

            // The prefix is not carried over; the result uses the constructor default and is
            // always a host route.
            return new CidrNetwork(next);
        }
    }
}
