/*
 * Decodes an SGTIN-96 EPC, given as a hex string, into its company prefix, item reference and
 * serial, plus a GTIN-14 with its check digit. The constructor turns the hex into byte values and
 * reads the partition code from the second byte. It then builds the partition table and runs
 * convert, which walks the bytes with a shared bit cursor to fill companyPrefix, epcClass and
 * serial. Finally it moves the item reference's first digit in front of the company prefix and
 * appends a check digit. The public fields hold the results, and the read-only properties just
 * return them.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Cyrivel.Core.Helpers
{
    public class epcDecoder
    {
        private string barcode;
        public string companyPrefix;
        private int[][] partition;
        private Byte filter;
        private Byte part;
        private string sgtin = "urn:epc:id:sgtin:";

        private int comPrefixBitCount;
        private int comPrefixLen;
        private int refBitCount;
        private int refLen;

        public string epcClass = "";
        public string serial = "";

        public string gtinSerial = "";
        public epcDecoder(string hexValue)
        {
            // The input must be an even-length hex string of at least 24 characters, because the
            // serial step reads byte indices 7 to 11; shorter input throws
            // IndexOutOfRangeException.
            ushort[] hexCodeBytes = StringToByteArray(hexValue);

            // Byte 1 holds 3 filter bits at the top, then the 3-bit partition, then the first 2
            // bits of the company prefix; shifting right by 2 and masking with 7 isolates the
            // partition as 0–7.
            this.part = (Byte)((hexCodeBytes[1] >> 2) & 0x07);

            initPartition();

            // This lookup needs the table built by initPartition; a partition code of 7 has no row
            // and throws.
            this.comPrefixBitCount = this.partition[this.part][0];
            this.comPrefixLen = this.partition[this.part][1];
            this.refBitCount = this.partition[this.part][2];
            this.refLen = this.partition[this.part][3];



            convert(hexCodeBytes);

            try
            {
                // The first digit of the zero-padded item reference goes in front of the prefix;
                // if epcClass is empty, Substring throws and the empty catch leaves gtinSerial as
                // "".
                string s1 = epcClass.Substring(0, 1);
                string s2 = epcClass.Substring(1);
                // Prefix digits (12 − p) plus reference digits (p + 1) always total 13, e.g.
                // partition 5 gives 7 + 6.
                string s3 = $"{s1}{companyPrefix}{s2}";
                int d14Val = Getd14Value(s3);
                this.gtinSerial = $"{s3}{d14Val}".PadLeft(14, '0');
            }
            catch { }

        }

        /// <summary>
        /// Reads each field most significant bit first using two cursors: pos is the index of the
        /// next byte, and remain is how many low bits of that byte still belong to the current
        /// field. Each iteration adds one byte, shifted left by diff (the bits still to fill below
        /// it), or, once diff goes negative, shifted right to drop bits that belong to the next
        /// field.
        /// </summary>
        private void convert(ushort[] hexCode)
        {
            // The company prefix starts in the lowest 2 bits of byte 1, right after the header,
            // filter and partition bits.
            int remain = 2;
            int len = 0;
            int pos = 1;
            ulong val = 0;
            ulong tmp;
            int diff = 0;
            int lowBitsMask = 0;

            // len is ceil(bits/8), plus one because the 2-bit head pushes the field across an
            // extra byte; for partition 5 (24 bits), len = 3 + 1 = 4, taking 2 + 8 + 8 + 6 bits
            // from bytes 1–4.
            if (this.partition[this.part][0] % 8 > 0)
            {
                len = this.partition[this.part][0] / 8 + 1;
            }
            else
            {
                len = this.partition[this.part][0] / 8;
            }

            if (remain > 0)
            {
                len = len + 1;
            }

            for (int i = 0; i < len; i++)
            {
                // For partition 5, diff runs 22, 14, 6, −2: bytes 1–3 are shifted left and byte 4
                // is shifted right by 2.
                diff = this.partition[this.part][0] - (((i * 8)) + remain);
                if (diff < 0)
                {
                    tmp = (ulong)((hexCode[pos++] >> -diff) & 0xFF);
                    val += tmp;

                }
                else
                {
                    if (i == 0)
                    {

                        // The mask 2^remain − 1 drops the partition and filter bits from the first
                        // byte; for remain 2 it is 3.
                        lowBitsMask = (int)System.Math.Pow(2, remain) - 1;
                        tmp = (ulong)(hexCode[pos++] & lowBitsMask) << diff;
                        val += tmp;

                    }
                    else
                    {
                        tmp = (ulong)(hexCode[pos++]) << diff;
                        val += tmp;
                    }
                }

            }

            // Converting to a number loses leading zeros, so the loop restores them up to the
            // column-1 digit count, e.g. 614141 with 7 digits becomes "0614141".
            this.companyPrefix = val.ToString() ?? "";
            len = this.companyPrefix.Length;
            for (int i = len; i < this.partition[this.part][1]; i++)
            {
                this.companyPrefix = "0" + this.companyPrefix;

            }

            val = 0;
            // A negative diff means the last byte read was split, so pos steps back to it and
            // remain takes the unread bits; diff −2 leaves the low 2 bits of byte 4 for the item
            // reference.
            if (diff < 0)
            {
                pos--;
                remain = -diff;
            }

            // The same walk reads the item reference using the column-2 bit count; for partition 5
            // that is 20 bits: 2 from byte 4, bytes 5 and 6, and the top 2 bits of byte 7.
            if (this.partition[this.part][2] % 8 > 0)
            {
                len = this.partition[this.part][2] / 8 + 1;
            }
            else
            {
                len = this.partition[this.part][2] / 8;
            }

            if (remain > 0)
            {
                len = len + 1;
            }

            ushort[] tmp3 = new ushort[len];
            val = 0;

            for (int i = 0; i < len; i++)
            {
                diff = this.partition[this.part][2] - (((i * 8)) + remain);
                tmp3[i] = hexCode[pos];
                if (diff < 0)
                {
                    tmp = (ulong)((hexCode[pos++] >> -diff) & 0xFF);
                    val += tmp;

                }
                else
                {
                    if (i == 0)
                    {
                        lowBitsMask = (int)System.Math.Pow(2, remain) - 1;
                        tmp = (ulong)(hexCode[pos++] & lowBitsMask) << diff;
                        val += tmp;
                    }
                    else
                    {
                        tmp = (ulong)(hexCode[pos++]) << diff;
                        val += tmp;
                    }
                }

            }

            // The item reference is padded with zeros to the column-3 digit count, just as the
            // prefix was.
            this.epcClass = val.ToString() ?? "";

            len = this.epcClass.Length;
            for (int i = len; i < this.partition[this.part][3]; i++)
            {
                this.epcClass = "0" + this.epcClass;

            }


            // The serial is the last 38 bits: the low 6 bits of byte 7 shifted up by 32, then
            // bytes 8–11 at shifts 24, 16, 8 and 0.
            pos = 7;
            val = 0;
            tmp = 0;

            for (int i = 0; i < 5; i++)
            {
                ulong temp = (ulong)(hexCode[pos++] & 0xFF);

                if (i == 0)
                {
                    tmp = (temp & 0x3F) << 32;
                }
                else
                {
                    tmp = temp << (32 - i * 8);
                }

                val += tmp;

            }

            this.serial = val.ToString() ?? "";
        }

        public string comPrefix
        {
            get
            {
                return companyPrefix;
            }
        }

        public string myepcClass
        {
            get
            {
                return epcClass;
            }
        }

        public string epcserial
        {
            get
            {
                return serial;
            }
        }

        /// <summary>
        /// Builds one row per partition 0–6 holding prefix bits, prefix digits, reference bits and
        /// reference digits. Bits move 3 per step, with an extra bit at rows 3 and 6, so the two
        /// bit counts always sum to 44 and the digit counts to 13. Row 3 is 30, 9, 14, 4 and row 6
        /// is 20, 6, 24, 7.
        /// </summary>
        private void initPartition()
        {

            this.partition = new int[7][];


            int bitOffset = 3;
            int bitStart = 0;
            int bitSwitch = 0;

            // comPrefixBits, comPrefixLength, epcClassBits, epcClassLength
            for (int i = 0; i < 7; i++)
            {
                this.partition[i] = new int[4];
                this.partition[i][3] = i + 1;
                this.partition[i][1] = 12 - i;
                if (i == 3 || i == 6)
                {
                    // bitSwitch carries over between rows, so it is 1 for rows 3–5 and 2 for row
                    // 6.
                    bitSwitch = bitSwitch + 1;
                }
                this.partition[i][0] = 40 - (bitOffset * i + bitSwitch);
                this.partition[i][2] = 4 + bitOffset * i + bitSwitch;
            }

        }

        /// <summary>
        /// Each pair of hex digits becomes one 0–255 value stored in a ushort; an odd length throws
        /// on the last Substring, and non-hex characters throw FormatException.
        /// </summary>
        public ushort[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            ushort[] bytes = new ushort[NumberChars / 2];
            for (int barcode = 0; barcode < NumberChars; barcode += 2)
                bytes[barcode / 2] = Convert.ToByte(hex.Substring(barcode, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Parses hex pairs case-insensitively into shorts masked to 0–255, returning null instead
        /// of throwing on any parse failure.
        /// </summary>
        private short[] hexString2Bytes(string strHex)
        {
            short[] b = new short[strHex.Length / 2];
            try
            {
                strHex = strHex.ToUpper();
                for (int i = 0; i < strHex.Length / 2; i++)
                {
                    b[i] = (short)(Int16.Parse(strHex.Substring(i * 2, 2), NumberStyles.HexNumber) & 0xFF);
                }
                return b;

            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Splits the input into single digits; a non-digit or fewer than 13 digits is caught and
        /// yields 0, and digits past the 13th are ignored.
        /// </summary>
        private int Getd14Value(string input)
        {
            int valFinal = 0;
            try
            {
                int[] values = Array.ConvertAll(input.Select(x => new string(x, 1)).ToArray(), int.Parse);
                valFinal = CalculateD14(values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7], values[8], values[9], values[10], values[11], values[12]);
            }
            catch { }
            return valFinal;
        }

        /// <summary>
        /// This is the GS1 mod-10 check digit, with odd positions weighted 3. For "0061414112345",
        /// the odd sum is 23 and the even sum is 9, so 3×23 + 9 = 78, 78 mod 10 = 8, and the result
        /// is (10 − 8) mod 10 = 2.
        /// </summary>
        int CalculateD14(int d1, int d2, int d3, int d4, int d5, int d6, int d7, int d8, int d9, int d10, int d11, int d12, int d13)
        {
            int sum1 = (d1 + d3 + d5 + d7 + d9 + d11 + d13);
            int sum2 = d2 + d4 + d6 + d8 + d10 + d12;
            int sum3 = (3 * sum1 + sum2) % 10;
            return (10 - sum3) % 10;
        }
    }
}
