/*
 * One label print job: a connection address and port or a USB flag, darkness and delay settings,
 * print code, item and serial data, EPC, barcode and a list of serials to print.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemPrint
    {
        public string Address { get; set; }
        public string Barcode { get; set; }
        public string Code { get; set; }
        public int Darkness { get; set; }
        public string Description { get; set; }
        public string EPC { get; set; }
        public bool IsPallet { get; set; }
        public bool IsPrinted { get; set; }
        public bool IsUSB { get; set; }
        public string ItemCode { get; set; }
        public int Port { get; set; }
        public string PrintCode { get; set; }
        public int PrintingDelayMs { get; set; }
        public List<JsonItemSerial> PrintList { get; set; }
        public string SerialNo { get; set; }
    }
}
