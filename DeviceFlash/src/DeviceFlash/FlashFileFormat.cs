using System;
using System.Text;
using System.Runtime.InteropServices;

namespace DeviceFlash
{
    /// <summary>
    /// Holds a firmware image and the version details read from it. Data must be set before Decode
    /// is called.
    /// </summary>
    public class FlashFileFormat
    {
        byte[] rawData;
        string filePath;
        bool fileValid;
        string productName;
        ushort vendorID;
        ushort deviceType;
        ushort productCode;
        byte majorRev;
        byte minorRev;
        byte[] bData = null;

        public byte[] RawData
        {
            get
            {
                return rawData;
            }
            set
            {
                rawData = value;
            }

        }

        public byte[] Data
        {
            get
            {
                return bData;
            }
            set
            {
                bData = value;
            }
        }

        public string FilePath
        {
            get
            {
                return filePath;
            }
            set
            {
                filePath = value;
            }

        }

        public bool FileValid
        {
            get
            {
                return fileValid;
            }
            set
            {
                fileValid = value;
            }
        }

        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }

        public ushort VendorID
        {
            get { return vendorID; }
            set { vendorID = value; }
        }

        public ushort DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }

        public ushort ProductCode
        {
            get { return productCode; }
            set { productCode = value; }
        }

        public byte MajorRev
        {
            get { return majorRev; }
            set { majorRev = value; }
        }

        public byte MinorRev
        {
            get { return minorRev; }
            set { minorRev = value; }
        }

        public FlashFileFormat()
        {
        }

        /// <summary>
        /// Searches Data for the marker name, then splits the ASCII text after it on '_'. Returns
        /// false only when the whole marker was not found. If the fields fail the number check, it
        /// still returns true but leaves the version properties unchanged.
        /// </summary>
        public bool Decode()
        {
            byte[] BMPFileName = new byte[] { 0x46, 0x73, 0x46, 0x6C, 0x61, 0x5F, 0x50, 0x6E, 0x67, 0x2E, 0x62, 0x6D, 0x70 }; // "FsFla_Png.bmp"
            int index = 0;
            bool bMatch = false;
            // If Data is shorter than the marker, no position is tried, bMatch stays false and
            // Decode returns false.
            for (int x = 0; x <= bData.Length - BMPFileName.Length; x++)  // loop through buffer and parse file for the bmp header
            {
                int i = 0;
                for (i = 0; i < BMPFileName.Length; ++i)   // loop through filename to look for.
                {
                    if (BMPFileName[i] == bData[x + i])  // found a matching char so look at next one.
                    {
                        bMatch = true;
                        index = x + i;
                    }
                    else
                    {
                        bMatch = false;
                        break;
                    }
                }

                if (bMatch == true)
                    break;

            }

            if (bMatch)   // reached end of file name str, index is its last byte
            {
                string strData = Encoding.ASCII.GetString(bData, index + 1, bData.Length - (index + 1));  // convert data from this location to  end of file into a str
                string[] strChars = strData.Split('_');  // seperate out the return str with '_'
                int i=0;
                if (strChars.Length > 1)
                {
                    bool valid = true;
                    // The first three fields must parse as Int32, the third one without its last two
                    // characters, which must be a hex product code. Only the first field gets a
                    // second try, with one leading character removed.
                    for (i = 0; i < 3; i++)  // make sure the first three fields are numbers
                    {
                        try
                        {
                            Convert.ToInt32(i == 2 ? strChars[i].Substring(0, 4) : strChars[i]);
                            if (i == 2)
                                Convert.ToUInt16(strChars[i].Substring(4, 2), 16);
                        }
                        catch
                        {
                            if (i == 0)  // sometimes the first char in the str is a weird B2 42 07 sprite and does not convert to Int32
                            {
                                strChars[i] = strChars[i].Substring(1);  // strip off the first char
                                try
                                {
                                    Convert.ToInt32(strChars[i]);
                                    valid = true;
                                }
                                catch
                                {
                                    valid = false;
                                    break;
                                }
                            }
                            else
                            {
                                valid = false;
                                break;
                            }
                        }
                    }
                    if (valid)
                    {
                        // These fixed values are set for every valid file, whatever the file
                        // contains.
                        vendorID = 1;
                        deviceType = 2;
                        ProductName = strChars[2];
                        // The third field is read as two decimal digits for major, two for minor
                        // and two hex digits for product code. For example, "0312A4" gives 3, 12
                        // and 0xA4 (164). A field shorter than six characters fails the check above.
                        MajorRev=(byte)Convert.ToInt16(strChars[2].Substring(0,2));
                        MinorRev=(byte)Convert.ToInt16(strChars[2].Substring(2,2));
                        ProductCode = Convert.ToUInt16(strChars[2].Substring(4,2),16);
                    }
                }

            }
            else
            {
                fileValid = false;
                return false;
            }
            fileValid = true;
            return true;

        }
    }
}
