using System.ComponentModel;

namespace JsonDataClass
{
    /// <summary>
    /// Shares member names with ActionType but not their order. For example, ChargeOutApi is 5 here
    /// and 18 in ActionType, so map between them by name.
    /// </summary>
    public enum ControllerType
    {
        [Description("Auto Mark Sold API")]
        AutoMarkSoldApi,
        [Description("Receiving API")]
        ReceivingApi,
        [Description("Picking API")]
        PickingApi,
        [Description("Packing API")]
        PackingApi,
        [Description("Loan & Return API")]
        LoanReturnApi,
        [Description("Charge Out API")]
        ChargeOutApi,
        [Description("Merge & Split API")]
        MergeSplitApi,
        [Description("Disposal API")]
        DisposalApi,
        [Description("Stock Take API")]
        StockTakeApi,
        [Description("Putaway API")]
        PutawayApi,
        [Description("Issuance API")]
        IssuanceApi,
        [Description("Pallet API")]
        PalletApi,
        [Description("Pairing API")]
        PairingApi,
        [Description("Free Pairing API")]
        FreePairingApi,
        [Description("Transfer Picking API")]
        TransferPickingApi,
        [Description("Mark & Sold API")]
        MarkSoldApi,
        [Description("Sales & Return API")]
        SalesReturnApi,
        [Description("Data API")]
        DataApi,
        [Description("Csr Pcr API")]
        CsrPcrApi,
        [Description("Generate API")]
        GenerateApi,
        [Description("Receiving Putaway API")]
        ReceivingPutawayApi,
        [Description("Transfer Putaway API")]
        TransferPutawayApi,
        [Description("Inventory API")]
        InventoryApi,
        [Description("Transfer API")]
        TransferApi,
        [Description("AdHoc Pairing API")]
        AdHocPairingApi,
        [Description("Order Integration API")]
        OrderIntegrationApi,
        /// <summary>
        /// From here on, members carry no DescriptionAttribute. A description lookup finds no
        /// attribute for them, so display code needs a fallback such as the member name.
        /// </summary>
        MovementSTApi,
        BinSTApi,
        FullSTApi,
        SkuSTApi,
        MergeApi,
        SplitApi,
        SplitPairingApi,
        SoldApi,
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
        /// <summary>
        /// ECOMIssuanceApi comes before WHRPOIssuanceApi here, the reverse of ActionType. This is
        /// another reason not to cast one enum into the other.
        /// </summary>
        ECOMIssuanceApi,
        WHRPOIssuanceApi,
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
