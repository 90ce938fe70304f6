/*
 * Inventory reply with code and message strings, plus per-store SKU inventory rows in Data.
 */
using System.Collections.Generic;

namespace JsonDataClass.DSR
{
    public class DSRDataRespJson
    {
        public string code { get; set; }
        public List<DataResp> Data { get; set; }
        public string msg { get; set; }
    }
}
