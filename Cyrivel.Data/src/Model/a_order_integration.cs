namespace Cyrivel.Data.Model
{
    using System;

    /// <summary>
    /// An order waiting to be sent to the outside system: its reference number, the JSON body to send, and whether it still has to be rebuilt (ToBeUpdated) or has been sent (IsPosted).
    /// </summary>
    public class a_order_integration
    {
        public long OrderIntegrationId { get; set; }
        public int CompanyId { get; set; }
        public string RefNo { get; set; }
        public string JsonString { get; set; }
        public bool ToBeUpdated { get; set; }
        public bool IsPosted { get; set; }
    }
}
