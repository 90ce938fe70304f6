using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Returns Orders, which starts as an empty list, and Details, which stays null until assigned,
    /// together with Success and Message.
    /// </summary>
    public class JsonReceivingListing
    {
        public List<ReceivingDetailViewFormat> Details { get; set; }
        public string Message { get; set; }
        public List<ReceivingViewFormat> Orders { get; set; } = new List<ReceivingViewFormat>();
        public bool Success { get; set; }
    }
}
