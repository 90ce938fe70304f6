/*
 * Outbound delivery for a Dorvanix DC, with DO number, storer key, external PO key and carton
 * lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.DC
{
    public class DorvanixDcOutboundJson
    {
        public List<DorvanixDcOutboundDetailJson> Details { get; set; }
        public string DONumber { get; set; }
        public string ExternPOKey { get; set; }
        public string StorerKey { get; set; }
    }
}
