using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of ReceivingCreateOrderFormat entries; the list is null until assigned.
    /// </summary>
    public class JsonReceiving
    {
        public List<ReceivingCreateOrderFormat> Orders { get; set; }
    }
}
