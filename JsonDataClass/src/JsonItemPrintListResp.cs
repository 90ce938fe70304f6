/*
 * Reply bundling print jobs with a template string, a message and a success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemPrintListResp
    {
        public List<JsonItemPrint> ItemPrintList { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
        public string Template { get; set; }
    }
}
