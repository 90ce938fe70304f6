using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonCustomerDetailResponse
    {
        public List<string> CustomerDetailList { get; set; }
        public bool Success { get; set; }
    }
}
