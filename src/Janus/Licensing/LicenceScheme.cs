using System;
using System.Text;
using System.Collections.Generic;

namespace Janus.Licensing
{
    
    /// <summary>
    /// Decodes licence strings written in a per-scheme shuffled base64 alphabet. The payload is
    /// then scrambled by XOR and swaps driven by a WellRNG512 keyed on the mask and multiplier,
    /// with a 32-bit seed carried in the text itself.
    /// </summary>
    internal class LicenceScheme
    {
        // licence key data type key constants
        public const UInt16 KEY_TYPE_VERSION = 0x0001;
        public const UInt16 KEY_TYPE_MACADDR = 0x0002;
        public const UInt16 KEY_TYPE_DIGILINX_SERIAL_NUM = 0x0003;
        public const UInt16 KEY_TYPE_LICENCE_TYPE = 0x0004;
        public const UInt16 KEY_TYPE_SCRAMBLE_CODE = 0x0005;
        public const UInt16 KEY_TYPE_SYSTEM_ID = 0x0006;
        public const UInt16 KEY_TYPE_SOIP_ENABLED = 0x0007;
        public const UInt16 KEY_TYPE_SEAT_COUNT = 0x0008;
        public const UInt16 KEY_TYPE_EXPIRY_DATE = 0x0009;
        public const UInt16 KEY_TYPE_ONLINE_CHECK_FREQUENCY = 0x000A;
        public const UInt16 KEY_TYPE_SITE_ID = 0x000B;
		public const UInt16 KEY_TYPE_UUID = 0xFFFE;
		public const UInt16 KEY_TYPE_PADDING = 0xFFFF;
        
        protected string _base64EncodeMap;
        protected byte[] _base64DecodeMap;
        
        /// <summary>
        /// Every encode map must be a reordering of exactly these 64 characters. The decode map
        /// covers '+' (0x2B) through 'z' (0x7A).
        /// </summary>
        private const string BASE64_CHARS = @"+/0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        
        private static readonly Dictionary<UInt16, string> KEY_NAMES;
        
        // common licensing schemes
        public static readonly LicenceScheme JANUS_STANDARD_DRIVERS = new LicenceScheme(
            @"QSk0rUm9q+YnhWPRlu2XLpeT6zsZatKIo4jyHNFGfgv5/MDiBbV8Ewx1Cd3J7AOc",
            0x55555555, 0x74527D, 0x10234F5C, 0x63);
    
        /// <summary>
        /// Shares every parameter with LEAF_DRIVERS, so a string decodes identically under either
        /// scheme.
        /// </summary>
        public static readonly LicenceScheme JANUS_NETSTREAMS_DRIVERS = new LicenceScheme(
            @"6JjcTRAleMK2XbkiYzCGd4Qm7uo1psDZFPy/atUIxrSOgHWNV0+f8h3Bqn59vLEw", // maps bit chunks to base64 chars
            0x36363636, 0xD59F7B, 0x10234F5C, 0x63);  // parameters for randomising the payload

        public static readonly LicenceScheme GHOST_OBFUSCATION = new LicenceScheme(
            @"KZmvJqrPpbfIH5ydtY0sRT7AjLC4z/S+kaEG3hONwoQc1li6F9xXWgDUBnM8ue2V",
            0x9578A3B9, 0xC5609B, 0, 0x00);

        public static readonly LicenceScheme JANUS_IPANEL = new LicenceScheme(
            0x53203020, 0x9C356AC9, 0x47F89C, 0x38F8E9AA, 0x63);

        public static readonly LicenceScheme LEAF_DRIVERS = new LicenceScheme(
            @"6JjcTRAleMK2XbkiYzCGd4Qm7uo1psDZFPy/atUIxrSOgHWNV0+f8h3Bqn59vLEw", // maps bit chunks to base64 chars
            0x36363636, 0xD59F7B, 0x10234F5C, 0x63);  // parameters for randomising the payload

        public static readonly LicenceScheme PELTAVIA_SYSTEMS = new LicenceScheme(
            @"pxK13fIC4D/VYGcL5Mn9Qdiowa+yZ8RW6HATrOsShvzBqXJtPmlE20eUbuNjg7kF", // maps bit chunks to base64 chars
            0x36363636, 0x9BDCB7, 0x04F809F1, 0x63);  // parameters for randomising the payload

