/*
 * Serial ids grouped under one warehouse id. SerialIdList starts as an empty list.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonWarehouseSerial
    {
        public List<ulong> SerialIdList { get; set; } = new List<ulong>();
        public int WarehouseId { get; set; }
    }
}
