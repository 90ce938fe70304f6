/*
 * Wraps receiving update orders in an Orders list, matching JsonReceivingDetailsUpdate in shape.
 */
using System.Collections.Generic;

namespace JsonDataClass.Custom
{
    public class JsonReceivingUpdate
    {
        public List<JsonDataClass.Standard.ReceivingUpdateOrderFormat> Orders { get; set; }
    }
}
