/*
 * Keys for system settings, each numbered implicitly from 0 in declaration order. Members from
 * SystemLanguage through EnableAutoIssuance declare a DefaultValue; every member from
 * BIN_SUGGESTION_PUTAWAY to the end declares none, so a reader that fetches the attribute must
 * handle its absence. Several later keys resemble earlier ones in meaning or spelling but are
 * separate members with separate numbers, so the two sets never alias each other. Inserting a
 * member anywhere but the end shifts the number of every member after it.
 */
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace JsonDataClass
{
    /// <summary>
    /// Each member is a setting key, and DefaultValue holds its default. That default is a string,
    /// bool or int depending on the member, so readers must convert the attribute's object Value to
    /// the type they expect. ObsoleteSystemParameter refers to these members by name, so a rename
    /// breaks that mapping.
    /// </summary>
    public enum SystemParameter
    {
        /// <summary>
        /// SystemLanguage has value 0, so default(SystemParameter) and an unset field read as this
        /// key; its default is the culture tag en-GB as a string.
        /// </summary>
        [DefaultValue("en-GB")]
        SystemLanguage,
        [DefaultValue(false)]
        HideWarehouseInventoryPalletTab,
        [DefaultValue(true)]
        ShowSearch,
        [DefaultValue(false)]
        EnableReprintCompleted,
        [DefaultValue(false)]
        Enable_POC_Posting,
        [DefaultValue(false)]
        ShowUserGuide,
        [DefaultValue(false)]
        GlobalSearchSelectList,
        [DefaultValue(false)]
        EnableSphinx,
        [DefaultValue(false)]
        NewSystemMessageDesign,
        [DefaultValue(true)]
        EnableSameUserLogin,
        /// <summary>
        /// The limit flag defaults to false and MaxUserConnection to the int 9999; each is a
        /// separate key with its own default.
        /// </summary>
        [DefaultValue(false)]
        EnableUserConnectionLimit,
        [DefaultValue(9999)]
        MaxUserConnection,
        /// <summary>
        /// 120 minutes is two hours.
        /// </summary>
        [DefaultValue(120)]
        ReplenishmentAlertIntervalMinutes,
        [DefaultValue("")]
        BackendEndpoint,
        [DefaultValue(false)]
        EnableNotification,
        /// <summary>
        /// 600 seconds is ten minutes.
        /// </summary>
        [DefaultValue(600)]
        RfidOfflineBufferSeconds,
        /// <summary>
        /// Prefix and Format members come in pairs per document type. DisposalPrefix and
        /// StockCountPrefix have no Format member of their own.
        /// </summary>
        [DefaultValue("RCV")]
        ReceivingPrefix,
        /// <summary>
        /// Every Format member that declares a default uses the same pattern string, yyyyMMcccc,
        /// each on its own key, so changing one default leaves the others as they are.
        /// </summary>
        [DefaultValue("yyyyMMcccc")]
        ReceivingFormat,
        /// <summary>
        /// An int default of 0; GarvoniaCustomLabelRunningNo also defaults to 0 as a separate key.
        /// </summary>
        [DefaultValue(0)]
        ReceivingLabelRunningNo,
        /// <summary>
        /// Four upload flags, one each for receiving, orders, picking orders and transfer orders,
        /// all default to true.
        /// </summary>
        [DefaultValue(true)]
        IsReceivingUploadGroupSameSku,
        [DefaultValue(true)]
        IsOrderUploadGroupSameSku,
        [DefaultValue(true)]
        IsPickingOrderUploadGroupSameSku,
        [DefaultValue(true)]
        IsTransferOrderUploadGroupSameSku,
        [DefaultValue("ORD")]
        OrderPrefix,
        [DefaultValue("yyyyMMcccc")]
        OrderFormat,
        /// <summary>
        /// Cancel thresholds default to 3 for orders but -1 for delivery orders, adjustments,
        /// disposals and write-offs, so readers must accept a negative value.
        /// </summary>
        [DefaultValue(3)]
        OrderCancelThresholdDays,
        [DefaultValue("PCK")]
        PickingPrefix,
        [DefaultValue("yyyyMMcccc")]
        PickingFormat,
        [DefaultValue("WPCK")]
        WavePickingPrefix,
        [DefaultValue("yyyyMMcccc")]
        WavePickingFormat,
        /// <summary>
        /// EnableWavePicking comes after the wave picking prefix and format and defaults to false,
        /// while those two keys still carry their own defaults.
        /// </summary>
        [DefaultValue(false)]
        EnableWavePicking,
        [DefaultValue("DO")]
        DeliveryOrderPrefix,
        [DefaultValue("yyyyMMcccc")]
        DeliveryOrderFormat,
        [DefaultValue(-1)]
        DeliveryOrderCancelThresholdDays,
        /// <summary>
        /// Prefix defaults range from one character (L) to four (WPCK, WORD), so code that builds
        /// or splits document numbers cannot assume a fixed prefix length.
        /// </summary>
        [DefaultValue("L")]
        LoanPrefix,
        [DefaultValue("yyyyMMcccc")]
        LoanFormat,
        [DefaultValue("WORD")]
        WarehouseOrderPrefix,
        [DefaultValue("yyyyMMcccc")]
        WarehouseOrderFormat,
        /// <summary>
        /// Same default "WPCK" as WavePickingPrefix, so the prefix alone does not tell these two
        /// document kinds apart.
        /// </summary>
        [DefaultValue("WPCK")]
        WarehousePickingPrefix,
        [DefaultValue("yyyyMMcccc")]
        WarehousePickingFormat,
        /// <summary>
        /// Three inter-warehouse flags, for issuance, receiving and cancelling issuance, all
        /// default to true.
        /// </summary>
        [DefaultValue(true)]
        EnableInterWarehouseIssuance,
        [DefaultValue(true)]
        EnableInterWarehouseReceiving,
        [DefaultValue(true)]
        EnableCancelInterWarehouseIssuance,
        [DefaultValue("ADJ")]
        AdjustmentPrefix,
        [DefaultValue("yyyyMMcccc")]
        AdjustmentFormat,
        [DefaultValue(-1)]
        AdjustmentCancelThresholdDays,
        [DefaultValue("DP")]
        DisposalPrefix,
        [DefaultValue(-1)]
        DisposalCancelThresholdDays,
        [DefaultValue("WRO")]
        WriteOffPrefix,
        [DefaultValue(-1)]
        WriteOffCancelThresholdDays,
        [DefaultValue("DCP")]
        DiscrepancyPrefix,
        /// <summary>
        /// The Format key paired with DiscrepancyPrefix is named DiscreapncyFormat, and name-based
        /// lookups such as Enum.Parse must use that exact spelling.
        /// </summary>
        [DefaultValue("yyyyMMcccc")]
        DiscreapncyFormat,
        [DefaultValue("STK")]
        StockCountPrefix,
        /// <summary>
        /// Two user management flags, for the create button and the upload tab, both default to
        /// false.
        /// </summary>
        [DefaultValue(false)]
        EnableCreateNewUserButton,
        [DefaultValue(false)]
        EnableUploadNewUserTab,
        /// <summary>
        /// The default is a string, not a bool, despite the Enable name; read it as text.
        /// </summary>
        [DefaultValue("")]
        EnableCustomDashboard,
        /// <summary>
        /// DashboardType is a string key with the default Standard, held as text rather than as an
        /// enum value.
        /// </summary>
        [DefaultValue("Standard")]
        DashboardType,
        /// <summary>
        /// The four KPI hour keys, for receiving, putaway, picking and issuance, each default to
        /// the int 2.
        /// </summary>
        [DefaultValue(2)]
        ReceivingKPIHours,
        [DefaultValue(2)]
        PutawayKPIHours,
        [DefaultValue(2)]
        PickingKPIHours,
        [DefaultValue(2)]
        IssuanceKPIHours,
        /// <summary>
        /// With the defaults 80 and 20, the span between the red and green thresholds is 20 to 80
        /// percent.
        /// </summary>
        [DefaultValue(80)]
        ReplenishmentGreenPercent,
        [DefaultValue(20)]
        ReplenishmentRedPercent,
        /// <summary>
        /// 180 days is about six months.
        /// </summary>
        [DefaultValue(180)]
        StockAgingThresholdDays,
        /// <summary>
        /// 72 hours is three days.
        /// </summary>
        [DefaultValue(72)]
        OrderLeadTimeHours,
        [DefaultValue(2)]
        SOLSANODefaultLabelPrintCount,
        /// <summary>
        /// The Garvonia flag defaults to false; its two int keys after it default to 0 and 30 on
        /// their own attributes.
        /// </summary>
        [DefaultValue(false)]
        Enable_Garvonia_Integration,
        [DefaultValue(0)]
        GarvoniaCustomLabelRunningNo,
        /// <summary>
        /// GarvoniaWOApiRetryCount defaults to 30, while the general IntegrationRetryAttempt
        /// defaults to 1; they are separate keys.
        /// </summary>
        [DefaultValue(30)]
        GarvoniaWOApiRetryCount,
        [DefaultValue(false)]
        Enable_Ocean_Integration,
        [DefaultValue("INV")]
        DeliveryOrderInvoicePrefix,
        /// <summary>
        /// IsPelvilix defaults to false; the three Pelvilix document type keys after it default to
        /// short lowercase strings.
        /// </summary>
        [DefaultValue(false)]
        IsPelvilix,
        [DefaultValue("po")]
        PelvilixNormalReceivingDocType,
        [DefaultValue("dodn")]
        PelvilixTransferReceivingDocType,
        [DefaultValue("pp")]
        PelvilixPickPackDocType,
        [DefaultValue(true)]
        EnableEditRepostQty,
        [DefaultValue(1)]
        IntegrationRetryAttempt,
        /// <summary>
        /// Together with IntegrationRetryAttempt and IntegrationTimeOutMS, the defaults are 1
        /// attempt, a 0 ms delay and a 0 ms timeout.
        /// </summary>
        [DefaultValue(0)]
        IntegrationRetryDelayMS,
        [DefaultValue(0)]
        IntegrationTimeOutMS,
        [DefaultValue("")]
        OAuth2TokenResponse,
        /// <summary>
        /// The default is the string 4205, not an int, so it must be read as text.
        /// </summary>
        [DefaultValue("4205")]
        DorvanixSelmedorWHCode,
        /// <summary>
        /// 60 minutes is one hour.
        /// </summary>
        [DefaultValue(60)]
        WarehouseSyncBufferMinutes,
        /// <summary>
        /// Valrito keys from here to ValritoLastPartId all default to strings, so each reads as
        /// text; the later Integration_Valrito_ keys are separate members with no default.
        /// </summary>
        [DefaultValue("")]
        ValritoMonitorSessionId,
        [DefaultValue("")]
        ValritoSupplierId,
        [DefaultValue("")]
        ValritoPurchaseOrderType,
        [DefaultValue("")]
        ValritoOrderRowType,
        [DefaultValue("")]
        ValritoCustomerOrderTypeId,
        [DefaultValue("")]
        ValritoLastPartId,

        [DefaultValue("QCO")]
        PelvaToQCOrderPrefix,

        /// <summary>
        /// RennotraUserLimit defaults to the int 0, a separate key from MaxUserConnection, which
        /// defaults to 9999.
        /// </summary>
        [DefaultValue(0)]
        RennotraUserLimit,
        [DefaultValue("MP")]
        MigrationPrefix,

        [DefaultValue("")]
        ApsErpSessionId,
        [DefaultValue(false)]
        EnableExcessPicking,

        /// <summary>
        /// IsLannedor defaults to false; the Lannedor keys after it and the three LastGet timestamp
        /// keys default to strings rather than DateTime or int values, so readers parse them.
        /// </summary>
        [DefaultValue(false)]
        IsLannedor,
        [DefaultValue("")]
        LannedorMonitorSessionId,
        [DefaultValue("")]
        LannedorLastEntityChangeLogId,
        [DefaultValue("")]
        LannedorLastPartId,
        [DefaultValue("")]
        LastGetPoTimeStamp,
        [DefaultValue("")]
        LastGetTnTimeStamp,
        [DefaultValue("")]
        LastGetSkuTimeStamp,
        /// <summary>
        /// IsBinSuggestionPutaway and EnableCartonPairing are distinct from BIN_SUGGESTION_PUTAWAY
        /// and ENABLE_CARTON_PAIRING further down, which have no default.
        /// </summary>
        [DefaultValue(false)]
        IsBinSuggestionPutaway,
        [DefaultValue(false)]
        EnableCartonPairing,
        [DefaultValue(false)]
        EnableOutgoingInvInfoView,
        [DefaultValue(false)]
        EnableIncomingInvInfoView,
        [DefaultValue(false)]
        EnableSupplierSerialNo,
        [DefaultValue(false)]
        EnableRegradedSerialNo,
        [DefaultValue(false)]
        EnableRegradedItemMasterId,
        [DefaultValue(true)]
        AllowEdit,
        /// <summary>
        /// The four receiving page keys, for the generate tab and the create, upload and receiving
        /// buttons, all default to true.
        /// </summary>
        [DefaultValue(true)]
        EnableReceivingGenerateTab,
        [DefaultValue(true)]
        EnableReceivingCreateButton,
        [DefaultValue(true)]
        EnableReceivingUploadButton,
        [DefaultValue(true)]
        EnableReceivingReceivingButton,
        [DefaultValue(true)]
        NotRennotraHomeDashboard,
        [DefaultValue(false)]
        EnableUploadLineNumber,
        /// <summary>
        /// EnableOrderSumDuplicateSKU defaults to false, while IsOrderUploadGroupSameSku defaults
        /// to true; the two are separate keys.
        /// </summary>
        [DefaultValue(false)]
        EnableOrderSumDuplicateSKU,
        [DefaultValue(false)]
        EnableAutoIssuance,
        /// <summary>
        /// BIN_SUGGESTION_PUTAWAY is the first member with no DefaultValue attribute; a lookup of
        /// that attribute on this or any later member returns null.
        /// </summary>
        BIN_SUGGESTION_PUTAWAY,
        CLOUD_CREDENTIAL_KEY,
        CLOUD_EXPIRY_TIME,
        CultureCode,
        CultureInfoAppWide,
        CurrentSystemURL,
        DELIVERYORDER_ORDERNO_PREFIX,
        DELIVERY_PREFIX_REF_NO,
        DELIVERY_SUFFIX_REF_NO,
        DORVANIX_Store_ID,
        DO_DOC_CODE,
        DefaultHomePage,
        DefaultLanguage,
        DeliveryOrderCode,
        DeliveryOrderNoFormat,
        DisableMultipleUserLogin,
        Disposal_Doc_Prefix,
        DocNoDateFormat,
        DocNoPickingPrefix,
        DocNoPurchaseOrderDateFormat,
        DocNoPurchaseOrderPrefix,
        DocNoSoDateFormat,
        DocNoSoPrefix,
        DocumentRefNoDisposalPrefix,
        ENABLE_CARTON_PAIRING,
        ENABLE_LANNEDOR_VALIDATION,
        EZLINK_INTEGRATION_ENABLED_PORTALS,
        EmailRfidOffline,
        EnableAPIIntegration,
        EnableAcuman,
        EnableAutoStockAdjustment,
        EnableCarton,
        EnableCloseRcvToRecvdQty,
        EnableDowntimeNotification,
        EnableGuardianIntegration,
        EnableIntegrationDirectAPI,
        EnableIntegrationLannedorMonitorERP,
        EnableLannedor,
        EnableMaxUserConnection,
        EnableModernMessage,
        EnablePocApi,
        EnableProductBarcodeParsing,
        EnableReceivingv2,
        EnableSupportSystem,
        GatePassNoFormat,
        GlobalSetting,
        IISSessionLimit,
        Integration_Valrito_PurchaseOrderRowType_Key,
        Integration_Valrito_PurchaseOrderType_Key,
        Integration_Valrito_Supplier_Key,
        IsPOCRennotra,
        ItemDelimiter,
        LANNEDOR_API_INTEGRATION,
        Language,
        LannedorIntegration,
        OCEAN_API_INTEGRATION,
        ODOO_Integration_Inbound,
        OceanIntegration,
        OrderCounter,
        OrderNumMask,
        OrderNumPrefix,
        OrderReceivingPrefix,
        PICKINGORDER_ORDERNO_PREFIX,
        PUTAWAY_DOC_CODE,
        PickingCounter,
        PickingDocumentPrefix,
        PickingDocumentRunningNoFormat,
        PickingOrderCode,
        PickingOrderNoFormat,
        PushOcean,
        PushOceanPharos,
        RFIDWatchdogDuration,
        RetailGlobalSearchSelectList,
        RetailShowUserGuide,
        /// <summary>
        /// RfidOfflineTimerInSecond is separate from RfidOfflineBufferSeconds, which has the 600
        /// second default; this one has none.
        /// </summary>
        RfidOfflineTimerInSecond,
        SHIPMENT_ORDERNO_PREFIX,
        SI_DOC_CODE,
        SP_BaseUrl,
        STK_API_ConsumerAccess_StartTimeStamp,
        SYSTEM_CULTURE_INFO,
        SYSTEM_PICKING_EXCESS,
        SalesOrderNumberFormat,
        ShipmentOrderCode,
        ShowSearchField,
        SmartHubIntegration,
        Smart_B2B_Integration,
        Smart_B2B_Integration_v2,
        Smart_Ocean_Integration_v3,
        SyncDowntimeThresholdMinute,
        SyncStkXilnexLastPoDate,
        SyncStkXilnexLastSkuDate,
        SyncStkXilnexLastTnDate,
        USE_SERIAL_LEVEL_RCV,
        UseLocationGroup,
        ValritoMonitorErpApiIssuance_OrderTypeID,
        WHMS_CYDENIA_INTEGRATION,
        WHMS_SMARTAPI_INTEGRATION,
        WMS_API_INTEGRATION,
        Warehouse_WarehouseCode,
        /// <summary>The company's current transaction date (DateTimeValue); today when not set.</summary>
        CurrentTransactionDate
    }
}
