/*
 * Serial lookup result for one article, holding a success flag, a message and RespFormat rows, all
 * under lowercase property names.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixRespSerialJson
    {
        public string article { get; set; }
        public List<RespFormat> details { get; set; }
        public string message { get; set; }
        public bool success { get; set; }
    }
}
