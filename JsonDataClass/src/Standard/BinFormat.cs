/*
 * Bin record keyed by Code and placed by Entity, Warehouse and Zone, with NewCode, description,
 * active flag and a StagingType value.
 */
namespace JsonDataClass.Standard
{
    public class BinFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public string Entity { get; set; }
        public bool IsActive { get; set; }
        public string NewCode { get; set; }
        public StagingType Staging { get; set; }
        public string Warehouse { get; set; }
        public string Zone { get; set; }
    }
}
