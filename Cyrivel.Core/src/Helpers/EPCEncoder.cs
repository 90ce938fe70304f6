namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Builds a 12-byte SGTIN-96 from a digit string laid out as company prefix, one skipped
    /// character, item reference, one more skipped character, then serial.
    /// </summary>
    public class epcEncoder
    {
        private int partition;

        public epcEncoder()
        {

        }
        /// <summary>
        /// Partition 3 means a 9-digit prefix in 30 bits and a 4-digit item reference in 14 bits;
        /// the filter bits stay zero.
        /// </summary>
        public epcEncoder(string sgtin)
        {
            this.partition = 3;

            this.epcData = new byte[12];

            // SGTIN-96 header
            this.epcData[0] = 0x30;
            // shift the partition value two bits to the left.
            this.epcData[1] = (byte)(this.partition << 2);

            var gcpFirst = long.Parse(sgtin.Substring(0, 9)); // company prefix (9 digits)
            gcpFirst &= 1073741823; // just the first 30 bits (10 bits from first 4 digits, 20 from the next 5)
            // Byte 1 holds header partition bits in bits 2 to 4, so only the top 2 prefix bits fit
            // into its low end.
            this.epcData[1] |= (byte)(gcpFirst >> 28);  // top 2 bits shifted rt...

            // 3 bytes, shifted appropriately
            for (var i = 0; i < 3; i++)
            {
                this.epcData[2 + i] = (byte)((gcpFirst >> ((8 * (2 - i)) + 4)) & 0xff);
            }

            // The low 4 prefix bits fill the upper half of byte 5; the item reference starts in
            // the lower half.
            this.epcData[5] = (byte)(gcpFirst << 4);

            // item (4 digits)
            var itemRefNum = int.Parse(sgtin.Substring(10, 4));
            var itemData = new byte[3];

            this.epcData[5] |= (itemData[0] = (byte)(itemRefNum >> 10));
            itemData[1] = this.epcData[6] = (byte)((itemRefNum >> 2) & 0xff);
            itemData[2] = this.epcData[7] = (byte)(itemRefNum << 6);

            // serial number (11-20 digits, also assigned by the vendor to a specific item) (we're using 5 bytes)
            var serialNum = long.Parse(sgtin.Substring(15));
            // Only 6 serial bits fit into byte 7; a serial of 2^38 or more loses its upper bits.
            this.epcData[7] |= (byte)(serialNum >> 32);
            serialNum &= 4294967295; // clear the first 6 bits

            for (var i = 0; i < 4; i++)
            {
                this.epcData[8 + i] = (byte)((serialNum >> (24 - (8 * i))) & 0xff);
            }
        }

        /// <summary>
        /// Partition 4: 8-digit prefix in 27 bits; the shifts place 3, 8, 8, 8 bits, then 1 into
        /// byte 5's top bit.
        /// </summary>
        public void epcEncoder8(string sgtin)
        {
            this.partition = 4;

            this.epcData = new byte[12];

            // SGTIN-96 header
            this.epcData[0] = 0x30;
            // shift the partition value two bits to the left.
            this.epcData[1] = (byte)(this.partition << 2);

            var gcpFirst = long.Parse(sgtin.Substring(0, 8)); // company prefix (8.digits)
            gcpFirst &= 268435455; // just the first 28 bits (8 digits)
            this.epcData[1] |= (byte)(gcpFirst >> 25);  // bit shift right to get the last three of the 28... rt...

            // 3 bytes, shifted appropriately
            for (var i = 0; i < 3; i++)
            {
                this.epcData[2 + i] = (byte)((gcpFirst >> ((8 * (2 - i)) + 1)) & 0xff);
            }

            this.epcData[5] = (byte)(gcpFirst << 7);

            // item (5 digits)
            var itemRefNum = int.Parse(sgtin.Substring(9, 5));
            // The shifts assume a 14-bit item field although partition 4 has 17 bits, so the bits
            // carried here are fixed by this layout.
            this.epcData[5] |= (byte)(itemRefNum >> 10);
            this.epcData[6] = (byte)((itemRefNum >> 2) & 0xff);
            this.epcData[7] = (byte)(itemRefNum << 6);

            // serial number (11-20 digits, also assigned by the vendor to a specific item) (we're using 5 bytes)
            var serialNum = long.Parse(sgtin.Substring(15));

            this.epcData[7] |= (byte)(serialNum >> 32);
            serialNum &= 4294967295; // clear the first 6 bits

            for (var i = 0; i < 4; i++)
            {
                this.epcData[8 + i] = (byte)((serialNum >> (24 - (8 * i))) & 0xff);
            }
        }


        /// <summary>
        /// Partition 5: 7-digit prefix in 24 bits and 6-digit item reference in 20 bits.
        /// </summary>
        public void epcEncoder7(string sgtin)
        {
            this.partition = 5;

            this.epcData = new byte[12];

            // SGTIN-96 header
            this.epcData[0] = 0x30;
            // shift the partition value two bits to the left.
            this.epcData[1] = (byte)(this.partition << 2);

            var gcpFirst = long.Parse(sgtin.Substring(0, 7)); // company prefix (7 digits)
            gcpFirst &= 16777215; // just the first 24 bits (7 digits)

            this.epcData[1] |= (byte)(gcpFirst >> 22);  // top 2 bits shifted rt...

            // 2 bytes, shifted appropriately
            for (var i = 0; i < 2; i++)
            {
                this.epcData[2 + i] = (byte)((gcpFirst >> ((8 * (1 - i)) + 6)) & 0xff);
            }

            this.epcData[4] = (byte)(gcpFirst << 2);


            // item (6 digits)
            var itemRefNum = int.Parse(sgtin.Substring(8, 6));
            // The item's top 2 bits join the low end of byte 4 after the prefix's last 6 bits.
            this.epcData[4] |= (byte)((itemRefNum >> 18) & 0xff);
            this.epcData[5] = (byte)((itemRefNum >> 10) & 0xff);
            this.epcData[6] = (byte)((itemRefNum >> 2) & 0xff);
            this.epcData[7] = (byte)(itemRefNum << 6);

            // serial number (11-20 digits, also assigned by the vendor to a specific item) (we're using 5 bytes)
            var serialNum = long.Parse(sgtin.Substring(15));

            this.epcData[7] |= (byte)(serialNum >> 32);
            serialNum &= 4294967295; // clear the first 6 bits

            for (var i = 0; i < 4; i++)
            {
                this.epcData[8 + i] = (byte)((serialNum >> (24 - (8 * i))) & 0xff);
            }
        }

        public byte[] epcData { get; set; }
    }
}
