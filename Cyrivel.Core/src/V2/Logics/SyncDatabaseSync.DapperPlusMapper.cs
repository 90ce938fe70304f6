/*
 * Registers process-wide Dapper Plus mappings for the model types so that later bulk operations on
 * them write rows with the identity values the objects already carry. Each block passes one type
 * to DapperPlusManager.Entity, names its identity property with Identity, and turns on
 * KeepIdentity. KeepIdentity makes bulk inserts send that property's value instead of leaving the
 * column for the database to fill. The settings live in Dapper Plus's static manager, not in this
 * class, so DapperPlusMapper must run before the first bulk call on any of these types.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabaseSync
    {
        /// <summary>
        /// Static and parameterless, so it can run once at startup without a SyncDatabaseSync
        /// instance. It only configures mappings: it opens no connection, reads no data and returns
        /// nothing. A model type not listed below gets no identity setting from here. A new type
        /// whose ids must survive bulk writes needs its own block with the same three calls.
        /// </summary>
        public static void DapperPlusMapper()
        {
            // Worked case: an a_company object whose CompanyId is 42 is bulk inserted with 42 in
            // that column. Without KeepIdentity(true), the column would take whatever value the
            // target table's identity counter handed out next, say 7, and the object's 42 would be
            // lost.
            DapperPlusManager.Entity<a_company>()
                .Identity(x => x.CompanyId)
                .KeepIdentity(true);

            // Identity reads the lambda as an expression that selects a property; the lambda is
            // not run against data. Because the member is named in code, renaming SystemLayoutId
            // in the model stops this line from compiling instead of failing at run time.
            DapperPlusManager.Entity<a_system_layout>()
                .Identity(x => x.SystemLayoutId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_system_parameter>()
                .Identity(x => x.SystemParameterId)
                .KeepIdentity(true);

            // Settings are keyed by the generic type argument. If a_calendar were left out, its
            // bulk writes would fall back to Dapper Plus defaults and would not keep source ids.
            DapperPlusManager.Entity<a_calendar>()
                .Identity(x => x.CalendarId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_entity_group>()
                .Identity(x => x.EntityGroupId)
                .KeepIdentity(true);

            // The _ext types are configured on their own. A setting on a_entity_group does not
            // carry over to a_entity_group_ext, so each paired type needs its own block naming its
            // own identity property.
            DapperPlusManager.Entity<a_entity_group_ext>()
                .Identity(x => x.EntityGroupExtId)
                .KeepIdentity(true);

            // Ids copied from elsewhere arrive unchanged. Any value elsewhere that holds an
            // EntityId still matches the row written here, with no lookup or remapping step
            // between the two.
            DapperPlusManager.Entity<a_entity>()
                .Identity(x => x.EntityId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_entity_ext>()
                .Identity(x => x.EntityExtId)
                .KeepIdentity(true);

            // a_country and the region types that follow get exactly the same rule as the
            // transactional types further down. The mapping makes no distinction by what a table
            // holds.
            DapperPlusManager.Entity<a_country>()
                .Identity(x => x.CountryId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_region>()
                .Identity(x => x.RegionId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_region_ext>()
                .Identity(x => x.RegionExtId)
                .KeepIdentity(true);

            // The brand block and its _ext block use distinct identity properties, ItemBrandId and
            // ItemBrandExtId. Each must be set on the objects before a bulk insert, because the
            // database no longer supplies them.
            DapperPlusManager.Entity<a_item_brand>()
                .Identity(x => x.ItemBrandId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_brand_ext>()
                .Identity(x => x.ItemBrandExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_color>()
                .Identity(x => x.ItemColorId)
                .KeepIdentity(true);
        
            // No mapping here links a_custom_field_detail to a_custom_field. Any value one holds
            // that points at the other keeps matching only because both types keep their ids.
            DapperPlusManager.Entity<a_custom_field>()
                .Identity(x => x.CustomFieldId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_custom_field_detail>()
                .Identity(x => x.CustomFieldDetailId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_company_ext>()
                .Identity(x => x.CompanyExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_currency>()
                .Identity(x => x.CurrencyId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_condition>()
                .Identity(x => x.ConditionId)
                .KeepIdentity(true);

            // Here the identity property is TransferType, not a name ending in Id. Dapper Plus
            // goes only by the selected property, so this is the member whose value is written
            // into the identity column.
            DapperPlusManager.Entity<a_transfer_type>()
                .Identity(x => x.TransferType)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_group>()
                .Identity(x => x.ItemGroupId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_group_ext>()
                .Identity(x => x.ItemGroupExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_size>()
                .Identity(x => x.ItemSizeId)
                .KeepIdentity(true);
            
            DapperPlusManager.Entity<a_item_sub_group>()
                .Identity(x => x.ItemSubGroupId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_sub_group2>()
                .Identity(x => x.ItemSubGroup2Id)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_customer_group>()
                .Identity(x => x.CustomerGroupId)
                .KeepIdentity(true);

            // With KeepIdentity on, a CustomerId left at its default is written as it stands
            // rather than replaced by a generated value. Callers therefore have to fill it before
            // bulk inserting a_customer objects.
            DapperPlusManager.Entity<a_customer>()
                .Identity(x => x.CustomerId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_customer_ext>()
                .Identity(x => x.CustomerExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_customer_special_request>()
                .Identity(x => x.CustomerSpecialRequestId)
                .KeepIdentity(true);
            
            DapperPlusManager.Entity<a_warehouse>()
                .Identity(x => x.WarehouseId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_warehouse_ext>()
                .Identity(x => x.WarehouseExtId)
                .KeepIdentity(true);

            // The identity property is EntityMapId, which is shorter than the type name. The
            // chosen member, not the type's name, decides which column is treated as identity.
            DapperPlusManager.Entity<a_warehouse_entity_map>()
                .Identity(x => x.EntityMapId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_sub_warehouse>()
                .Identity(x => x.SubWarehouseId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_zone>()
                .Identity(x => x.ZoneId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_zone_ext>()
                .Identity(x => x.ZoneExtId)
                .KeepIdentity(true);
            
            DapperPlusManager.Entity<a_vehicle>()
                .Identity(x => x.VehicleId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_vehicle_ext>()
                .Identity(x => x.VehicleExtId)
                .KeepIdentity(true);
            
            DapperPlusManager.Entity<a_module>()
                .Identity(x => x.ModuleId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_action>()
                .Identity(x => x.ActionId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_printer>()
                .Identity(x => x.PrinterId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_printing_template>()
                .Identity(x => x.PrintingTemplateId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_price_type>()
                .Identity(x => x.PriceTypeId)
                .KeepIdentity(true);
            
            DapperPlusManager.Entity<a_user_group>()
                .Identity(x => x.UserGroupId)
                .KeepIdentity(true);

            // a_user is registered ahead of the user types that follow, but that order carries no
            // dependency. Each call configures only the type it names, so the blocks could be
            // rearranged without changing behaviour.
            DapperPlusManager.Entity<a_user>()
                .Identity(x => x.UserId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_user_action>()
                .Identity(x => x.UserActionId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_user_ext>()
                .Identity(x => x.UserExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_user_group_assign>()
                .Identity(x => x.UserGroupAssignId)
                .KeepIdentity(true);

            // Session and token types are treated like any other entity. A bulk insert of
            // a_user_session or a_user_token rows stores the UserSessionId or UserTokenId already
            // on the objects.
            DapperPlusManager.Entity<a_user_session>()
                .Identity(x => x.UserSessionId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_user_token>()
                .Identity(x => x.UserTokenId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_user_warehouse_map>()
                .Identity(x => x.UserWarehouseMapId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_system_admin>()
                .Identity(x => x.SystemAdminId)
                .KeepIdentity(true);
            
            DapperPlusManager.Entity<a_vendor>()
                .Identity(x => x.VendorId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_vendor_ext>()
                .Identity(x => x.VendorExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_warehouse_price_type_map>()
                .Identity(x => x.WarehousePriceTypeMapId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_notification>()
                .Identity(x => x.NotificationId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_notification_ext>()
                .Identity(x => x.NotificationExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_notification_message>()
                .Identity(x => x.NotificationMessageId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_notification_warehouse>()
                .Identity(x => x.NotificationWarehouseId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_notification_warehouse_recipient>()
                .Identity(x => x.NotificationWarehouseRecipientId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_user_notification>()
                .Identity(x => x.UserNotificationId)
                .KeepIdentity(true);
            
            // No Table or Map call is made for any type. The destination table and columns come
            // from Dapper Plus's defaults for the type, meaning its name or any mapping attribute
            // on it, and this block only adds the identity rule.
            DapperPlusManager.Entity<a_item_master>()
                .Identity(x => x.ItemMasterId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_master_ext>()
                .Identity(x => x.ItemMasterExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_master_alt>()
                .Identity(x => x.ItemMasterAltId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_master_alt_ext>()
                .Identity(x => x.ItemMasterAltExtId)
                .KeepIdentity(true);
            
            // a_user_sku_map and a_sku_barcode_map are mapping-style types, yet they still get a
            // single-property identity. This code does not declare a composite key for them.
            DapperPlusManager.Entity<a_user_sku_map>()
                .Identity(x => x.UserSkuMapId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_sku_barcode_map>()
                .Identity(x => x.SkuBarcodeMapId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_bin_type>()
                .Identity(x => x.BinTypeId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_bin>()
                .Identity(x => x.BinId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_bin_ext>()
                .Identity(x => x.BinExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_grower>()
                .Identity(x => x.GrowerId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_area_group>()
                .Identity(x => x.AreaGroupId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_area>()
                .Identity(x => x.AreaId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_master_bin>()
                .Identity(x => x.ItemMasterBinId)
                .KeepIdentity(true);

            // Two objects in one batch carrying the same ItemMasterHistoryId would both be sent
            // with that value. Whether that is rejected is up to the database, not to this
            // mapping.
            DapperPlusManager.Entity<a_item_master_history>()
                .Identity(x => x.ItemMasterHistoryId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_uom>()
                .Identity(x => x.ItemUomId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_uom_ext>()
                .Identity(x => x.ItemUomExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_unit_cost>()
                .Identity(x => x.UnitCostId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_unit_price>()
                .Identity(x => x.UnitPriceId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_serial>()
                .Identity(x => x.ItemSerialId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_misc>()
                .Identity(x => x.MiscId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_misc_detail>()
                .Identity(x => x.MiscDetailId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_misc_serial>()
                .Identity(x => x.MiscSerialId)
                .KeepIdentity(true);

            // a_item_tran_detail is registered much further down. The distance does not matter,
            // since configuration for one type never reads or waits on another.
            DapperPlusManager.Entity<a_item_tran>()
                .Identity(x => x.ItemTranId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_adjustment_type>()
                .Identity(x => x.AdjustmentTypeId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_adjustment>()
                .Identity(x => x.AdjustmentId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_adjustment_serial>()
                .Identity(x => x.AdjustmentSerialId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_adjustment_serial_image>()
                .Identity(x => x.AdjustmentSerialImageId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_api_retry>()
                .Identity(x => x.ApiRetryId)
                .KeepIdentity(true);

            // Order, detail and their _ext types each keep their own id. A detail row copied with
            // a given OrderDetailId lands under that same value, next to the a_order row that was
            // written with its own kept OrderId.
            DapperPlusManager.Entity<a_order>()
                .Identity(x => x.OrderId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_order_ext>()
                .Identity(x => x.OrderExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_order_detail>()
                .Identity(x => x.OrderDetailId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_order_detail_ext>()
                .Identity(x => x.OrderDetailExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_picking>()
                .Identity(x => x.PickingId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_picking_ext>()
                .Identity(x => x.PickingExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_picking_detail>()
                .Identity(x => x.PickingDetailId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_picking_detail_ext>()
                .Identity(x => x.PickingDetailExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_picking_serial>()
                .Identity(x => x.PickingSerialId)
                .KeepIdentity(true);

            // For a_printing_queue the identity property is QueueId. Code that writes queue rows
            // in bulk must set QueueId, because that is the value stored in the identity column.
            DapperPlusManager.Entity<a_printing_queue>()
                .Identity(x => x.QueueId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_qc_reason>()
                .Identity(x => x.QcReasonId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_qc_order>()
                .Identity(x => x.QcOrderId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_qc_order_serial>()
                .Identity(x => x.QcOrderSerialId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_bloom_status>()
                .Identity(x => x.BloomStatusId)
                .KeepIdentity(true);

            // The property is spelled QCSerialResultId, with both letters capitalised, unlike
            // QcOrderSerialId above. The lambda must use the exact member name, and the compiler
            // enforces it.
            DapperPlusManager.Entity<a_qc_serial_result>()
                .Identity(x => x.QCSerialResultId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_receiving>()
                .Identity(x => x.ReceivingId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_receiving_ext>()
                .Identity(x => x.ReceivingExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_receiving_detail>()
                .Identity(x => x.ReceivingDetailId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_receiving_detail_ext>()
                .Identity(x => x.ReceivingDetailExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_receiving_serial>()
                .Identity(x => x.ReceivingSerialId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_rfid_station>()
                .Identity(x => x.RfidStationId)
                .KeepIdentity(true);

            // a_rfid_settings uses ConfigId as its identity property. The differing indentation of
            // this block has no effect; the calls are the same chain as in the other blocks.
            DapperPlusManager.Entity<a_rfid_settings>()
              .Identity(x => x.ConfigId)
              .KeepIdentity(true);

            DapperPlusManager.Entity<a_rfid_reader>()
                .Identity(x => x.RfidReaderId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_rfid_reader_cfg>()
                .Identity(x => x.RfidReaderCfgId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_rfid_reader_log>()
                .Identity(x => x.RfidReaderLogId)
                .KeepIdentity(true);

            // Raw reader rows from a_rfid_raw keep their RfidRawId. Inserting the same set twice
            // sends the same ids twice, and any clash is left for the database to report.
            DapperPlusManager.Entity<a_rfid_raw>()
                .Identity(x => x.RfidRawId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_stat>()
                .Identity(x => x.StatId)
                .KeepIdentity(true);

            // The stock count group that follows is configured type by type. a_stock_count, its
            // parameters, completions, entries, summaries and vendor balances each name their own
            // identity property.
            DapperPlusManager.Entity<a_stock_count>()
                .Identity(x => x.StockCountId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_stock_count_ext>()
                .Identity(x => x.StockCountExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_stock_count_parameter>()
                .Identity(x => x.StockCountParameterId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_stock_count_parameter_ext>()
                .Identity(x => x.StockCountParameterExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_stock_count_complete>()
                .Identity(x => x.StockCountCompleteId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_stock_count_complete_detail>()
                .Identity(x => x.StockCountCompleteDetailId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_stock_count_entry>()
                .Identity(x => x.StockCountEntryId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_stock_count_summary>()
                .Identity(x => x.StockCountSummaryId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_stock_count_vendor_balance>()
                .Identity(x => x.StockCountVendorBalanceId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_warehouse_summary>()
                .Identity(x => x.WarehouseSummaryId)
                .KeepIdentity(true);

            // Log types such as a_warehouse_summary_log keep their source ids like the summaries
            // they sit beside, so a log row and the summary it was copied with both keep the
            // values they had at the source.
            DapperPlusManager.Entity<a_warehouse_summary_log>()
                .Identity(x => x.WarehouseSummaryLogId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_zone_summary>()
                .Identity(x => x.ZoneSummaryId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_zone_summary_log>()
                .Identity(x => x.ZoneSummaryLogId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_bin_summary>()
                .Identity(x => x.BinSummaryId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_bin_summary_log>()
                .Identity(x => x.BinSummaryLogId)
                .KeepIdentity(true);

            // a_container and a_container_detail follow the same header and detail pairing as
            // orders and pickings. Each type gets its own KeepIdentity setting, with no cascade
            // between them.
            DapperPlusManager.Entity<a_container>()
                .Identity(x => x.ContainerId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_container_detail>()
                .Identity(x => x.ContainerDetailId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_write_off>()
                .Identity(x => x.WriteOffId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_write_off_ext>()
                .Identity(x => x.WriteOffExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_write_off_reason>()
                .Identity(x => x.WriteOffReasonId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_write_off_serial>()
                .Identity(x => x.WriteOffSerialId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_packing>()
                .Identity(x => x.PackingId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_packing_ext>()
                .Identity(x => x.PackingExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_packing_serial>()
                .Identity(x => x.PackingSerialId)
                .KeepIdentity(true);

            // The four delivery order types are registered one by one. Leaving any one out would
            // make only that type's bulk inserts take database-generated ids, while the others
            // kept theirs.
            DapperPlusManager.Entity<a_delivery_order>()
                .Identity(x => x.DeliveryOrderId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_delivery_order_ext>()
                .Identity(x => x.DeliveryOrderExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_delivery_order_detail>()
                .Identity(x => x.DeliveryOrderDetailId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_delivery_order_serial>()
                .Identity(x => x.DeliveryOrderSerialId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_discrepancy>()
                .Identity(x => x.DiscrepancyId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_discrepancy_ext>()
                .Identity(x => x.DiscrepancyExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_discrepancy_detail>()
                .Identity(x => x.DiscrepancyDetailId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_discrepancy_detail_ext>()
                .Identity(x => x.DiscrepancyDetailExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_discrepancy_serial>()
                .Identity(x => x.DiscrepancySerialId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_dispose_reason>()
                .Identity(x => x.DisposeReasonId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_dispose_reason_ext>()
                .Identity(x => x.DisposeReasonExtId)
                .KeepIdentity(true);

            // Disposal, its _ext, serial and serial image types all keep their ids. A
            // DisposalSerialImageId set on an object is the one stored.
            DapperPlusManager.Entity<a_disposal>()
                .Identity(x => x.DisposalId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_disposal_ext>()
                .Identity(x => x.DisposalExtId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_disposal_serial>()
                .Identity(x => x.DisposalSerialId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_disposal_serial_image>()
                .Identity(x => x.DisposalSerialImageId)
                .KeepIdentity(true);

            // a_invalid_scan is configured like the rest. Its rows keep InvalidScanId when written
            // through Dapper Plus bulk operations after this method has run.
            DapperPlusManager.Entity<a_invalid_scan>()
                .Identity(x => x.InvalidScanId)
                .KeepIdentity(true);

            DapperPlusManager.Entity<a_item_tran_detail>()
                .Identity(x => x.ItemTranDetailId)
                .KeepIdentity(true);

            // a_system_log is the final type configured. Once the method completes, the whole set
            // stays in place for the rest of the process, because DapperPlusManager holds mappings
            // statically rather than per connection or per call.
            DapperPlusManager.Entity<a_system_log>()
                .Identity(x => x.SystemLogId)
                .KeepIdentity(true);
        }
    }

}
