using System.ComponentModel;

namespace JsonDataClass
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting or reordering shifts
    /// every later number. The order differs from ControllerType (TransferApi is 13 here, 23
    /// there), so convert between the two by name, never by cast.
    /// </summary>
    public enum ActionType
    {
        [Description]
        AutoMarkSoldApi,
        ReceivingApi,
        PickingApi,
        PackingApi,
        LoanReturnApi,
        MergeSplitApi,
        DisposalApi,
        StockTakeApi,
        PutawayApi,
        IssuanceApi,
        PalletApi,
        PairingApi,
        FreePairingApi,
        TransferApi,
        MarkSoldApi,
        SalesReturnApi,
        DataApi,
        CsrPcrApi,
        ChargeOutApi,
        GenerateApi,
        ReceivingPutawayApi,
        TransferPutawayApi,
        InventoryApi,
        TransferPickingApi,
        AdHocPairingApi,
        OrderIntegrationApi,
        /// <summary>
        /// ControllerType has no member of this name, so a name-based lookup into ControllerType
        /// fails for this value.
        /// </summary>
        MovemementSTApi,
        BinSTApi,
        FullSTApi,
        SkuSTApi,
        MergeApi,
        SplitApi,
        SplitPairingApi,
        SoldApi,
        MovementSTApi,
        MarkReturnApi,
        MigrationApi,
        EnableMLB,
        EnableMLBReceiving,
        EnableIxrovelReceiving,
        EnableVSReceiving,
        AmendmentApi,
        ContainerAmendmentApi,
        SkuSearchApi,
        RegisterApi,
        TagConvertApi,
        GS1PairingApi,
        VendorReturnApi,
        LocalSyncApi,
        SubWhTransferApi,
        ReturnReceivingApi,
        CrossWarehouseMigrationApi,
        ContainerMigrationApi,
        ECOMSalesReturnApi,
        STOIssuanceApi,
        WHRPOIssuanceApi,
        ECOMIssuanceApi,
        RDOIssuanceApi,
        GIIssuanceApi,
        OutletRPOIssuanceApi,
        STOAmendApi,
        ECOMAmendApi,
        WHRPOAmendApi,
        RDOAmendApi,
        GIAmendApi,
        OutletRPOAmendApi,
        ReceivingAmendApi,
        PosReceivingApi,
        TransferPairingApi,
        RfidQueryApi

    }
}
