namespace JsonDataClass.Standard
{
    public class AnalyticDto
    {
        public string Code { get; set; }
        public AnalyticDtoData Data { get; set; }
        public int Day { get; set; }
        public int Id { get; set; }
        public int Month { get; set; }
        public string Type { get; set; }
        public int WarehouseId { get; set; }
        public int Year { get; set; }
    }
}
