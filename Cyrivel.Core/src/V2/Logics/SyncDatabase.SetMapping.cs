/*
 * Registers a Dapper Plus mapping for each data-model type on a context the caller passes in. Each
 * mapping names the property that holds the row's identity and sets KeepIdentity(true), so bulk
 * inserts through that context write the id the entity already holds instead of letting the
 * database generate one. The method keeps no state of its own, and everything it does lands in the
 * given context. It therefore has to run on that context before bulk operations on these types
 * rely on the identity settings.
 */
using Cyrivel.Data;
using Cyrivel.Data.Model;
using MySql.Data.MySqlClient;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabase
    {
        /// <summary>
        /// Each statement configures only its own entity type, so the blank-line groups below are
        /// just layout and have no effect on behaviour. A new model type can be added anywhere in
        /// the list, and a type left out gets none of this identity handling from this method.
        /// </summary>
        public static void SetMapping(DapperPlusContext context)
        {
            // Identity(x => x.CompanyId) tells Dapper Plus which property is the identity column.
            // KeepIdentity(true) makes a bulk insert send that property's current value instead of
            // leaving the column to the database. For example, an a_company with CompanyId 42 is
            // inserted as 42, whereas without the flag the database would assign its next
            // auto-increment value, say 7, and Dapper Plus would write 7 back into the entity.
            context.Entity<a_company>().Identity(x => x.CompanyId).KeepIdentity(true);
            context.Entity<a_system_layout>().Identity(x => x.SystemLayoutId).KeepIdentity(true);
            context.Entity<a_system_parameter>().Identity(x => x.SystemParameterId).KeepIdentity(true);
            context.Entity<a_calendar>().Identity(x => x.CalendarId).KeepIdentity(true);

            // Each base type and its _ext companion get separate mappings with separate identity
            // properties. Keeping the identity on one of them does not carry over to the other, so
            // both lines are needed.
            context.Entity<a_entity_group>().Identity(x => x.EntityGroupId).KeepIdentity(true);
            context.Entity<a_entity_group_ext>().Identity(x => x.EntityGroupExtId).KeepIdentity(true);
            context.Entity<a_entity>().Identity(x => x.EntityId).KeepIdentity(true);
            context.Entity<a_entity_ext>().Identity(x => x.EntityExtId).KeepIdentity(true);

            // Country and region rows keep the ids they already hold on insert. Any other row that
            // stores one of these ids then still points at the same record after a bulk insert.
            context.Entity<a_country>().Identity(x => x.CountryId).KeepIdentity(true);
            context.Entity<a_region>().Identity(x => x.RegionId).KeepIdentity(true);
            context.Entity<a_region_ext>().Identity(x => x.RegionExtId).KeepIdentity(true);

            // The identity property named in the lambda must be the one that matches the table's
            // identity column. The value in that property is what gets inserted, so a default 0
            // would be sent as written rather than replaced by a generated id.
            context.Entity<a_item_brand>().Identity(x => x.ItemBrandId).KeepIdentity(true);
            context.Entity<a_item_brand_ext>().Identity(x => x.ItemBrandExtId).KeepIdentity(true);
            context.Entity<a_item_color>().Identity(x => x.ItemColorId).KeepIdentity(true);
            context.Entity<a_custom_field>().Identity(x => x.CustomFieldId).KeepIdentity(true);
            context.Entity<a_custom_field_detail>().Identity(x => x.CustomFieldDetailId).KeepIdentity(true);

            // The same pattern continues for currency, condition and item grouping types. Every
            // line pairs Identity with KeepIdentity(true), with no exception in this method.
            context.Entity<a_company_ext>().Identity(x => x.CompanyExtId).KeepIdentity(true);
            context.Entity<a_currency>().Identity(x => x.CurrencyId).KeepIdentity(true);
            context.Entity<a_condition>().Identity(x => x.ConditionId).KeepIdentity(true);
            // The identity property here is TransferType rather than a name ending in Id. The
            // selector has to point at whatever property holds the identity, so renaming it in the
            // model means changing this lambda too.
            context.Entity<a_transfer_type>().Identity(x => x.TransferType).KeepIdentity(true);
            context.Entity<a_item_group>().Identity(x => x.ItemGroupId).KeepIdentity(true);
            context.Entity<a_item_group_ext>().Identity(x => x.ItemGroupExtId).KeepIdentity(true);
            context.Entity<a_item_size>().Identity(x => x.ItemSizeId).KeepIdentity(true);

            // Sub-group levels are mapped independently, each keeping its own identity value on
            // insert.
            context.Entity<a_item_sub_group>().Identity(x => x.ItemSubGroupId).KeepIdentity(true);
            context.Entity<a_item_sub_group2>().Identity(x => x.ItemSubGroup2Id).KeepIdentity(true);

            // Customer types follow the same rule, so a customer's extension and special-request
            // rows can be inserted with the ids they already carry.
            context.Entity<a_customer_group>().Identity(x => x.CustomerGroupId).KeepIdentity(true);
            context.Entity<a_customer>().Identity(x => x.CustomerId).KeepIdentity(true);
            context.Entity<a_customer_ext>().Identity(x => x.CustomerExtId).KeepIdentity(true);
            context.Entity<a_customer_special_request>().Identity(x => x.CustomerSpecialRequestId).KeepIdentity(true);

            // Warehouse, sub-warehouse and zone mappings keep their ids. Rows elsewhere that refer
            // to these ids keep matching after a bulk insert.
            context.Entity<a_warehouse>().Identity(x => x.WarehouseId).KeepIdentity(true);
            context.Entity<a_warehouse_ext>().Identity(x => x.WarehouseExtId).KeepIdentity(true);
            // This identity property is EntityMapId, which does not repeat the type's full name.
            // The selector must match the model as it stands.
            context.Entity<a_warehouse_entity_map>().Identity(x => x.EntityMapId).KeepIdentity(true);
            context.Entity<a_sub_warehouse>().Identity(x => x.SubWarehouseId).KeepIdentity(true);
            context.Entity<a_zone>().Identity(x => x.ZoneId).KeepIdentity(true);
            context.Entity<a_zone_ext>().Identity(x => x.ZoneExtId).KeepIdentity(true);

            // Vehicle and its extension keep their own identity values.
            context.Entity<a_vehicle>().Identity(x => x.VehicleId).KeepIdentity(true);
            context.Entity<a_vehicle_ext>().Identity(x => x.VehicleExtId).KeepIdentity(true);

            // Module, action, printer, price type, user and admin types all keep their ids on
            // insert. A user row inserted with its existing UserId keeps that id, so its session,
            // token, group-assign and warehouse-map rows, inserted the same way, can carry
            // matching ids.
            context.Entity<a_module>().Identity(x => x.ModuleId).KeepIdentity(true);
            context.Entity<a_action>().Identity(x => x.ActionId).KeepIdentity(true);
            context.Entity<a_printer>().Identity(x => x.PrinterId).KeepIdentity(true);
            context.Entity<a_printing_template>().Identity(x => x.PrintingTemplateId).KeepIdentity(true);
            context.Entity<a_price_type>().Identity(x => x.PriceTypeId).KeepIdentity(true);
            context.Entity<a_user_group>().Identity(x => x.UserGroupId).KeepIdentity(true);
            context.Entity<a_user>().Identity(x => x.UserId).KeepIdentity(true);
            context.Entity<a_user_action>().Identity(x => x.UserActionId).KeepIdentity(true);
            context.Entity<a_user_ext>().Identity(x => x.UserExtId).KeepIdentity(true);
            context.Entity<a_user_group_assign>().Identity(x => x.UserGroupAssignId).KeepIdentity(true);
            context.Entity<a_user_session>().Identity(x => x.UserSessionId).KeepIdentity(true);
            context.Entity<a_user_token>().Identity(x => x.UserTokenId).KeepIdentity(true);
            context.Entity<a_user_warehouse_map>().Identity(x => x.UserWarehouseMapId).KeepIdentity(true);
            context.Entity<a_system_admin>().Identity(x => x.SystemAdminId).KeepIdentity(true);

            // Vendor types keep their ids like the rest.
            context.Entity<a_vendor>().Identity(x => x.VendorId).KeepIdentity(true);
            context.Entity<a_vendor_ext>().Identity(x => x.VendorExtId).KeepIdentity(true);

            // The warehouse–price type map has its own identity property, and its value is kept on
            // insert like every other mapping here.
            context.Entity<a_warehouse_price_type_map>().Identity(x => x.WarehousePriceTypeMapId).KeepIdentity(true);

            // Notification header, extension, message, warehouse and recipient rows each keep the
            // ids they already hold.
            context.Entity<a_notification>().Identity(x => x.NotificationId).KeepIdentity(true);
            context.Entity<a_notification_ext>().Identity(x => x.NotificationExtId).KeepIdentity(true);
            context.Entity<a_notification_message>().Identity(x => x.NotificationMessageId).KeepIdentity(true);
            context.Entity<a_notification_warehouse>().Identity(x => x.NotificationWarehouseId).KeepIdentity(true);
            context.Entity<a_notification_warehouse_recipient>().Identity(x => x.NotificationWarehouseRecipientId).KeepIdentity(true);
            context.Entity<a_user_notification>().Identity(x => x.UserNotificationId).KeepIdentity(true);

            // Item master and its related types (alternates, barcode maps, bins, growers, areas,
            // units of measure, cost, price and serials) all insert with the ids they already
            // carry.
            context.Entity<a_item_master>().Identity(x => x.ItemMasterId).KeepIdentity(true);
            context.Entity<a_item_master_ext>().Identity(x => x.ItemMasterExtId).KeepIdentity(true);
            context.Entity<a_item_master_alt>().Identity(x => x.ItemMasterAltId).KeepIdentity(true);
            context.Entity<a_item_master_alt_ext>().Identity(x => x.ItemMasterAltExtId).KeepIdentity(true);
            context.Entity<a_user_sku_map>().Identity(x => x.UserSkuMapId).KeepIdentity(true);
            context.Entity<a_sku_barcode_map>().Identity(x => x.SkuBarcodeMapId).KeepIdentity(true);
            context.Entity<a_bin_type>().Identity(x => x.BinTypeId).KeepIdentity(true);
            context.Entity<a_bin>().Identity(x => x.BinId).KeepIdentity(true);
            context.Entity<a_bin_ext>().Identity(x => x.BinExtId).KeepIdentity(true);
            context.Entity<a_grower>().Identity(x => x.GrowerId).KeepIdentity(true);
            context.Entity<a_area_group>().Identity(x => x.AreaGroupId).KeepIdentity(true);
            context.Entity<a_area>().Identity(x => x.AreaId).KeepIdentity(true);
            context.Entity<a_item_master_bin>().Identity(x => x.ItemMasterBinId).KeepIdentity(true);
            context.Entity<a_item_master_history>().Identity(x => x.ItemMasterHistoryId).KeepIdentity(true);
            context.Entity<a_item_uom>().Identity(x => x.ItemUomId).KeepIdentity(true);
            context.Entity<a_item_uom_ext>().Identity(x => x.ItemUomExtId).KeepIdentity(true);
            context.Entity<a_unit_cost>().Identity(x => x.UnitCostId).KeepIdentity(true);
            context.Entity<a_unit_price>().Identity(x => x.UnitPriceId).KeepIdentity(true);
            context.Entity<a_item_serial>().Identity(x => x.ItemSerialId).KeepIdentity(true);

            // Misc documents, their details and serials, and item transactions follow the same
            // rule.
            context.Entity<a_misc>().Identity(x => x.MiscId).KeepIdentity(true);
            context.Entity<a_misc_detail>().Identity(x => x.MiscDetailId).KeepIdentity(true);
            context.Entity<a_misc_serial>().Identity(x => x.MiscSerialId).KeepIdentity(true);
            context.Entity<a_item_tran>().Identity(x => x.ItemTranId).KeepIdentity(true);

            // Adjustment, order, picking and their detail, extension, serial and image types each
            // keep their identity value. A detail row and its header, inserted through this
            // context, keep the ids they were given before the insert.
            context.Entity<a_adjustment_type>().Identity(x => x.AdjustmentTypeId).KeepIdentity(true);
            context.Entity<a_adjustment>().Identity(x => x.AdjustmentId).KeepIdentity(true);
            context.Entity<a_adjustment_serial>().Identity(x => x.AdjustmentSerialId).KeepIdentity(true);
            context.Entity<a_adjustment_serial_image>().Identity(x => x.AdjustmentSerialImageId).KeepIdentity(true);
            context.Entity<a_api_retry>().Identity(x => x.ApiRetryId).KeepIdentity(true);
            context.Entity<a_order>().Identity(x => x.OrderId).KeepIdentity(true);
            context.Entity<a_order_ext>().Identity(x => x.OrderExtId).KeepIdentity(true);
            context.Entity<a_order_detail>().Identity(x => x.OrderDetailId).KeepIdentity(true);
            context.Entity<a_order_detail_ext>().Identity(x => x.OrderDetailExtId).KeepIdentity(true);
            context.Entity<a_picking>().Identity(x => x.PickingId).KeepIdentity(true);
            context.Entity<a_picking_ext>().Identity(x => x.PickingExtId).KeepIdentity(true);
            context.Entity<a_picking_detail>().Identity(x => x.PickingDetailId).KeepIdentity(true);
            context.Entity<a_picking_detail_ext>().Identity(x => x.PickingDetailExtId).KeepIdentity(true);
            context.Entity<a_picking_serial>().Identity(x => x.PickingSerialId).KeepIdentity(true);
            // The printing queue's identity property is QueueId, not a name built from the type
            // name.
            context.Entity<a_printing_queue>().Identity(x => x.QueueId).KeepIdentity(true);
            context.Entity<a_qc_reason>().Identity(x => x.QcReasonId).KeepIdentity(true);
            context.Entity<a_qc_order>().Identity(x => x.QcOrderId).KeepIdentity(true);
            context.Entity<a_qc_order_serial>().Identity(x => x.QcOrderSerialId).KeepIdentity(true);
            context.Entity<a_bloom_status>().Identity(x => x.BloomStatusId).KeepIdentity(true);
            // The property name uses a capital QC prefix, and the lambda must match that spelling
            // exactly for the code to compile.
            context.Entity<a_qc_serial_result>().Identity(x => x.QCSerialResultId).KeepIdentity(true);
            context.Entity<a_receiving>().Identity(x => x.ReceivingId).KeepIdentity(true);
            context.Entity<a_receiving_ext>().Identity(x => x.ReceivingExtId).KeepIdentity(true);
            context.Entity<a_receiving_detail>().Identity(x => x.ReceivingDetailId).KeepIdentity(true);
            context.Entity<a_receiving_detail_ext>().Identity(x => x.ReceivingDetailExtId).KeepIdentity(true);
            context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId).KeepIdentity(true);
            context.Entity<a_rfid_station>().Identity(x => x.RfidStationId).KeepIdentity(true);
            // For rfid settings the identity property is ConfigId, which does not repeat the type
            // name.
            context.Entity<a_rfid_settings>().Identity(x => x.ConfigId).KeepIdentity(true);
            context.Entity<a_rfid_reader>().Identity(x => x.RfidReaderId).KeepIdentity(true);
            context.Entity<a_rfid_reader_cfg>().Identity(x => x.RfidReaderCfgId).KeepIdentity(true);
            context.Entity<a_rfid_reader_log>().Identity(x => x.RfidReaderLogId).KeepIdentity(true);
            context.Entity<a_rfid_raw>().Identity(x => x.RfidRawId).KeepIdentity(true);
            // Stock count, summary and summary-log, container, write-off and packing types keep
            // their ids on insert. Log rows are mapped separately from the summaries they sit next
            // to, so each keeps its own id.
            context.Entity<a_stat>().Identity(x => x.StatId).KeepIdentity(true);
            context.Entity<a_stock_count>().Identity(x => x.StockCountId).KeepIdentity(true);
            context.Entity<a_stock_count_ext>().Identity(x => x.StockCountExtId).KeepIdentity(true);
            context.Entity<a_stock_count_parameter>().Identity(x => x.StockCountParameterId).KeepIdentity(true);
            context.Entity<a_stock_count_parameter_ext>().Identity(x => x.StockCountParameterExtId).KeepIdentity(true);
            context.Entity<a_stock_count_complete>().Identity(x => x.StockCountCompleteId).KeepIdentity(true);
            context.Entity<a_stock_count_complete_detail>().Identity(x => x.StockCountCompleteDetailId).KeepIdentity(true);
            context.Entity<a_stock_count_entry>().Identity(x => x.StockCountEntryId).KeepIdentity(true);
            context.Entity<a_stock_count_summary>().Identity(x => x.StockCountSummaryId).KeepIdentity(true);
            context.Entity<a_stock_count_vendor_balance>().Identity(x => x.StockCountVendorBalanceId).KeepIdentity(true);
            context.Entity<a_warehouse_summary>().Identity(x => x.WarehouseSummaryId).KeepIdentity(true);
            context.Entity<a_warehouse_summary_log>().Identity(x => x.WarehouseSummaryLogId).KeepIdentity(true);
            context.Entity<a_zone_summary>().Identity(x => x.ZoneSummaryId).KeepIdentity(true);
            context.Entity<a_zone_summary_log>().Identity(x => x.ZoneSummaryLogId).KeepIdentity(true);
            context.Entity<a_bin_summary>().Identity(x => x.BinSummaryId).KeepIdentity(true);
            context.Entity<a_bin_summary_log>().Identity(x => x.BinSummaryLogId).KeepIdentity(true);
            context.Entity<a_container>().Identity(x => x.ContainerId).KeepIdentity(true);
            context.Entity<a_container_detail>().Identity(x => x.ContainerDetailId).KeepIdentity(true);
            context.Entity<a_write_off>().Identity(x => x.WriteOffId).KeepIdentity(true);
            context.Entity<a_write_off_ext>().Identity(x => x.WriteOffExtId).KeepIdentity(true);
            context.Entity<a_write_off_reason>().Identity(x => x.WriteOffReasonId).KeepIdentity(true);
            context.Entity<a_write_off_serial>().Identity(x => x.WriteOffSerialId).KeepIdentity(true);
            context.Entity<a_packing>().Identity(x => x.PackingId).KeepIdentity(true);
            context.Entity<a_packing_ext>().Identity(x => x.PackingExtId).KeepIdentity(true);
            context.Entity<a_packing_serial>().Identity(x => x.PackingSerialId).KeepIdentity(true);

            // Delivery order, discrepancy, dispose reason, disposal, invalid scan, transaction
            // detail, system log and item info types all use the same keep-identity setting.
            context.Entity<a_delivery_order>().Identity(x => x.DeliveryOrderId).KeepIdentity(true);
            context.Entity<a_delivery_order_ext>().Identity(x => x.DeliveryOrderExtId).KeepIdentity(true);
            context.Entity<a_delivery_order_detail>().Identity(x => x.DeliveryOrderDetailId).KeepIdentity(true);
            context.Entity<a_delivery_order_serial>().Identity(x => x.DeliveryOrderSerialId).KeepIdentity(true);
            context.Entity<a_discrepancy>().Identity(x => x.DiscrepancyId).KeepIdentity(true);
            context.Entity<a_discrepancy_ext>().Identity(x => x.DiscrepancyExtId).KeepIdentity(true);
            context.Entity<a_discrepancy_detail>().Identity(x => x.DiscrepancyDetailId).KeepIdentity(true);
            context.Entity<a_discrepancy_detail_ext>().Identity(x => x.DiscrepancyDetailExtId).KeepIdentity(true);
            context.Entity<a_discrepancy_serial>().Identity(x => x.DiscrepancySerialId).KeepIdentity(true);
            context.Entity<a_dispose_reason>().Identity(x => x.DisposeReasonId).KeepIdentity(true);
            context.Entity<a_dispose_reason_ext>().Identity(x => x.DisposeReasonExtId).KeepIdentity(true);
            context.Entity<a_disposal>().Identity(x => x.DisposalId).KeepIdentity(true);
            context.Entity<a_disposal_ext>().Identity(x => x.DisposalExtId).KeepIdentity(true);
            context.Entity<a_disposal_serial>().Identity(x => x.DisposalSerialId).KeepIdentity(true);
            context.Entity<a_disposal_serial_image>().Identity(x => x.DisposalSerialImageId).KeepIdentity(true);
            context.Entity<a_invalid_scan>().Identity(x => x.InvalidScanId).KeepIdentity(true);
            context.Entity<a_item_tran_detail>().Identity(x => x.ItemTranDetailId).KeepIdentity(true);
            context.Entity<a_system_log>().Identity(x => x.SystemLogId).KeepIdentity(true);
            context.Entity<a_item_info>().Identity(x => x.ItemInfoId).KeepIdentity(true);
            context.Entity<a_item_info2>().Identity(x => x.ItemInfo2Id).KeepIdentity(true);

            // The SKU–warehouse map and the order transaction types keep the ids they already hold
            // on insert.
            context.Entity<a_sku_warehouse_map>().Identity(x => x.SkuWarehouseMapId).KeepIdentity(true);
            context.Entity<a_order_tran>().Identity(x => x.OrderTranId).KeepIdentity(true);
            context.Entity<a_order_tran_detail>().Identity(x => x.OrderTranDetailId).KeepIdentity(true);
            // Local pending data uses DataId as its identity property. It is registered last, but
            // order has no effect on this mapping.
            context.Entity<a_local_pending_data>().Identity(x => x.DataId).KeepIdentity(true);
        }
    }
}
