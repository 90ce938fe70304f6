using System.Collections.Generic;

namespace Cyrivel.Core.V2.Models
{
    /// <summary>
    /// The item serials of one item, in the given locations, that a register run hands to the
    /// inventory sync: what the sync engine is asked to take as the stock of that item there.
    /// </summary>
    public class WMSItemSerialListInfo
    {
        public List<string> LocationCodeList { get; set; }
        public List<string> ItemMasterCodeList { get; set; }
        public List<string> SerialList { get; set; }
        public int CompanyId { get; set; }
        public string UserCode { get; set; }
    }
}
