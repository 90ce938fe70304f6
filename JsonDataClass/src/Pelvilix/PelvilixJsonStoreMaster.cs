/*
 * Store or location record: company, brand, entity, facility and location identifiers, three
 * delivery-address lines, contact fields, currency and price type.
 */
namespace JsonDataClass.Pelvilix
{
    public class PelvilixJsonStoreMaster
    {
        public string BrandId { get; set; }
        public string CompanyId { get; set; }
        public string Currency { get; set; }
        public string DeliveryAddress1 { get; set; }
        public string DeliveryAddress2 { get; set; }
        public string DeliveryAddress3 { get; set; }
        public string EmailAddress { get; set; }
        public string EntityID { get; set; }
        public string FacilityId { get; set; }
        public string LocationDesc { get; set; }
        public string LocationId { get; set; }
        public string LocTypeId { get; set; }
        public string PhoneNumber { get; set; }
        /// <summary>
        /// Plain text; PelvilixJsonPriceMaster rows carry a field with the same name.
        /// </summary>
        public string PriceType { get; set; }
    }
}