        public static readonly LicenceScheme[] SCHEMES = {
            JANUS_STANDARD_DRIVERS,
            JANUS_NETSTREAMS_DRIVERS,
            GHOST_OBFUSCATION,
            JANUS_IPANEL,
            LEAF_DRIVERS,
            PELTAVIA_SYSTEMS
        };


        private static readonly byte[] ENCODE_TOP_MASK =    { 0xFE, 0xFC, 0xF8, 0xF0, 0xE0, 0xC0, 0x80, 0x00 };
        private static readonly byte[] ENCODE_BOTTOM_MASK = { 0x00, 0x01, 0x03, 0x07, 0x0F, 0x1F, 0x3F, 0x7F };
        private static readonly byte[] DECODE_TOP_MASK =    { 0xFE, 0x7E, 0x3E, 0x1E, 0x0E, 0x06, 0x02         };
        private static readonly byte[] DECODE_BOTTOM_MASK = { 0x80, 0xC0, 0xE0, 0xF0, 0xF8, 0xFC, 0xFE         };
        
        private UInt32 _mask;
        private UInt32 _multiplier;
        private UInt32 _seed;
        private char _pad;
        
        static LicenceScheme()
        {
            KEY_NAMES = new Dictionary<UInt16, string>();
            KEY_NAMES[KEY_TYPE_VERSION] = "Version";
            KEY_NAMES[KEY_TYPE_MACADDR] = "MAC Address";
            KEY_NAMES[KEY_TYPE_DIGILINX_SERIAL_NUM] = "DigiLinX Serial Number";
            KEY_NAMES[KEY_TYPE_LICENCE_TYPE] = "Licence Type";
            KEY_NAMES[KEY_TYPE_SCRAMBLE_CODE] = "Scramble Code";
            KEY_NAMES[KEY_TYPE_SYSTEM_ID] = "System ID";
            KEY_NAMES[KEY_TYPE_SOIP_ENABLED] = "Serial Over IP Enabled";
            KEY_NAMES[KEY_TYPE_SEAT_COUNT] = "Seat Count";
            KEY_NAMES[KEY_TYPE_EXPIRY_DATE] = "Expiry Date";
            KEY_NAMES[KEY_TYPE_ONLINE_CHECK_FREQUENCY] = "Check Frequency";
            KEY_NAMES[KEY_TYPE_SITE_ID] = "Site ID";
			KEY_NAMES[KEY_TYPE_UUID] = "UUID";
			KEY_NAMES[KEY_TYPE_PADDING] = "Padding";
        }


        private static readonly Random RANDOM = new Random();

        /**
         * Create a new licencing scheme encoding to a randomised base64 alphabet
         * 
         * @param base64EncodeMapSeed seed value for a pseudorandom reordering of the base64 character to bit chunk map
         * @param mask applied to the pattern
         * @param multiplier applied to the pattern
         * @param seed the encoded data will be permutated on this seed value
         * @param pad data between 0 and 127 used to fill in padding at the end of the encoding string
         */
        public LicenceScheme(
            Int32 base64EncodeMapSeed,
            UInt32 mask,
            UInt32 multiplier,
            UInt32 seed,
            byte pad)
        {
            _mask = mask;
            _multiplier = multiplier;
            _seed = seed;
            // Only the low 7 bits are kept, so the pad is always an ASCII character.
            _pad = (char) (pad & 0x7F);
            
            // create base 64 character encode/decode maps
            
            Dictionary<char, byte> b64map = new Dictionary<char, byte>();
            string poolSource = BASE64_CHARS;
            // The alphabet order depends on System.Random's seeded sequence. The same seed must
            // keep producing the same order or existing keys stop decoding.
            System.Random base64PoolRAND = new Random(base64EncodeMapSeed);

            _base64EncodeMap = "";
            for (byte i = 0; i < 64; i++)
            {
                int pos = base64PoolRAND.Next(poolSource.Length);
                b64map[poolSource[pos]] = i;
                _base64EncodeMap = _base64EncodeMap + poolSource[pos];
                // Removing the chosen character ensures that all 64 slots receive distinct
                // characters.
                poolSource = poolSource.Remove(pos, 1); // don't allow the same character to appear twice
            }

            // 'z' - '+' + 1 = 80 entries. Characters with no mapping get 255, which the decoder
            // treats as padding.
            _base64DecodeMap = new byte[80];
            for (byte i = (byte)'+'; i <= (byte)'z'; i++)
            {
                byte b64Val;
                if (!b64map.TryGetValue((char)i, out b64Val))
                {
                    //Value for false char is invalid
                    b64Val = 255; 
                }

                _base64DecodeMap[i - '+'] = b64Val;
            }
            
        }

