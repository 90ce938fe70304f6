/*
 * Wraps receiving update orders in an Orders list, with the same shape as JsonReceivingUpdate.
 */
using System.Collections.Generic;

namespace JsonDataClass.Custom
{
    public class JsonReceivingDetailsUpdate
    {
        public List<JsonDataClass.Standard.ReceivingUpdateOrderFormat> Orders { get; set; }
    }
}
