/*
 * Display form of a customer group: code, description and active flag, with created, updated and
 * deactivated user and date as strings.
 */
namespace JsonDataClass.Standard
{
    public class CustomerGroupsViewFormat
    {
        public string Code { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        public string DeactivatedBy { get; set; }
        public string DeactivatedDate { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public string UpdatedBy { get; set; }
        public string UpdatedDate { get; set; }
    }
}