        /**
         * Create a new licencing scheme encoding to a randomised base64 alphabet
         * 
         * @param base64EncodeMap the pseudorandom reordering of the base64 character to bit chunk map
         * @param mask applied to the pattern
         * @param multiplier applied to the pattern
         * @param seed the encoded data will be permutated on this seed value
         * @param pad data between 0 and 127 used to fill in padding at the end of the encoding string
         */
        public LicenceScheme(
            string base64EncodeMap,
            UInt32 mask,
            UInt32 multiplier,
            UInt32 seed,
            byte pad)
        {
            _mask = mask;
            _multiplier = multiplier;
            _seed = seed;
            _pad = (char)(pad & 0x7F);
            
            // create base 64 character encode/decode maps
            _base64EncodeMap = base64EncodeMap;
            // The null check must come before the Length test below, or a null map would throw
            // NullReferenceException instead.
            if (base64EncodeMap == null) throw new System.ArgumentNullException("base64EncodeMap", "Must be non-null");
            if (base64EncodeMap.Length != 64) throw new System.ArgumentOutOfRangeException("base64EncodeMap", "Must contain exactly 64 characters a-zA-Z0-9+/");

            // encode map initialisation
            Dictionary<char, byte> b64map = new Dictionary<char, byte>();
            for (byte i = 0; i < 64; i++)
            {
                char c = base64EncodeMap[i];
                // Rejects characters outside the standard set and duplicates. Together with the
                // length check, this forces a true permutation.
                if (!BASE64_CHARS.Contains(base64EncodeMap.Substring(i, 1)) || b64map.ContainsKey(c)) throw new System.ArgumentOutOfRangeException("base64EncodeMap", "Must contain exactly 64 characters a-zA-Z0-9+/");
                b64map[c] = i;
            }
            
            // decode map initialisation
            _base64DecodeMap = new byte[80];
            for (byte i = (byte)'+'; i <= (byte)'z'; i++)
            {
                byte b64Val;
                if (!b64map.TryGetValue((char)i, out b64Val))
                {
                    //Value for false char is invalid
                    b64Val = 255;
                }
                
                _base64DecodeMap[i - '+'] = b64Val;
            }

        }

        /**
         * Decodes an encoded string into a dictionary of integer key and string values
         * 
         * Values may not be trimmed to their exact length if their length was not
         * a multiple of 3, there will be trailing zero characters.
         */
        public SortedList<UInt16, string> Decode(string encodedText)
        {
            byte[] binaryLicenceData = DecodeToBuffer(encodedText);
            
            if (binaryLicenceData == null) return null;
            
            SortedList<UInt16, string> licenceData = new SortedList<UInt16, string>();
            
            // extract key/values from binary licence data
            int readOffset = 0;
            // Records are a 2-byte big-endian key, a 1-byte length and that many UTF-8 bytes. One
            // or two leftover bytes push readOffset past the end, so the whole result becomes
            // null.
            while (readOffset < binaryLicenceData.Length)
            {
                UInt16 dataKey = 0;
                int dataLength = 0;
                string dataValue = "";
                
                if (readOffset + 3 <= binaryLicenceData.Length)
                {
                    dataKey = (UInt16)(binaryLicenceData[readOffset] << 8 | binaryLicenceData[readOffset+1]);
                    dataLength = binaryLicenceData[readOffset+2];
                }
                readOffset += 3;
                
                if (readOffset + dataLength > binaryLicenceData.Length)
                {
                    licenceData = null; // error occured
                    break;
                }
                
                try
                {
                    dataValue = Encoding.UTF8.GetString(binaryLicenceData, readOffset, dataLength);
                }
                catch (System.Exception)
                {
                    dataValue = "";
                }
                // A repeated key keeps the value of its last record.
                licenceData[dataKey] = dataValue;
                
                readOffset += dataLength;
                
            }
            
            return licenceData;
        }
        
