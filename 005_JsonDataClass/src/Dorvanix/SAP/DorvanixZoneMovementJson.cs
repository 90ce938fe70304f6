namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixZoneMovementJson
    {
        public string FromZone { get; set; }
        public string OperatingSite { get; set; }
        public string ToZone { get; set; }
    }
}
