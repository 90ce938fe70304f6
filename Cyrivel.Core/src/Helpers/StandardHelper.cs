// Every file of this part names the shared look-ups as StandardHelper, whichever Helpers namespace it imports.
global using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Look-ups that every logic and controller shares: warehouses, bins and their staging bins,
    /// companies, system parameters, item masters, UOMs and serials. Each method reads straight
    /// from the database with Dapper; where a connection is passed in, that connection is used
    /// (and opened if it is closed), otherwise a new one is opened on the data layer's connection
    /// string.
    ///
    /// The staging flags follow the columns of a_bin: IsReceivingStaging, IsPutawayStaging,
    /// IsPickingStaging, IsIssuanceStaging and IsLoan. A look-up with no flag set returns the
    /// receiving staging bin.
    /// </summary>
    public class StandardHelper
    {
        #region --Connection--

        private static DbConnection NewConnection()
        {
            return new MySqlConnection(GlobalVariables.ConnectionStrings);
        }

        private static void EnsureOpen(IDbConnection connection)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
        }

        private static T WithConnection<T>(IDbConnection connection, Func<IDbConnection, T> action)
        {
            if (connection != null)
            {
                EnsureOpen(connection);
                return action(connection);
            }

            using (var conn = NewConnection())
            {
                conn.Open();
                return action(conn);
            }
        }

        private static async Task<T> WithConnectionAsync<T>(IDbConnection connection, Func<IDbConnection, Task<T>> action)
        {
            if (connection != null)
            {
                EnsureOpen(connection);
                return await action(connection);
            }

            using (var conn = NewConnection())
            {
                await conn.OpenAsync();
                return await action(conn);
            }
        }

        #endregion --Connection--

        #region --System parameter--

        /// <summary>
        /// Reads a_system_parameter by company and parameter name, converted to T from the column
        /// that its type uses (BitValue for bool, IntValue for numbers, DateTimeValue for dates,
        /// StringValue otherwise). A missing row or an empty value gives defaultValue, or without
        /// one the DefaultValue attribute of the SystemParameter member, or default(T).
        /// </summary>
        public static T GetSystemParameter<T>(int companyId, SystemParameter parameter, object defaultValue = null)
        {
            return ReadSystemParameter<T>(null, companyId, parameter, defaultValue);
        }

        /// <summary>
        /// The same read on a given connection (null opens a new one), with a default per value
        /// column: defaultNumber for IntValue, defaultString for StringValue, defaultBit for BitValue.
        /// </summary>
        public static T GetSystemParameter<T>(int companyId, SystemParameter parameter, IDbConnection connection, decimal? defaultNumber, string defaultString, bool? defaultBit)
        {
            object defaultValue = null;
            if (defaultBit.HasValue) defaultValue = defaultBit.Value;
            else if (defaultNumber.HasValue) defaultValue = defaultNumber.Value;
            else if (defaultString != null) defaultValue = defaultString;
            return ReadSystemParameter<T>(connection, companyId, parameter, defaultValue);
        }

        private static T ReadSystemParameter<T>(IDbConnection connection, int companyId, SystemParameter parameter, object defaultValue)
        {
            string name = parameter.ToString();
            var row = WithConnection(connection, conn => conn.QueryFirstOrDefault<a_system_parameter>(
                "SELECT * FROM a_system_parameter WHERE CompanyId = @CompanyId AND Name = @Name LIMIT 1",
                new { CompanyId = companyId, Name = name }));

            if (defaultValue == null)
            {
                var member = typeof(SystemParameter).GetMember(name).FirstOrDefault();
                var attribute = member != null ? (DefaultValueAttribute)Attribute.GetCustomAttribute(member, typeof(DefaultValueAttribute)) : null;
                if (attribute != null)
                    defaultValue = attribute.Value;
            }

            return ConvertParameter<T>(row, defaultValue);
        }

        private static T ConvertParameter<T>(a_system_parameter parameter, object defaultValue)
        {
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            object value = null;

            if (parameter != null)
            {
                if (target == typeof(bool))
                {
                    if (parameter.BitValue.HasValue)
                        value = parameter.BitValue.Value;
                    else if (parameter.IntValue.HasValue)
                        value = parameter.IntValue.Value != 0;
                    else if (!string.IsNullOrWhiteSpace(parameter.StringValue))
                        value = parameter.StringValue.Trim() == "1" || parameter.StringValue.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                else if (target == typeof(DateTime))
                {
                    if (parameter.DateTimeValue.HasValue)
                        value = parameter.DateTimeValue.Value;
                    else if (!string.IsNullOrWhiteSpace(parameter.StringValue))
                        value = DateTime.Parse(parameter.StringValue, CultureInfo.InvariantCulture);
                }
                else if (target == typeof(string))
                {
                    if (parameter.StringValue != null)
                        value = parameter.StringValue;
                    else if (parameter.IntValue.HasValue)
                        value = parameter.IntValue.Value.ToString(CultureInfo.InvariantCulture);
                    else if (parameter.BitValue.HasValue)
                        value = parameter.BitValue.Value ? "1" : "0";
                    else if (parameter.DateTimeValue.HasValue)
                        value = parameter.DateTimeValue.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                else
                {
                    if (parameter.IntValue.HasValue)
                        value = parameter.IntValue.Value;
                    else if (!string.IsNullOrWhiteSpace(parameter.StringValue))
                        value = parameter.StringValue.Trim();
                }
            }

            if (value == null)
                value = defaultValue;

            if (value == null)
                return default(T);

            if (target.IsEnum)
                return (T)Enum.Parse(target, value.ToString());

            return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The rows that tell how often and how far apart an outgoing integration call is retried
        /// (IntegrationRetryAttempt, IntegrationRetryDelayMS).
        /// </summary>
        public static List<a_system_parameter> GetIntegrationRetryConfig()
        {
            return WithConnection(null, conn => conn.Query<a_system_parameter>(
                "SELECT * FROM a_system_parameter WHERE Name IN @Names",
                new { Names = new[] { "IntegrationRetryAttempt", "IntegrationRetryDelayMS" } }).ToList());
        }

        #endregion --System parameter--

        #region --Company--

        public static a_company GetCompany(int companyId)
        {
            return GetCompany(companyId, null);
        }

        public static a_company GetCompany(int companyId, IDbConnection connection)
        {
            return WithConnection(connection, conn => conn.QueryFirstOrDefault<a_company>(
                "SELECT * FROM a_company WHERE CompanyId = @CompanyId", new { CompanyId = companyId }));
        }

        #endregion --Company--

        #region --Warehouse--

        private const string WarehouseSelect = "SELECT * FROM a_warehouse";

        /// <summary>
        /// A warehouse by its code (the code is matched first; an active warehouse wins over an
        /// inactive one with the same code).
        /// </summary>
        public static a_warehouse GetWarehouse(string warehouseCode)
        {
            return GetWarehouse(warehouseCode, null);
        }

        public static a_warehouse GetWarehouse(string warehouseCode, IDbConnection connection)
        {
            if (string.IsNullOrWhiteSpace(warehouseCode))
                return null;

            // With its entity and entity group, as callers read warehouse.a_entity.a_entity_group.CompanyId.
            return WithConnection(connection, conn => conn.QueryFirstOrDefault<int?>(
                "SELECT WarehouseId FROM a_warehouse WHERE Code = @Code ORDER BY IsActive DESC, WarehouseId LIMIT 1", new { Code = warehouseCode.Trim() }) is int id ? LoadWarehouse(conn, id) : null);
        }

        public static a_warehouse GetWarehouse(int warehouseId)
        {
            return GetWarehouse(warehouseId, null);
        }

        public static a_warehouse GetWarehouse(int warehouseId, IDbConnection connection)
        {
            return WithConnection(connection, conn => LoadWarehouse(conn, warehouseId));
        }

        /// <summary>
        /// Whether the warehouse of that code is a virtual one: a location that holds no stock of
        /// its own, i.e. a warehouse left out of inventory tracking (IsTrackInventory off). An
        /// unknown code is not virtual.
        /// </summary>
        public static bool CheckVirtualWh(string warehouseCode)
        {
            if (string.IsNullOrWhiteSpace(warehouseCode))
                return false;

            bool? tracked = WithConnection(null, conn => conn.QueryFirstOrDefault<bool?>(
                "SELECT IsTrackInventory FROM a_warehouse WHERE Code = @Code ORDER BY IsActive DESC, WarehouseId LIMIT 1", new { Code = warehouseCode.Trim() }));
            return tracked.HasValue && !tracked.Value;
        }

        /// <summary>
        /// The warehouse with its entity and entity group, so that callers can reach
        /// warehouse.a_entity.a_entity_group.CompanyId.
        /// </summary>
        private static a_warehouse LoadWarehouse(IDbConnection conn, int warehouseId)
        {
            var warehouse = conn.QueryFirstOrDefault<a_warehouse>(WarehouseSelect + " WHERE WarehouseId = @WarehouseId", new { WarehouseId = warehouseId });
            if (warehouse == null)
                return null;

            var entity = conn.QueryFirstOrDefault<a_entity>("SELECT * FROM a_entity WHERE EntityId = @EntityId", new { warehouse.EntityId });
            if (entity != null)
            {
                entity.a_entity_group = conn.QueryFirstOrDefault<a_entity_group>("SELECT * FROM a_entity_group WHERE EntityGroupId = @EntityGroupId", new { entity.EntityGroupId });
                if (entity.a_entity_group != null) // callers also read warehouse.a_entity.a_entity_group.a_company
                    entity.a_entity_group.a_company = conn.QueryFirstOrDefault<a_company>("SELECT * FROM a_company WHERE CompanyId = @CompanyId", new { entity.a_entity_group.CompanyId });
                warehouse.a_entity = entity;
            }
            return warehouse;
        }

        public static string GetWarehouseCode(int warehouseId)
        {
            return WithConnection(null, conn => conn.QueryFirstOrDefault<string>(
                "SELECT Code FROM a_warehouse WHERE WarehouseId = @WarehouseId", new { WarehouseId = warehouseId }));
        }

        public static a_warehouse GetWarehouseByBin(int binId)
        {
            return WithConnection(null, conn =>
            {
                int? warehouseId = conn.QueryFirstOrDefault<int?>(
                    "SELECT z.WarehouseId FROM a_bin b INNER JOIN a_zone z ON z.ZoneId = b.ZoneId WHERE b.BinId = @BinId", new { BinId = binId });
                return warehouseId.HasValue ? LoadWarehouse(conn, warehouseId.Value) : null;
            });
        }

        public static int GetWarehouseIdByBin(int binId)
        {
            return WithConnection(null, conn => conn.QueryFirstOrDefault<int>(
                "SELECT z.WarehouseId FROM a_bin b INNER JOIN a_zone z ON z.ZoneId = b.ZoneId WHERE b.BinId = @BinId", new { BinId = binId }));
        }

        public static int GetZoneIdByBin(int binId)
        {
            return WithConnection(null, conn => conn.QueryFirstOrDefault<int>(
                "SELECT ZoneId FROM a_bin WHERE BinId = @BinId", new { BinId = binId }));
        }

        public static int GetCompanyIdByBin(int binId)
        {
            return WithConnection(null, conn => conn.QueryFirstOrDefault<int>(
                @"SELECT eg.CompanyId FROM a_bin b
                  INNER JOIN a_zone z ON z.ZoneId = b.ZoneId
                  INNER JOIN a_warehouse w ON w.WarehouseId = z.WarehouseId
                  INNER JOIN a_entity e ON e.EntityId = w.EntityId
                  INNER JOIN a_entity_group eg ON eg.EntityGroupId = e.EntityGroupId
                  WHERE b.BinId = @BinId", new { BinId = binId }));
        }

        /// <summary>
        /// The brand of a warehouse: the brand set on the warehouse itself (a_warehouse.ItemBrandId),
        /// otherwise the first active brand mapped to it in a_warehouse_brand_map; null when neither.
        /// </summary>
        public static a_item_brand GetWarehouseBrand(int warehouseId, IDbConnection connection)
        {
            return WithConnection(connection, conn => conn.QueryFirstOrDefault<a_item_brand>(
                @"SELECT b.* FROM a_item_brand b
                  WHERE b.ItemBrandId = (SELECT w.ItemBrandId FROM a_warehouse w WHERE w.WarehouseId = @WarehouseId)
                     OR b.ItemBrandId = (SELECT m.ItemBrandId FROM a_warehouse_brand_map m WHERE m.WarehouseId = @WarehouseId AND m.IsActive = 1 ORDER BY m.WarehouseBrandMapId LIMIT 1)
                  ORDER BY (b.ItemBrandId = (SELECT w.ItemBrandId FROM a_warehouse w WHERE w.WarehouseId = @WarehouseId)) DESC
                  LIMIT 1", new { WarehouseId = warehouseId }));
        }

        public static a_sub_warehouse GetSubWarehouse(int subWarehouseId)
        {
            return WithConnection(null, conn => conn.QueryFirstOrDefault<a_sub_warehouse>(
                "SELECT * FROM a_sub_warehouse WHERE SubWarehouseId = @SubWarehouseId", new { SubWarehouseId = subWarehouseId }));
        }

        public static a_sub_warehouse GetSubWarehouse(string code, int warehouseId, IDbConnection connection)
        {
            return WithConnection(connection, conn => conn.QueryFirstOrDefault<a_sub_warehouse>(
                "SELECT * FROM a_sub_warehouse WHERE Code = @Code AND WarehouseId = @WarehouseId AND IsActive = 1 LIMIT 1",
                new { Code = code, WarehouseId = warehouseId }));
        }

        #endregion --Warehouse--

        #region --Bin--

        private const string BinSelect = "SELECT b.* FROM a_bin b INNER JOIN a_zone z ON z.ZoneId = b.ZoneId";

        /// <summary>Attaches the zone so that bin.a_zone.WarehouseId can be read.</summary>
        private static a_bin WithZone(IDbConnection conn, a_bin bin)
        {
            if (bin != null)
                bin.a_zone = conn.QueryFirstOrDefault<a_zone>("SELECT * FROM a_zone WHERE ZoneId = @ZoneId", new { bin.ZoneId });
            return bin;
        }

        public static a_bin GetBinLocation(string binCode, int warehouseId)
        {
            return GetBinLocationByWarehouse(binCode, warehouseId);
        }

        /// <summary>An active bin by its code within one warehouse.</summary>
        public static a_bin GetBinLocationByWarehouse(string binCode, int warehouseId)
        {
            if (string.IsNullOrWhiteSpace(binCode))
                return null;

            return WithConnection(null, conn => WithZone(conn, conn.QueryFirstOrDefault<a_bin>(
                BinSelect + " WHERE b.Code = @Code AND z.WarehouseId = @WarehouseId AND b.IsActive = 1 LIMIT 1",
                new { Code = binCode.Trim(), WarehouseId = warehouseId })));
        }

        public static a_bin GetBinLocationByWarehouse_Dapper(string binCode, int warehouseId)
        {
            return GetBinLocationByWarehouse(binCode, warehouseId);
        }

        public static a_bin GetBinLocationById(int binId)
        {
            return WithConnection(null, conn => WithZone(conn, conn.QueryFirstOrDefault<a_bin>(
                "SELECT * FROM a_bin WHERE BinId = @BinId", new { BinId = binId })));
        }

        /// <summary>Every active bin with its zone.</summary>
        public static List<a_bin> GetBinLocationList()
        {
            return WithConnection(null, conn => QueryBinsWithZone(conn, BinSelect + " WHERE b.IsActive = 1", null));
        }

        public static List<a_bin> GetBinLocationListByWarehouse(int warehouseId)
        {
            return WithConnection(null, conn => QueryBinsWithZone(conn, BinSelect + " WHERE b.IsActive = 1 AND z.WarehouseId = @WarehouseId", new { WarehouseId = warehouseId }));
        }

        private static List<a_bin> QueryBinsWithZone(IDbConnection conn, string sql, object param)
        {
            var bins = conn.Query<a_bin>(sql, param).ToList();
            var zoneIds = bins.Select(b => b.ZoneId).Distinct().ToList();
            if (zoneIds.Count > 0)
            {
                var zones = conn.Query<a_zone>("SELECT * FROM a_zone WHERE ZoneId IN @ZoneIds", new { ZoneIds = zoneIds }).ToDictionary(z => z.ZoneId);
                foreach (var bin in bins)
                {
                    a_zone zone;
                    if (zones.TryGetValue(bin.ZoneId, out zone))
                        bin.a_zone = zone;
                }
            }
            return bins;
        }

        #endregion --Bin--

        #region --Staging bin--

        private static string StagingCondition(bool receiving, bool putaway, bool picking, bool issuance, bool loan)
        {
            var conditions = new List<string>();
            if (receiving) conditions.Add("b.IsReceivingStaging = 1");
            if (putaway) conditions.Add("b.IsPutawayStaging = 1");
            if (picking) conditions.Add("b.IsPickingStaging = 1");
            if (issuance) conditions.Add("b.IsIssuanceStaging = 1");
            if (loan) conditions.Add("b.IsLoan = 1");
            if (conditions.Count == 0) conditions.Add("b.IsReceivingStaging = 1");
            return "(" + string.Join(" OR ", conditions) + ")";
        }

        private static a_bin FindStagingBin(IDbConnection conn, int warehouseId, bool receiving, bool putaway, bool picking, bool issuance, bool loan, bool onlyActive = true, IDbTransaction transaction = null)
        {
            string sql = BinSelect + " WHERE z.WarehouseId = @WarehouseId AND " + StagingCondition(receiving, putaway, picking, issuance, loan)
                + (onlyActive ? " AND b.IsActive = 1" : "") + " ORDER BY b.IsActive DESC, b.BinId LIMIT 1";
            var bin = conn.QueryFirstOrDefault<a_bin>(sql, new { WarehouseId = warehouseId }, transaction);
            if (bin != null)
            {
                bin.a_zone = conn.QueryFirstOrDefault<a_zone>("SELECT * FROM a_zone WHERE ZoneId = @ZoneId", new { bin.ZoneId }, transaction);
                bin.a_zone.a_warehouse = conn.QueryFirstOrDefault<a_warehouse>(WarehouseSelect + " WHERE WarehouseId = @WarehouseId", new { bin.a_zone.WarehouseId }, transaction);
            }
            return bin;
        }

        /// <summary>
        /// The staging bin of a warehouse: the first flag asks for the receiving staging bin, the
        /// second for the putaway staging bin, the third for the issuance staging bin.
        /// </summary>
        public static a_bin GetStagingBinLocation(int warehouseId, bool isGoodReceive = false, bool isTransfer = false, bool isLoan = false)
        {
            return WithConnection(null, conn => FindStagingBin(conn, warehouseId, isGoodReceive, isTransfer, false, isLoan, false));
        }

        public static a_bin GetStagingBinLocation(int warehouseId, IDbConnection connection, bool isReceving = false, bool isPutaway = false, bool isIssuance = false)
        {
            return WithConnection(connection, conn => FindStagingBin(conn, warehouseId, isReceving, isPutaway, false, isIssuance, false));
        }

        /// <summary>
        /// The id of a staging bin, or null when the warehouse has none of that kind.
        /// isLoanTransit asks for the loan bin; cleared asks for the putaway staging bin, where
        /// received stock waits once it is cleared.
        /// </summary>
        public static int? GetStagingBinLocationId(int warehouseId, bool isReceiving = false, bool isPutaway = false, bool isIssuanceBin = false, bool isLoanTransit = false, bool cleared = false)
        {
            var bin = WithConnection(null, conn => FindStagingBin(conn, warehouseId, isReceiving, isPutaway || cleared, false, isIssuanceBin, isLoanTransit));
            return bin != null ? bin.BinId : null;
        }

        /// <summary>
        /// The receiving staging bin of a warehouse; with createIfNothing, a warehouse without
        /// one gets a receiving staging bin (code RECEIVING) in its first zone.
        /// </summary>
        public static a_bin GetStagingBinLocationWithConn(int warehouseId, bool createIfNothing = false, bool validateItemTransaction = false, bool validateStockCount = false)
        {
            return GetStagingBinLocationWithConn(warehouseId, null, createIfNothing, validateItemTransaction, validateStockCount);
        }

        public static a_bin GetStagingBinLocationWithConn(int warehouseId, IDbConnection connection, bool createIfNothing = false, bool validateItemTransaction = false, bool validateStockCount = false)
        {
            return WithConnection(connection, conn =>
            {
                var bin = FindStagingBin(conn, warehouseId, true, false, false, false, false);
                if (bin == null && createIfNothing)
                {
                    int? zoneId = conn.QueryFirstOrDefault<int?>(
                        "SELECT ZoneId FROM a_zone WHERE WarehouseId = @WarehouseId ORDER BY IsActive DESC, ZoneId LIMIT 1", new { WarehouseId = warehouseId });
                    int? binTypeId = conn.QueryFirstOrDefault<int?>("SELECT BinTypeId FROM a_bin_type ORDER BY IsActive DESC, BinTypeId LIMIT 1");
                    if (zoneId.HasValue && binTypeId.HasValue)
                    {
                        conn.Execute(
                            @"INSERT INTO a_bin (ZoneId, BinTypeId, Code, Description, CurrentQty, OccupiedPercentage, CapacityActivated, IsRack,
                                IsReceivingStaging, IsPutawayStaging, IsPickingStaging, IsIssuanceStaging, IsLoan, IsActive, CreatedBy, CreatedDate)
                              VALUES (@ZoneId, @BinTypeId, @Code, @Description, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, @CreatedDate)",
                            new { ZoneId = zoneId.Value, BinTypeId = binTypeId.Value, Code = "RECEIVING", Description = "Receiving staging", CreatedDate = DateTime.Now });
                        bin = FindStagingBin(conn, warehouseId, true, false, false, false, false);
                    }
                }
                return bin;
            });
        }

        public static async Task<a_bin> GetStagingBinLocationWithConnAsync(int warehouseId, bool onlyActive = true, bool isReceiving = false, bool isIssuance = false, bool isStocktake = false)
        {
            return await WithConnectionAsync(null, conn => Task.FromResult(FindStagingBin(conn, warehouseId, isReceiving, false, isStocktake, isIssuance, false, onlyActive)));
        }

        public static a_bin GetReceivingBin(int warehouseId)
        {
            return GetStagingBinLocation(warehouseId, true);
        }

        /// <summary>
        /// The staging bin for an item of a brand: when the entity has a warehouse dedicated to
        /// that brand (a_warehouse.ItemBrandId), its staging bin is used, otherwise the staging bin
        /// of the given warehouse. fromDock asks for the receiving staging bin, issuance for the
        /// picking staging bin, receiving for the issuance staging bin (the names follow the
        /// callers, which fetch the outbound bin with receiving: true).
        /// </summary>
        public static a_bin GetStagingLocationByBrand(IDbConnection connection, int warehouseId, int entityId, int? item, bool fromDock, bool issuance, bool receiving)
        {
            return WithConnection(connection, conn =>
            {
                int targetWarehouseId = warehouseId;
                if (item.HasValue)
                {
                    int? brandWarehouseId = conn.QueryFirstOrDefault<int?>(
                        "SELECT WarehouseId FROM a_warehouse WHERE EntityId = @EntityId AND ItemBrandId = @ItemBrandId AND IsActive = 1 ORDER BY WarehouseId LIMIT 1",
                        new { EntityId = entityId, ItemBrandId = item.Value });
                    if (brandWarehouseId.HasValue)
                        targetWarehouseId = brandWarehouseId.Value;
                }

                var bin = FindStagingBin(conn, targetWarehouseId, fromDock, false, issuance, receiving, false);
                if (bin == null && targetWarehouseId != warehouseId)
                    bin = FindStagingBin(conn, warehouseId, fromDock, false, issuance, receiving, false);
                return bin;
            });
        }

        #endregion --Staging bin--

        #region --Item--

        public static a_item_master GetItemMaster(int itemMasterId)
        {
            return WithConnection(null, conn => conn.QueryFirstOrDefault<a_item_master>(
                "SELECT * FROM a_item_master WHERE ItemMasterId = @ItemMasterId", new { ItemMasterId = itemMasterId }));
        }

        /// <summary>
        /// A UOM by its id; when no UOM has that id, the id is taken as an item master id and the
        /// item's base UOM is returned (callers pass either).
        /// </summary>
        public static a_item_uom GetItemUom(int id)
        {
            return WithConnection(null, conn =>
                conn.QueryFirstOrDefault<a_item_uom>("SELECT * FROM a_item_uom WHERE ItemUomId = @Id", new { Id = id })
                ?? conn.QueryFirstOrDefault<a_item_uom>("SELECT * FROM a_item_uom WHERE ItemMasterId = @Id AND IsActive = 1 ORDER BY IsBase DESC, ItemUomId LIMIT 1", new { Id = id }));
        }

        /// <summary>
        /// An active serial by serial number or encoded EPC, optionally only in one bin.
        /// </summary>
        public static a_item_serial GetSerial(string serialNo, int binId, IDbConnection connection)
        {
            return WithConnection(connection, conn => conn.QueryFirstOrDefault<a_item_serial>(
                "SELECT * FROM a_item_serial WHERE (Serial = @SerialNo OR EncodedEPC = @SerialNo) AND BinId = @BinId AND IsActive = 1 ORDER BY ItemSerialId DESC LIMIT 1",
                new { SerialNo = serialNo, BinId = binId }));
        }

        public static a_item_serial GetSerial(string serialNo, IDbConnection connection)
        {
            return WithConnection(connection, conn => conn.QueryFirstOrDefault<a_item_serial>(
                "SELECT * FROM a_item_serial WHERE (Serial = @SerialNo OR EncodedEPC = @SerialNo) AND IsActive = 1 ORDER BY ItemSerialId DESC LIMIT 1",
                new { SerialNo = serialNo }));
        }

        #endregion --Item--

        #region --Reference number--

        /// <summary>
        /// The next reference number of an order (isOrder), an adjustment (isAdjustment) or a
        /// picking (isPicking): the prefix parameter, then the date written with the format
        /// parameter, whose 'c' characters give the width of the running count of documents of that
        /// kind created this month plus 1 ("ORD" + "yyyyMMcccc" gives ORD2025110007). The first
        /// flag set decides; the settings of company 1 apply.
        /// </summary>
        public static string GetOrderNumber(bool isOrder, bool isAdjustment = false, bool isPicking = false)
        {
            const int companyId = 1;
            SystemParameter prefixParameter = SystemParameter.OrderPrefix;
            SystemParameter formatParameter = SystemParameter.OrderFormat;
            string table = "a_order";
            if (!isOrder && isAdjustment)
            {
                prefixParameter = SystemParameter.AdjustmentPrefix;
                formatParameter = SystemParameter.AdjustmentFormat;
                table = "a_adjustment";
            }
            else if (!isOrder && isPicking)
            {
                prefixParameter = SystemParameter.PickingPrefix;
                formatParameter = SystemParameter.PickingFormat;
                table = "a_picking";
            }

            string prefix = GetSystemParameter<string>(companyId, prefixParameter) ?? string.Empty;
            string format = GetSystemParameter<string>(companyId, formatParameter) ?? string.Empty;

            DateTime now = DateTime.Now;
            int padding = format.Count(c => c == 'c' || c == 'C');
            string datePart = now.ToString(format.Replace("c", string.Empty).Replace("C", string.Empty), CultureInfo.InvariantCulture);

            DateTime monthStart = new DateTime(now.Year, now.Month, 1);
            int count = WithConnection(null, conn => conn.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM " + table + " WHERE CreatedDate >= @From AND CreatedDate < @To",
                new { From = monthStart, To = monthStart.AddMonths(1) })) + 1;

            return prefix + datePart + count.ToString(CultureInfo.InvariantCulture).PadLeft(padding, '0');
        }

        #endregion --Reference number--

        #region --RFID--

        /// <summary>An active reader by its station name and reader name.</summary>
        public static a_rfid_reader GetRfidReader(string stationName, string readerName)
        {
            return WithConnection(null, conn => conn.QueryFirstOrDefault<a_rfid_reader>(
                @"SELECT r.* FROM a_rfid_reader r INNER JOIN a_rfid_station s ON s.RfidStationId = r.RfidStationId
                  WHERE s.Name = @StationName AND r.ReaderName = @ReaderName AND r.IsActive = 1 LIMIT 1",
                new { StationName = stationName, ReaderName = readerName }));
        }

        #endregion --RFID--

        #region --Submission--

        /// <summary>
        /// The status last logged for a handheld submission id ("1" started, "2" done, as the
        /// callers log it), or "0" when the id has not been seen (or is empty), so a resent
        /// submission can be answered without processing it twice.
        /// </summary>
        public static string CheckDuplicateSubmission(string submissionId)
        {
            if (string.IsNullOrEmpty(submissionId))
                return "0";

            return WithConnection(null, conn => conn.QueryFirstOrDefault<string>(
                "SELECT Status FROM a_submission_log WHERE SubmissionId = @SubmissionId",
                new { SubmissionId = submissionId })) ?? "0";
        }

        /// <summary>
        /// Records the status of a handheld submission id, keeping one row per id.
        /// </summary>
        public static void LogSubmission(string submissionId, int userId, string status)
        {
            if (string.IsNullOrEmpty(submissionId))
                return;

            WithConnection(null, conn => conn.Execute(
                @"INSERT INTO a_submission_log (SubmissionId, UserId, Status, CreatedDate) VALUES (@SubmissionId, @UserId, @Status, NOW(3))
                  ON DUPLICATE KEY UPDATE UserId = @UserId, Status = @Status, UpdatedDate = NOW(3)",
                new { SubmissionId = submissionId, UserId = userId, Status = status }));
        }

        /// <summary>
        /// The same check for the numeric submission ids the handhelds send; 0 stands for no id.
        /// </summary>
        public static string CheckDuplicateSubmission(long submissionId)
        {
            return CheckDuplicateSubmission(submissionId == 0 ? null : submissionId.ToString());
        }

        public static string CheckDuplicateSubmission(ulong submissionId)
        {
            return CheckDuplicateSubmission(submissionId == 0 ? null : submissionId.ToString());
        }

        public static void LogSubmission(long submissionId, int userId, string status)
        {
            LogSubmission(submissionId == 0 ? null : submissionId.ToString(), userId, status);
        }

        #endregion --Submission--

        #region --Picking notification and integration--

        /// <summary>
        /// Pushes (FCM) to the handhelds of the "Transfer Order" recipients of the order's
        /// warehouse and destination warehouse that the order has been picked, with its picked
        /// quantity.
        /// </summary>
        public static async Task SendPickingFCMNotification(int compId, a_order order, List<a_picking_detail> pickingDetails)
        {
            var recipients = await NotificationHelper.GetNotififyRecipients("Transfer Order", order.WarehouseId, order.DestinationWarehouseId);
            if (recipients == null)
                return;

            string title = "Transfer Picking Completed";
            string body = $"Order {order.RefNo} has been picked. [Picked Qty: {pickingDetails.Sum(x => x.PickedQty):0.##}, Picked Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}]";
            foreach (int userId in recipients.HHTRecipients.Distinct())
            {
                await NotificationHelper.PushNotification(userId, title, body, "Picking");
            }
        }

        /// <summary>
        /// Sends the picked lines of a DODN order to the ERP as a DO/DN request (from the order's
        /// sub-warehouse to its destination sub-warehouse), on behalf of the order's creator.
        /// </summary>
        public static async Task<JsonDefaultResponse> SendPickingIntegrationAsync(int compId, a_order order, List<a_picking_detail> pickingDetails)
        {
            string username = WithConnection(null, conn => conn.QueryFirstOrDefault<string>(
                "SELECT Username FROM a_user WHERE UserId = @UserId", new { UserId = order.CreatedBy }));

            var model = new Cyrivel.Core.Models.Pelvilix.DODNAdjustmentModel
            {
                WHSL = order.SubWarehouseId.HasValue ? GetSubWarehouse(order.SubWarehouseId.Value)?.Code : null,
                TWSL = order.DestinationSubWarehouseId.HasValue ? GetSubWarehouse(order.DestinationSubWarehouseId.Value)?.Code : null,
                WHLO = GetWarehouse(order.WarehouseId).Code,
                RPDT = DateTime.Now.ToString("yyyyMMdd"),
                RORN = order.RefNo,
                MSGN = "",
                DODNAdjustmentDetails = pickingDetails.GroupBy(x => x.a_order_detail.ItemMasterId).Select(x => new Cyrivel.Core.Models.Pelvilix.DODNAdjustmentDetails
                {
                    ITNO = GetItemMaster(x.Key).Code,
                    ALQT = ((int)x.Sum(y => y.PickedQty)).ToString(),
                    DLQT = ((int)x.Sum(y => y.PickedQty)).ToString(),
                    TRTP = "MVL"
                }).ToList()
            };

            return await Cyrivel.Core.V1.Logics.Integration.PELVILIX.PelvilixAPI.DODNRequest(compId, order.CreatedBy, username, model, true, "TransferIssuance", order.OrderId);
        }

        /// <summary>
        /// Tells the push service (WaitingOrderPushUrl setting) that the company's waiting orders
        /// have changed, so it can notify the company's devices. Without the setting nothing is
        /// sent; a refused or failed call is logged.
        /// </summary>
        public static async Task PushWaitingOrderNotification(int companyId)
        {
            var lh = new LogHelper { Controller = "StandardHelper", Action = "PushWaitingOrderNotification" };
            string url = System.Configuration.ConfigurationManager.AppSettings["WaitingOrderPushUrl"];
            if (string.IsNullOrWhiteSpace(url))
            {
                lh.Log(companyId, "PUSH_WAITING_ORDER", "No WaitingOrderPushUrl setting: waiting order notification not sent");
                return;
            }

            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    var body = new { CompanyId = companyId, Event = "WaitingOrder", Date = DateTime.Now };
                    var content = new System.Net.Http.StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(url, content);
                    if (!response.IsSuccessStatusCode)
                    {
                        lh.Log(companyId, "PUSH_WAITING_ORDER", "Waiting order notification refused: " + (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync());
                    }
                }
            }
            catch (Exception ex)
            {
                lh.ExceptionLog(companyId, "PUSH_WAITING_ORDER", ex);
            }
        }

        #endregion --Picking notification and integration--

        #region --Transfer document printing and integration--

        /// <summary>Base address of the document print service (PrintService:URISettings:BaseUri).</summary>
        public static string PrintServiceBaseUri;

        /// <summary>Endpoint of the print service for transfer DO documents (PrintService:URISettings:PrintTransferDOEndpoint).</summary>
        public static string PrintTransferDOEndpoint;

        /// <summary>
        /// Asks the print service to print the documents of an issued transfer: the picking list
        /// and the delivery order of the order, on printer 2 when the company has it active,
        /// otherwise on printer 1. The answer says whether the service took the job; a failed
        /// call is logged and answered with Success = false.
        /// </summary>
        public static async Task<JsonDefaultResponse> CallPrintTransferDODocuments(a_order order, a_picking picking, a_delivery_order deliveryOrder, bool isPrinter2Active)
        {
            var resp = new JsonDefaultResponse();
            var lh = new LogHelper { Controller = "StandardHelper", Action = "CallPrintTransferDODocuments" };

            try
            {
                var job = new
                {
                    order.OrderId,
                    order.RefNo,
                    order.DocType,
                    order.WarehouseId,
                    order.DestinationWarehouseId,
                    picking.PickingId,
                    deliveryOrder.DeliveryOrderId,
                    deliveryOrder.DeliveryRefNo,
                    Printer = isPrinter2Active ? 2 : 1
                };

                using (var client = new System.Net.Http.HttpClient())
                {
                    client.BaseAddress = new Uri(PrintServiceBaseUri);

                    var content = new System.Net.Http.StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(job), System.Text.Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(PrintTransferDOEndpoint, content);

                    resp.Success = response.IsSuccessStatusCode;
                    resp.Message = await response.Content.ReadAsStringAsync();
                }

                if (!resp.Success)
                {
                    lh.Log(order.CompanyId, "PRINT_TRANSFER_DO", "Printing of transfer " + order.RefNo + " refused: " + resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                lh.ExceptionLog(order.CompanyId, "PRINT_TRANSFER_DO", ex);
            }

            return resp;
        }

        /// <summary>
        /// Sends an issued order to the company's ERP: the picked lines of the order's pickings
        /// go out as a DO/DN request (see SendPickingIntegrationAsync). index is the order's
        /// 1-based place in the batch it was issued in, used in the log of a failed send. Only
        /// an a_order with its a_delivery_order can be sent.
        /// </summary>
        public static async Task<JsonDefaultResponse> CallIntegration<TOrder, TDeliveryOrder>(TOrder order, TDeliveryOrder deliveryOrder, int userId, int index, a_company company)
        {
            var issuedOrder = (object)order as a_order;
            if (issuedOrder == null || !((object)deliveryOrder is a_delivery_order))
                throw new NotSupportedException("No integration for " + typeof(TOrder).Name + " with " + typeof(TDeliveryOrder).Name);

            var lh = new LogHelper { Controller = "StandardHelper", Username = AclHelper.GetUserName(userId), Action = "CallIntegration" };
            var pickingDetails = issuedOrder.a_picking.SelectMany(x => x.a_picking_detail).ToList();

            var resp = await SendPickingIntegrationAsync(company.CompanyId, issuedOrder, pickingDetails);
            if (!resp.Success)
            {
                lh.Log(company.CompanyId, "INTEGRATION", "Integration of order " + index + " (" + issuedOrder.RefNo + ") failed: " + resp.Message);
            }

            return resp;
        }

        #endregion --Transfer document printing and integration--

        #region --Picking--

        /// <summary>
        /// The total quantity of a picking list: the sum of its detail lines (0 when it has none).
        /// </summary>
        public static decimal GetPickingQty(JsonItemSerialList pickingList)
        {
            if (pickingList == null || pickingList.Details == null)
                return 0;
            return pickingList.Details.Sum(x => x.Qty);
        }

        /// <summary>
        /// The location in a warehouse where picked stock goes: its issuance staging bin, or null
        /// when the warehouse has none.
        /// </summary>
        public static a_bin GetWarehouseLocation(int warehouseId)
        {
            return GetStagingBinLocation(warehouseId, null, isIssuance: true);
        }

        /// <summary>
        /// The active entity group of that code (the group of entities, and so of warehouses, that
        /// one company owns), or null.
        /// </summary>
        public static a_entity_group GetGroup(string groupCode)
        {
            if (string.IsNullOrWhiteSpace(groupCode))
                return null;
            return WithConnection(null, conn => conn.QueryFirstOrDefault<a_entity_group>(
                "SELECT * FROM a_entity_group WHERE Code = @Code AND IsActive = 1 ORDER BY EntityGroupId LIMIT 1", new { Code = groupCode.Trim() }));
        }

        /// <summary>
        /// The flow set for a kind of transaction (a_system_transaction_type.TransactionFlow, by the
        /// TransactionType number); 0 when none is set.
        /// </summary>
        public static int GetSystemTransactionType(int transactionType)
        {
            return WithConnection(null, conn => conn.QueryFirstOrDefault<int?>(
                "SELECT TransactionFlow FROM a_system_transaction_type WHERE TransactionTypeId = @TransactionTypeId AND IsActive = 1 LIMIT 1",
                new { TransactionTypeId = transactionType })) ?? 0;
        }

        /// <summary>
        /// The company's current transaction date (system parameter CurrentTransactionDate); today
        /// when the company has none set.
        /// </summary>
        public static DateTime GetCurrentTransactionDate(int companyId)
        {
            return GetSystemParameter<DateTime>(companyId, SystemParameter.CurrentTransactionDate, DateTime.Today);
        }

        /// <summary>
        /// The unit of measure of an item that one serial of that quantity makes: the item's active
        /// UOM whose multiplier equals the quantity (12 pieces are one box of 12), or null.
        /// </summary>
        public static ItemUomMaster GetItemUomMaster(int itemMasterId, decimal qty)
        {
            return WithConnection(null, conn => conn.QueryFirstOrDefault<ItemUomMaster>(
                "SELECT ItemUomId, Code AS UomCode, Multiplier FROM a_item_uom WHERE ItemMasterId = @ItemMasterId AND Multiplier = @Qty AND IsActive = 1 ORDER BY IsBase DESC, ItemUomId LIMIT 1",
                new { ItemMasterId = itemMasterId, Qty = qty }));
        }

        /// <summary>
        /// The order body sent to the outside system for one picked line: the transaction number as
        /// the order number, with the line's item, UOM, line number, quantity and EPC.
        /// </summary>
        public static JsonIntegrationOrder CreateJsonIntegrationOrderObject(JsonItemSerialListDetail picking, string tranNo)
        {
            return new JsonIntegrationOrder
            {
                OrderNo = tranNo,
                OrderDetails = new List<JsonIntegationOrderDetails>
                {
                    new JsonIntegationOrderDetails
                    {
                        ItemMasterCode = picking.ItemMasterCode,
                        ItemUomCode = picking.ItemUomCode,
                        LineNo = picking.LineNo,
                        OrderQty = picking.Qty,
                        EpcCode = picking.EpcNo,
                    }
                }
            };
        }

        #endregion --Picking--

        #region --Transaction log and export--

        /// <summary>
        /// Records a change of order lines in the order history: each listed line (a picking line
        /// for Picking, an order line for Order) is read again as it stands now and kept as the new
        /// value beside the old value the caller took before the change. A deleted picking line is
        /// an unpick; a deleted line of another order is a cancelled document.
        /// </summary>
        public static async Task CUSTransaction(Cyrivel.Core.V2.Models.CUSTransactionModel transaction)
        {
            if (transaction == null || transaction.TransactionList == null || transaction.TransactionList.Count == 0)
                return;

            using (var connection = NewConnection())
            {
                await connection.OpenAsync();
                foreach (var tran in transaction.TransactionList)
                {
                    foreach (var detail in tran.TransactionDetail)
                    {
                        object current = null;
                        if (tran.OrderType == OrderType.Picking)
                            current = await connection.QueryFirstOrDefaultAsync<a_picking_detail>("select * from a_picking_detail where PickingDetailId = @Id", new { Id = detail.DetailId });
                        else if (tran.OrderType == OrderType.Order)
                            current = await connection.QueryFirstOrDefaultAsync<a_order_detail>("select * from a_order_detail where OrderDetailId = @Id", new { Id = detail.DetailId });
                        if (current != null)
                        {
                            detail.JsonNewValue = Newtonsoft.Json.JsonConvert.SerializeObject(current);
                            detail.IsEdited = detail.JsonOldValue != detail.JsonNewValue;
                        }
                    }
                }
            }

            var operation = transaction.TransactionOrderType == OrderType.Picking ? OperationType.UnpickSerial : OperationType.CancelDoc;
            await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionWithConnAsync(
                transaction.TransactionList,
                transaction.CreatedBy,
                null,
                null,
                transaction.CompanyId,
                operation);
        }

        /// <summary>
        /// Writes the log's Transactions as inventory transactions (a_item_tran and its details),
        /// made by the log's user, address and company, under a transaction id taken from the
        /// log's CreatedDate (yyyyMMddHHmmssfff).
        /// </summary>
        public static async Task CreateTransactionLog(Cyrivel.Core.V2.Models.TransactionModel transactionLog)
        {
            if (transactionLog.Transactions == null || transactionLog.Transactions.Count == 0)
                return;

            await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSerialTransactionWithConnAsync(
                transactionLog.CreatedDate.ToString("yyyyMMddHHmmssfff"),
                transactionLog.Transactions,
                transactionLog.CreatedBy,
                transactionLog.Username,
                transactionLog.ClientIP,
                transactionLog.CompanyId,
                transactionLog.Transactions.First().TransactionType);
        }

        /// <summary>
        /// Writes the inventory transactions of one batch (a_item_tran rows whose TransactionId is
        /// the batch code) to Export/{batchCode}.csv beside the program, one line per serial, for
        /// the integration to pick up. A batch with no transactions writes no file.
        /// </summary>
        public static async Task ExportAndGenerateCSVFile(string batchCode)
        {
            var rows = (await WithConnectionAsync(null, conn => conn.QueryAsync(
                @"SELECT t.TransactionId, t.TranType, t.TransactionDate, w.Code AS WarehouseCode,
                         m.Code AS ItemCode, s.Serial, d.Qty
                  FROM a_item_tran t
                  INNER JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId
                  INNER JOIN a_item_master m ON m.ItemMasterId = t.ItemMasterId
                  LEFT JOIN a_item_serial s ON s.ItemSerialId = d.ItemSerialId
                  LEFT JOIN a_warehouse w ON w.WarehouseId = t.TransactionWarehouseId
                  WHERE t.TransactionId = @TransactionId
                  ORDER BY t.ItemTranId, d.ItemTranDetailId", new { TransactionId = batchCode }))).ToList();

            if (rows.Count == 0)
                return;

            Func<object, string> field = value =>
            {
                string text = value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
            };

            var lines = new List<string> { "TransactionId,TranType,TransactionDate,WarehouseCode,ItemCode,Serial,Qty" };
            foreach (var row in rows)
            {
                lines.Add(String.Join(",", new object[] { row.TransactionId, row.TranType, row.TransactionDate, row.WarehouseCode, row.ItemCode, row.Serial, row.Qty }.Select(field)));
            }

            string folder = System.IO.Path.Combine(AppContext.BaseDirectory, "Export");
            System.IO.Directory.CreateDirectory(folder);
            await System.IO.File.WriteAllLinesAsync(System.IO.Path.Combine(folder, $"{batchCode}.csv"), lines);
        }

        #endregion --Transaction log and export--
    }
}

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>The V2 name of the shared look-ups; see Cyrivel.Core.Helpers.StandardHelper.</summary>
    public class StandardHelper : Cyrivel.Core.Helpers.StandardHelper
    {
    }
}

namespace Cyrivel.Core.V1.Helpers
{
    /// <summary>The V1 name of the shared look-ups; see Cyrivel.Core.Helpers.StandardHelper.</summary>
    public class StandardHelper : Cyrivel.Core.Helpers.StandardHelper
    {
    }
}