        /**
         * Decode a string of base64 characters into a buffer of unsigned ints
         */
        protected byte[] DecodeToBuffer(string encodedText)
        {
            // encodedText must not be null. At least 44 characters (33 bytes) are needed to hold
            // the 32 seed-carrying bytes plus data.
            int encodedTextLen = encodedText.Length;
            
            // validate the length is conformant
            if (encodedTextLen < 44 || encodedTextLen % 4 != 0) 
                return null;
            
            // Four characters give at most three bytes, for example 44 chars to 33 bytes. The real
            // count is tracked in dstBitChunkOffset.
            byte[] licenceDataBE = new byte[(encodedTextLen * 3) / 4];
            
            // Base 64 decode the encoded string of 6-bit chunks into a 7-bit per byte buffer, padded to the end
            
            UInt32 seedHash = 0;
            
            WellRNG512 wellRNG = new WellRNG512(_mask, _multiplier);
            
            byte[] srcBitChunks = new byte[4];
            int dstBitChunkOffset = 0;
            {
                for (int srcOffset = 0; srcOffset < encodedTextLen; srcOffset += 4)
                {
                    // copy 6 bits per byte from the encoded string into the destination buffer
                    for (int chunkNum = 0; chunkNum < 4; chunkNum++)
                    {
                        char c = encodedText[srcOffset + chunkNum];
                        if (c >= '+' && c <= 'z')
                        {
                            // Characters outside '+'..'z' or missing from the alphabet become
                            // 0xFF. In positions 2 or 3 this drops the corresponding output byte.
                            srcBitChunks[chunkNum] = _base64DecodeMap[c - '+'];
                        }
                        else
                        {
                            srcBitChunks[chunkNum] = 0xFF;
                        }
                    }
                
                    // copy the 7 bit chunk to the decode destination buffer
                    licenceDataBE[dstBitChunkOffset++] = (byte)(
                        srcBitChunks[0] << 2 | srcBitChunks[1] >> 4);

                    if (srcBitChunks[2] != 0xFF)
                        licenceDataBE[dstBitChunkOffset++] = (byte)(
                            srcBitChunks[1] << 4 | srcBitChunks[2] >> 2);
                
                    if (srcBitChunks[3] != 0xFF)
                        licenceDataBE[dstBitChunkOffset++] = (byte)(
                            (srcBitChunks[2] << 6 & 0xC0) | srcBitChunks[3]);
               }
            }
            
            // rearrange the data from 48 chunks of 7 bits to 32 bits and 32 chunks of 7 bits
            // also modifies the wellRNG seed value
            for (int i = 0; i < 28; i++)
            {
                // The first 32 bytes each hold 7 data bits (bits 7..1) and one seed bit (bit 0).
                // 32 × 7 = 224 bits are packed into bytes 0..27. Writes trail reads (i ≤ i+chunk),
                // so packing in place is safe.
                int addr = i % 7, chunk = i / 7;

                // The seed bit is read before index i is overwritten. Indices above i are still
                // untouched.
                if ((licenceDataBE[i] & 0x1) != 0) seedHash |= 0x01U << i;

                licenceDataBE[i] = (byte)(
                    (licenceDataBE[i + chunk] & DECODE_TOP_MASK[addr]) << addr |
                    (licenceDataBE[i + chunk + 1] & DECODE_BOTTOM_MASK[addr]) >> (7 - addr));
                
            }

            for (int i = 28; i < 32; i++)
            {
                // extract the rest of the initialiser bits
                if ((licenceDataBE[i] & 0x1) != 0) seedHash |= 0x01U << i;
            }

            // Moves the bytes after the 32 seed-carrying bytes down to follow the 28 packed bytes,
            // closing the 4-byte gap.
            if (dstBitChunkOffset > 32) {
                // pack down start at index 28 (minus the 32 initialiser bits)
                System.Array.Copy(licenceDataBE, 32, licenceDataBE, 28, dstBitChunkOffset - 32);
            }
            
            dstBitChunkOffset -= 4;
            
            wellRNG.init(seedHash);
            
            Stack<int> permutationRecord = new Stack<int>();
            for(int offset = 0; offset < dstBitChunkOffset; offset++) {
                // Two rand() calls per offset, in this order: a swap target in [offset, length),
                // then an XOR byte. The shift and mask keep the value non-negative before the int
                // cast. Reordering these calls changes every decoded value.
                permutationRecord.Push((int)((wellRNG.rand() >> 1 & 0x7FFFFFFF) % (dstBitChunkOffset - offset) + offset));
                licenceDataBE[offset] ^= (byte)(wellRNG.rand() & 0xFF);
            }
                
            // reverse the permutation
            for(int offset = dstBitChunkOffset -1; offset >= 0; offset--) {
                int swapPos = permutationRecord.Pop();
                byte temp = licenceDataBE[swapPos];
                licenceDataBE[swapPos] = licenceDataBE[offset];
                licenceDataBE[offset] = temp;
            }

            if (dstBitChunkOffset != licenceDataBE.Length)
            {
                // resize the data array
                byte[] newBuf = new byte[dstBitChunkOffset];
                System.Array.Copy(licenceDataBE, newBuf, dstBitChunkOffset);
                licenceDataBE = newBuf;
            }

            return licenceDataBE;
        }
        
