/*
 * Inbound goods receipt for a Dorvanix DC, with reference number, storer key, external PO and RDO
 * keys, and carton and EPC lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.DC
{
    public class DorvanixDcInboundJson
    {
        public string CyrivelReferenceNumber { get; set; }
        public List<GRNDetails> Details { get; set; }
        public string ExternPOKey { get; set; }
        public string ExternRDOKey { get; set; }
        public string StorerKey { get; set; }
    }
}
