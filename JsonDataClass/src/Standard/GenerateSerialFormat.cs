/*
 * Serials listed under a RefNo, each given as a GenerateSerialListingFormat.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class GenerateSerialFormat
    {
        public List<GenerateSerialListingFormat> GenerateSerialList { get; set; }
        public string RefNo { get; set; }
    }
}
