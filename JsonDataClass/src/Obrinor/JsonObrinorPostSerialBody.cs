/*
 * Pairs UserId with SerialList, whose serials are ints rather than strings.
 */
using System.Collections.Generic;

namespace JsonDataClass.Obrinor
{
    public class JsonObrinorPostSerialBody
    {
        public List<int> SerialList { get; set; }
        public int UserId { get; set; }
    }
}
