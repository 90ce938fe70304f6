/*
 * Names system settings as an enum. Each member carries a System.ComponentModel DefaultValue
 * attribute holding a string that differs from the member name, and code can reach that string by
 * reflection on the member's field. No member sets a number, so values run from 0 in declaration
 * order up to 26 for IntegrationRetryDelay.
 */
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace JsonDataClass
{
    /// <summary>
    /// Adding a member anywhere but the end shifts the integer of every member after it, which
    /// matters wherever these values are stored or compared as numbers.
    /// </summary>
    public enum ObsoleteSystemParameter
    {
        /// <summary>
        /// Renaming a member leaves its attribute string unchanged, and editing the string leaves
        /// the member's name and value unchanged; nothing here links the two beyond placement.
        /// </summary>
        [DefaultValue("OrderCancelThresholdDays")]
        OrderCancelThreshold,
        [DefaultValue("DeliveryOrderCancelThresholdDays")]
        DeliveryOrderCancelThreshold,
        [DefaultValue("AdjustmentCancelThresholdDays")]
        AdjustmentCancelThreshold,
        [DefaultValue("DisposalCancelThresholdDays")]
        DisposalCancelThreshold,
        [DefaultValue("WriteOffCancelThresholdDays")]
        WriteOffCancelThreshold,
        [DefaultValue("EnableCancelInterWarehouseIssuance")]
        EnableCancelIssuance,
        [DefaultValue("ReplenishmentAlertIntervalMinutes")]
        ReplenishmentAlert,
        [DefaultValue("HideWarehouseInventoryPalletTab")]
        hidepallettab,
        [DefaultValue("NotRennotraHomeDashboard")]
        NotRennotra,
        [DefaultValue("RennotraUserLimit")]
        UserLimit,
        [DefaultValue("SOLSANODefaultLabelPrintCount")]
        LabelPrint,
        [DefaultValue("EnableCustomDashboard")]
        CustomDashboard,
        [DefaultValue("ReceivingKPIHours")]
        ReceivingKPI,
        [DefaultValue("PutawayKPIHours")]
        PutawayKPI,
        [DefaultValue("PickingKPIHours")]
        PickingKPI,
        [DefaultValue("IssuanceKPIHours")]
        IssuanceKPI,
        [DefaultValue("ReplenishmentGreenPercent")]
        ReplenishmentGreen,
        [DefaultValue("ReplenishmentRedPercent")]
        ReplenishmentRed,
        [DefaultValue("GarvoniaCustomLabelRunningNo")]
        LabelRunningNo,
        [DefaultValue("PelvilixNormalReceivingDocType")]
        NormalReceiving,
        [DefaultValue("PelvilixTransferReceivingDocType")]
        TransferReceiving,
        [DefaultValue("PelvilixPickPackDocType")]
        PickPack,
        [DefaultValue("EnableEditRepostQty")]
        EnableEditRepostQty,
        [DefaultValue("DorvanixSelmedorWHCode")]
        SelmedorWHCode,
        [DefaultValue("ValritoMonitorSessionId")]
        MonitorSessionId,
        [DefaultValue("PelvaToQCOrderPrefix")]
        QualityControlOrderPrefix,
        [DefaultValue("IntegrationRetryDelayMS")]
        IntegrationRetryDelay
    }
}