        /**
         * Dump the source for the encode and decode maps
         */
        public string DumpEncodeMap()
        {
            return _base64EncodeMap;
        }
        public string DumpDecodeMap()
        {
            string hexDecodeMapOutput = "";
            string charLine = "{\n  //                  ";
            string hexValLine = "                    ";
            for (int i = 0; i < _base64DecodeMap.Length; i++)
            {
                charLine = charLine + (char)(i + 0x2B) + "     ";
                hexValLine = hexValLine + "0x" + _base64DecodeMap[i].ToString("X2")  + ", ";
                
                // The first row breaks after 5 entries and later rows after every 8.
                if (i % 8 == 4)
                {
                    hexDecodeMapOutput += charLine + "\n" + hexValLine + "\n";
                    charLine = "  //";
                    hexValLine = "  ";
                }
            }
            hexDecodeMapOutput += charLine + "\n" + hexValLine + "\n}";
            
            return hexDecodeMapOutput;
        }

        
        /**
         * Returns the human-readable form of a licence key type
         * 
         * @param keyType integer index
         */
        public static string LicenceKeyTypeName(UInt16 keyType)
        {
            if (KEY_NAMES.ContainsKey(keyType))
            {
                return KEY_NAMES[keyType];
            }
            // Unknown keys fall back to their decimal number.
            return keyType.ToString();
        }


        /**
         * Decode a base 64 encoded string into a DateTime object
         */
        public static DateTime DecodeTimestampUTF8(string timeStampString)
        {
            if (timeStampString == null || timeStampString.Length < 6) throw new System.ArgumentException("Not a valid UTF-8 timestamp string", "timeStampString");
            // Only the first six UTF-8 bytes are read. If a character is non-ASCII, these bytes do
            // not line up with six characters.
            byte[] timeStampBuf = Encoding.UTF8.GetBytes(timeStampString.Substring(0,6));
            
            // year has 12 bits: 7 from byte 0 and 5 from byte 1. day is a 9-bit day of the year.
            int year = (timeStampBuf[0] << 5 & 0xFE0) | (timeStampBuf[1] >> 2 & 0x1F);
            int day = (timeStampBuf[1] << 7 & 0x100) | (timeStampBuf[2] << 1 & 0xFC) | (timeStampBuf[3] >> 5 & 0x03);
            int hour = (timeStampBuf[3] & 0x1E) | (timeStampBuf[4] >> 6 & 0x01);
            int minute = (timeStampBuf[4] & 0x3E) | (timeStampBuf[5] >> 6 & 0x01);
            // Seconds are stored offset by one, so a stored 1..60 maps to 0..59.
            int second = (timeStampBuf[5] & 0x3F)-1;
            
            int dayVal = day;
            int month = 1;
            int dayMax = DateTime.DaysInMonth(year, month);
            bool leapYear = DateTime.IsLeapYear(year);
            
            if (year == 0 || day == 0 || (leapYear && day > 366) || (!leapYear && day > 365) || hour > 23 || minute > 59 || second > 59)
                throw new System.ArgumentException("Not a valid UTF-8 timestamp string", "timeStampString");
            
            // Converts day of year to month and day. For example, day 60 in a non-leap year gives
            // 60-31=29 > 28, then 29-28=1, so March 1. In a leap year it gives February 29.
            while(dayVal > dayMax)
            {
                dayVal -= dayMax;
                month++;
                dayMax = DateTime.DaysInMonth(year, month);
            }

            return new DateTime(year, month, dayVal, hour, minute, second, 0, DateTimeKind.Utc);
        }
        
