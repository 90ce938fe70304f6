/*
 * List of customer details with a success flag, and the list starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonCustomerDetailResponse
    {
        public List<JsonCustomerDetail> CustomerDetailList { get; set; }
        public bool Success { get; set; }
    }
}
