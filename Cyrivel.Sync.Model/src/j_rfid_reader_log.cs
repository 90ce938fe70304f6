using System;
using System.Linq;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Event or error log from an RFID reader, kept until marked resolved.
    /// </summary>
    public class j_rfid_reader_log
    {

        public long RfidReaderLogId { get; set; }
        public int RfidReaderId { get; set; }              //RFID device Code is int FK to id of reader
        public string ErrorCode { get; set; }              //ErrorCode from reader if any
        public string ErrorMessage { get; set; }           //ErrorMessage from reader device mapping with Error Code
        public string Identifier { get; set; }             //if Error code is S06 => know which port cause the problem (ident)
        /// <summary>
        /// Uses the reader's clock, which can differ from the server's time.
        /// </summary>
        public DateTime LogTime { get; set; }              //Time match to reader
        public string Severity { get; set; }               //Low or High to be identify need or not need to care
        public bool IsResolved { get; set; }               //Yes or No
        public string Optional { get; set; }               //x => reserved for future implmentation
        /// <summary>
        /// Null while IsResolved is false.
        /// </summary>
        public DateTime? ResolvedTime { get; set; }

        public j_rfid_reader_log()
        {
        }
    }

}
