/*
 * Declares named value sets for transaction, document, order, grouping, reservation and
 * stock-count kinds. None of the members has an explicit number, so each member's underlying int
 * is its zero-based position in its own declaration.
 */
namespace JsonDataClass
{
    public enum ApiTransactionType
    {
        PostScanningAmendment,
        PostOutboundScanning,
        PostOutletGRN,
        PostOutletRDOGIRPO,
        PostInventoryContainerTransfer,
        CTRFR,
        SCANN
    }
    /// <summary>
    /// The values run Auto=0, Picking=1, Issuance=2, DO=3 and PO=4. Inserting a member before PO
    /// would shift PO to 5 and change what any stored number means.
    /// </summary>
    public enum DeliveryDocType
    {
        Auto,Picking,Issuance,
        DO,
        PO
    }

    public enum DocType
    {
        SIA,Normal,
        DN,
        ECOM,
        PO,
        RPO,
        STO
    }

    public enum GroupType
    {
        Group,SubGroup,SubSubGroup,
        Category,
        SubCategory,
        SubCategory2
    }

    /// <summary>
    /// ASN is 8 because it follows the eight names on the first line. ReceivingOrder and Receiving
    /// are separate members, with values 0 and 18.
    /// </summary>
    public enum OrderType
    {
        ReceivingOrder,DeliveryOrder,ReservationOrder,PickingOrder,MiscOrder,DisposalOrder,DiscrepancyOrder,AdjustmentOrder,
        ASN,
        Adjustment,
        Delivery,
        Discrepancy,
        Issuance,
        Miscellaneous,
        Order,
        Picking,
        PickingFromOrder,
        PurchaseOrder,
        Receiving,
        SAP,
        SO,
        Sales,
        Shipment
    }

    public enum PickingOrderDetailType
    {
        Update,Add,Delete,
        AddNew
    }

    public enum ReceivingDocType
    {
        Generate,Pairing,
        ADJ,
        ASN,
        Create,
        Cross_Docking,
        DN,
        GR,
        GRN,
        INTERNAL,
        NORMAL,
        PO,
        PUROrder,
        Purchase,
        Receiving,
        Return,
        Stock,
        TR,
        Transfer,
        TransferIn,
        TransferOrder
    }

    public enum ReservationOrderDetailType
    {
        Update,Add,Delete
    }

    public enum ReservationOrderType
    {
        Auto,Manual,
        DeliveryOrder,
        Order,
        PackOperationType,
        SOOrder,
        SaleOrder,
        SalesOrder,
        TransferOrder,
        pick,
        reserve
    }
    /// <summary>
    /// Blind is 7 and ByItem is 8. Appending after Zone, which is 16, keeps every existing number.
    /// </summary>
    public enum StockCountType
    {
        WholeWarehouse, SelectedBin,MovementTransaction, SelectedSKU,SelectedCategory,SelectedSubCategory,SelectedSubCategory2,Blind,
        ByItem,
        ByItemGroup,
        ByLocation,
        BySubGroup,
        BySubGroup2,
        ByVirtualZone,
        FULL,
        SKU,
        Zone
    }


}
