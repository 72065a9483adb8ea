/*
 * Extracts a four-part version from the text of a HEX firmware file. GetVersion tries ParseVersion
 * with one code-section marker, then another, and returns null when both throw. ParseVersion finds
 * the marker, then the two version-record prefixes after it, and turns 8-character hex fields into
 * integers through HexStringToInt.
 */
using System;
using System.Text;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
    public class SCFHexFile
    {
        const string FVI_HEX_CODE_SECTION = "020000042000DA";
        const string OLP82_P5000i_HEX_CODE_SECTION = "0200000470008A";
        const string HEX_VERSION_LINE1     =":100000004A445355";
        const string HEX_VERSION_LINE2     =":10001000";

        
        public static Version GetVersion(byte[] hexFileData)
        {
            try
            {
                return ParseVersion(hexFileData, OLP82_P5000i_HEX_CODE_SECTION);
            }
            catch
            {
                // Do nothing, try original logic.
            }
            
            try
            {
                return ParseVersion(hexFileData, FVI_HEX_CODE_SECTION);
            }
            catch
            {
            }

            return null;
        }

        private static Version ParseVersion(byte[] hexFileData, string hexCodeSection)
        {
            if (hexFileData == null)
                return new Version(0, 0, 0, 0);

            string strHexFileData = Encoding.ASCII.GetString(hexFileData, 0, hexFileData.Length);
           
            // Make sure to look in the hex code section so we don't get
            // a false positive for version hex addresses
            string codeSection = strHexFileData.Substring(strHexFileData.IndexOf(hexCodeSection));

            string verLine1 = codeSection.Substring(codeSection.IndexOf(HEX_VERSION_LINE1));
            string verLine2 = codeSection.Substring(codeSection.IndexOf(HEX_VERSION_LINE2));

            // Major, minor and build are the three 8-character fields directly after the first
            // prefix; revision is the first field after the second prefix.
            int major    = HexStringToInt(verLine1.Substring(HEX_VERSION_LINE1.Length, 8));
            int minor    = HexStringToInt(verLine1.Substring(HEX_VERSION_LINE1.Length + 8, 8));
            int build    = HexStringToInt(verLine1.Substring(HEX_VERSION_LINE1.Length + 16, 8));

            int revision = HexStringToInt(verLine2.Substring(HEX_VERSION_LINE2.Length, 8));

            return new Version(major, minor, build, revision);
        }

        private static int HexStringToInt(string hexString)
        {
            int intValue = 0x00000000;
            
            if (hexString.Length == 8)
	        {		 
                int index = 0;
                byte[] intBytes = new byte[4];
                
                for(int i=0; i<hexString.Length; i+=2)
                {
                    intBytes[index++] = byte.Parse(hexString.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);                
                }

                // BitConverter uses the machine's byte order: on a little-endian machine
                // "01000000" gives bytes 01 00 00 00 and the value 1.
                intValue = BitConverter.ToInt32(intBytes, 0);          
	        }

            return intValue;
        }
    }
}
