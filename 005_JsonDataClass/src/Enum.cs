namespace JsonDataClass
{
    public enum ApiTransactionType
    {
        /// <summary>
        /// Members take implicit values from zero in declaration order, so inserting or reordering
        /// shifts every later code shared between applications.
        /// </summary>
        PostScanningAmendment,
        PostOutboundScanning,
        PostOutletGRN,
        PostOutletRDOGIRPO,
        PostInventoryContainerTransfer
    }
    public enum DeliveryDocType
    {
        Auto,Picking,Issuance
    }

    public enum DocType
    {
        SIA,Normal
    }

    public enum GroupType
    {
        Group,SubGroup,SubSubGroup
    }

    public enum OrderType
    {
        /// <summary>
        /// Append new order kinds at the end; exchanged numeric codes depend on this position
        /// order.
        /// </summary>
        ReceivingOrder,DeliveryOrder,ReservationOrder,PickingOrder,MiscOrder,DisposalOrder,DiscrepancyOrder,AdjustmentOrder
    }

    public enum PickingOrderDetailType
    {
        Update,Add,Delete
    }

    public enum ReceivingDocType
    {
        Generate,Pairing
    }

    public enum ReservationOrderDetailType
    {
        Update,Add,Delete
    }

    public enum ReservationOrderType
    {
        Auto,Manual
    }
    public enum StockCountType
    {
        /// <summary>
        /// Default is WholeWarehouse because it is member zero.
        /// </summary>
        WholeWarehouse, SelectedBin,MovementTransaction, SelectedSKU,SelectedCategory,SelectedSubCategory,SelectedSubCategory2,Blind
    }


}
