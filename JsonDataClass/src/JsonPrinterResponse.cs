/*
 * Returns Success, a Message and a list of printers, which is null until set.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonPrinterResponse
    {
        public string Message { get; set; }
        public List<JsonPrinter> Printers { get; set; }
        public bool Success { get; set; }
    }
}
