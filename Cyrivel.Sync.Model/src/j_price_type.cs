using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Price type of a company in one currency; warehouses are mapped to the types they use.
    /// </summary>
    public class j_price_type
    {
        public j_price_type()
        {
        }

        public int PriceTypeId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public int CurrencyId { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