        public static int ReturnInt32(int i)
        {
            return i;
        }

        /**
         * The UUID is encoded in big endian format.
         *
         * Linux stores UUIDs in big endian (network order) when reading from /proc/.../uuid
         * Windows (x86) is a little endian format, requiring some byte reshuffling.
         */
        public static string EncodedUUIDToString(string encodedUUID)
        {
            // The encoded value must yield at least 16 UTF-8 bytes, or the indexing below throws.
            byte[] bytesBE = Encoding.UTF8.GetBytes(encodedUUID);
            int   beI   = _intFromBytes(bytesBE, 0);
            Int16 beS_1 = _shortFromBytes(bytesBE, 4);
            Int16 beS_2 = _shortFromBytes(bytesBE, 6);
            // The Guid constructor takes the first three fields as numbers. Reading them
            // big-endian makes ToString print the bytes in the order stored.
            Guid g = new Guid(beI, beS_1, beS_2, 
                (bytesBE[8]),
                (bytesBE[9]),
                (bytesBE[10]),
                (bytesBE[11]),
                (bytesBE[12]),
                (bytesBE[13]),
                (bytesBE[14]),
                (bytesBE[15]));
            return g.ToString();
        }

        private static int _intFromBytes(byte[] bytes, int offset)
        {
            int result = BitConverter.ToInt32(bytes, offset);
            // swap the bytes -> less endian value
            if (BitConverter.IsLittleEndian)
            {
                // Widening to 64 bits sign-extends, but the masks keep only the low 32 bits, so
                // negative values swap correctly.
                UInt64 v = (UInt64) result;
                result = (Int32) (((v << 24) & 0xFF000000) | 
                                ((v <<  8) & 0x00FF0000) |
                                ((v >>  8) & 0x0000FF00) | 
                                ((v >> 24) & 0x000000FF));
            }
            return result;
        }

        private static Int16 _shortFromBytes(byte[] bytes, int offset)
        {
            Int16 result = BitConverter.ToInt16(bytes, offset);
            if (BitConverter.IsLittleEndian)
            {
                // The right shift of a negative value carries sign bits. The 0x00FF mask discards
                // them.
                result = (Int16) (((result << 8) & 0xFF00) | ((result >> 8) & 0x00FF));
            }
            return result;
        }

        private static char RandomCharToFitLength(int low, int high, ref int remainingLength)
        {
            // Caps the range so the UTF-8 length (1 byte up to 0x7F, 2 up to 0x7FF, otherwise 3)
            // never exceeds remainingLength.
            if (remainingLength == 1 && high > 0x7F) high = 0x7F;
            else if (remainingLength == 2 && high > 0x07FF) high = 0x07FF;

            // When the range spans ASCII, about 4 in 10 picks are forced into ASCII.
            if (low < 0x7F && high > 0x7F && RANDOM.Next() % 10 < 4)
                high = 0x7F;

            int val = RANDOM.Next(low, high + 1);

            if (val <= 0x7F) remainingLength -= 1;
            else if (val <= 0x07FF) remainingLength -= 2;
            else remainingLength -= 3;

            return (char) val;
        }

    }
    
}
