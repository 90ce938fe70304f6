/*
 * Carries issuance shipping fields: container, seal, inner seal and vehicle numbers, and an export
 * flag.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListIssuanceDetail
    {
        public string ContainerNo { get; set; }
        public string InnerSealNo { get; set; }
        public bool IsExport { get; set; }
        public string SealNo { get; set; }
        public string VehicleNo { get; set; }
    }
}
