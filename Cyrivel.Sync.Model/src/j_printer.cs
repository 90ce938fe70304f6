using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Label printer of a company, reached over the network by address and port or over USB,
    /// with its darkness and the delay between labels.
    /// </summary>
    public class j_printer
    {
        public j_printer()
        {
        }

        public int PrinterId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public bool IsUSB { get; set; }
        public string Address { get; set; }
        public Nullable<int> Port { get; set; }
        public Nullable<int> Darkness { get; set; }
        public Nullable<int> PrintingDelayMs { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
