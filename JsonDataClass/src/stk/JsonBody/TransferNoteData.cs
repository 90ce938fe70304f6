/*
 * Batch of transfer notes with a lastTimestamp string. Each nested TransferNote has a long Id and
 * TransferItem lines, and each line has its own long Id, ItemCode, Uom and decimal EnterQuantity.
 */
using System.Collections.Generic;

namespace JsonDataClass.stk.JsonBody
{
    public class TransferNoteData
    {
        public List<TransferNote> TransferNotes { get; set; }
        public string lastTimestamp { get; set; }

        public class TransferNote
        {
            public long Id { get; set; }
            public List<TransferItem> TransferItems { get; set; }
        }

        public class TransferItem
        {
            public long Id { get; set; }
            public string ItemCode { get; set; }
            public string Uom { get; set; }
            public decimal EnterQuantity { get; set; }
        }
    }
}
