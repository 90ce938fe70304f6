namespace JsonDataClass.Standard
{
    public class AnalyticDtoData
    {
        public long? AdjustedInQty { get; set; }
        public long? AdjustedOutQty { get; set; }
        public string AverageInventory { get; set; }
        public AnalyticDtoDataBackorder Backorder { get; set; }
        public long? DisposedQty { get; set; }
        public AnalyticDtoDataFulfillment Fulfillment { get; set; }
        public AnalyticDtoDataIssuanceKpi IssuanceKpi { get; set; }
        public long? IssuedQty { get; set; }
        public long? MarkSoldQty { get; set; }
        public AnalyticDtoDataOrderCycleTime OrderCycleTime { get; set; }
        public int OrderQty { get; set; }
        public AnalyticDtoDataPickingKpi PickingKpi { get; set; }
        public AnalyticDtoDataPutawayKpi PutawayKpi { get; set; }
        public long? ReceivedQty { get; set; }
        public AnalyticDtoDataReceivingKpi ReceivingKpi { get; set; }
        public long? SalesReturnQty { get; set; }
        public long? TransferedQty { get; set; }
        public long? WrittenOffQty { get; set; }
    }
}
