/*
 * Carries an order reference and the serials to unpick from it; the list starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class UnpickSerialFormat
    {
        public string RefNo { get; set; }
        public List<UnpickSerialUnpickSerialFormat> UnpickSerialList { get; set; }
    }
}
