/*
 * Has the same result shape but no article. Each row is a RespFormatWithCartonId, so it also
 * carries a carton id.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixRespSerialWithoutArticleJson
    {
        public List<RespFormatWithCartonId> details { get; set; }
        public string message { get; set; }
        public bool success { get; set; }
    }
}
