/*
 * Carries a list of serial strings for one entity and warehouse code.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class SerialUpdateFormat
    {
        public string EntityCode { get; set; }
        public List<string> Serials { get; set; }
        public string WarehouseCode { get; set; }
    }
}
