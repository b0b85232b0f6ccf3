using System;

namespace App.Logging
{
    /// <summary>
    /// Reads a prefix length either as a number such as "/16" or "24", or as a mask handed to
    /// CidrNetwork.MaskToPrefixLength. IsValid stays false when neither works.
    /// </summary>
    public class PrefixLength
    {
        #region Properties

        public byte MaskLength { get; private set; }
        public bool IsValid { get; private set; }

        #endregion

        #region Constructors

        public PrefixLength(string input)
        {
            string parsedCIDRMask = input;
            int mask = -1;
            bool parseFailed = false;

            //If user inputs in a mask with the prefix (/16), strip the slash
            if (parsedCIDRMask.StartsWith("/"))
            {
                parsedCIDRMask = parsedCIDRMask.Remove(0, 1);
            }

            //Attempt to convert the mask
            try
            {
                // Convert.ToInt32 throws on null, on non-numeric text and on values beyond Int32,
                // so any of these falls through to the address path.
                mask = Convert.ToInt32(parsedCIDRMask);
            }
            catch (Exception)
            {
                parseFailed = true;
            }

            //If it was successfully converted, range-check it
            if (!parseFailed)
            {
                // The bound 128 admits IPv6 lengths, so "/64" is valid even though it exceeds
                // IPv4's 32.
                if (mask >= 0 && mask <= 128)
                {
                    //Possibly a valid MaskLength, let the user decide
                    MaskLength = (byte)mask;
                    IsValid = true;
                }
                else
                {
                    //No, invalid. Default to false
                    MaskLength = 0;
                    IsValid = false;
                }
            }
            else
            {
                //Perhaps they sent us an IP address instead
                try
                {
                    // The network given here is only a carrier for MaskToPrefixLength; its own
                    // address and length are not read back.
                    CidrNetwork cidrParser = new CidrNetwork("127.0.0.1", (byte)128);
                    int ipMask = cidrParser.MaskToPrefixLength(input);

                    // A negative result leaves both properties at their defaults of 0 and false,
                    // with no exception.
                    if (ipMask >= 0)
                    {
                        //Possibly a valid MaskLength, let the user decide
                        MaskLength = (byte)ipMask;
                        IsValid = true;
                    }
                }
                catch (Exception)
                {
                    //it's not a valid IP.. default to false
                    MaskLength = 0;
                    IsValid = false;
                }
            }
        }
        #endregion
    }
}
