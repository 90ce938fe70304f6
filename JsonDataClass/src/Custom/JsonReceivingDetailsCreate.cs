/*
 * Wraps receiving create orders in the Standard format inside an Orders list.
 */
using System.Collections.Generic;

namespace JsonDataClass.Custom
{
    public class JsonReceivingDetailsCreate
    {
        public List<JsonDataClass.Standard.ReceivingCreateOrderFormat> Orders { get; set; }
    }
}
