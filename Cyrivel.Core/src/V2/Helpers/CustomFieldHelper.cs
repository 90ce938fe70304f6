/*
 * Reads custom field definitions and renders stored custom field values as display text, all
 * through the Entity Framework context CyrivelDataEntities. GetAllCustomField returns the active
 * field definitions for a database name, but only when the company has custom fields switched on.
 * Each Get…CustomFieldData method finds one row in a per-record-kind extension table by record id
 * and field detail id, then formats it by a Type code: 2 numeric, 3 date, 4 yes/no, anything else
 * the string column. Every method opens its own context and keeps no state, so calls need no
 * order. GetConnection builds a raw MySQL connection from the same configured connection string.
 */
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Has no fields; every member creates the context or connection it needs inside the call.
    /// </summary>
    public class CustomFieldHelper
    {
        /// <summary>
        /// Builds the list of active field definitions for one database name. The list is empty,
        /// never null, in four cases: the company id is unknown, the company has the switch off, no
        /// enabled definition matches the name, or none of its details are active. Example: a
        /// company with EnableCustomField true and one enabled a_custom_field row for DatabaseName
        /// holding three details, two of them active, yields two entries.
        /// </summary>
        public static List<CustomFieldFormat> GetAllCustomField(int CompanyId, string DatabaseName)
        {
            // Each call gets a new context, so nothing it reads is shared with other calls.
            var cyrivelDB = new CyrivelDataEntities();
            var listResult = new List<CustomFieldFormat>();

            //only bring back if company custom field is enabled
            var company = cyrivelDB.a_company.Find(CompanyId);
            // The null check must come first: Find returns null for an unknown id, and reading
            // EnableCustomField on that would throw.
            if (company != null && company.EnableCustomField)
            {
                //only bring back if it's turned on
                var customFieldFirst = cyrivelDB.a_custom_field.FirstOrDefault(s=>s.Database==DatabaseName && s.EnableCustomField);
                // The definition is matched by database name and its own switch only; CompanyId
                // plays no part in this query beyond the gate above. When several enabled rows
                // share a name, FirstOrDefault uses just one, and the query sets no order among
                // them.
                if (customFieldFirst != null)
                {
                    // Inactive details are skipped. The output keeps whatever order the detail
                    // collection enumerates in.
                    foreach (var item in customFieldFirst.a_custom_field_detail.Where(s => s.IsActive))
                    {
                        // Copies five columns of each detail into a CustomFieldFormat, so callers
                        // get these objects rather than entity rows. CustomFieldDetailId is the
                        // same id the value getters below match against.
                        CustomFieldFormat newCF = new CustomFieldFormat
                        {
                            CustomFieldDetailId = item.CustomFieldDetailId,
                            FieldName = item.FieldName,
                            FieldType = item.FieldType,
                            IsCompulsory = item.IsCompulsory,
                            ToDisplay = item.ToDisplay

                        };

                        listResult.Add(newCF);

                    }
                }
            }

            // Still empty when any gate above failed.
            return listResult;
        }

        /// <summary>
        /// Gives code that runs SQL directly an ADO.NET MySqlConnection instead of going through
        /// the context. The connection is returned unopened; the caller opens it and disposes it.
        /// </summary>
        internal static MySqlConnection GetConnection()
        {
            // Reads the same named entry the context uses. If that entry is absent, the indexer
            // yields null and the ToString call throws a NullReferenceException.
            string conct_string = System.Configuration.ConfigurationManager.ConnectionStrings["CyrivelDataEntities"].ToString();

            // An Entity Framework connection string starts with metadata= and wraps the real
            // provider string, which MySqlConnection cannot parse. ToLower makes the prefix test
            // case-insensitive, and a plain MySQL string skips this block unchanged.
            if (conct_string.ToLower().StartsWith("metadata="))
            {
                // The builder splits the string into its metadata, provider and provider
                // connection string parts; only the provider connection string is kept.
                System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder efBuilder = new System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder(conct_string);
                conct_string = efBuilder.ProviderConnectionString;
            }

            return new MySqlConnection(conct_string);

        }


        /// <summary>
        /// Renders one custom field value of one company as text. It reads the single a_company_ext
        /// row matching both the company id and the field detail id. Only the column that Type
        /// selects is read; the row's other value columns are ignored.
        /// </summary>
        public static string GetCompanyCustomFieldData(int CompanyId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            // Returned unchanged when no row matches, so a missing value and an unknown id both
            // give an empty string.
            string result = "";
            // Both ids must match. If several rows share the pair, FirstOrDefault takes just one
            // of them.
            var item = cyrivelDB.a_company_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.CompanyId == CompanyId);
            if (item != null)
            {
                if (Type == 2)
                {
                    // "#.####" has only optional digit placeholders. So 42 gives "42", and if the
                    // column holds fractions, 2.5 gives "2.5" and longer fractions are rounded to
                    // four places. A stored zero prints as an empty string, the same result as a
                    // null IntValue.
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    // Day and month are padded to two digits and the year has four. In a .NET
                    // custom format "/" is the current culture's date separator, so the printed
                    // separator follows the thread culture. A null date gives an empty string.
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    // A null BitValue gives "No", the same text as false, so the text cannot tell
                    // an unset flag from a false one; only true gives "Yes".
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    // Catches every code other than 2, 3 and 4, including 1, 0 and negative
                    // values. StringValue is returned as stored, with no formatting.
                    result = item.StringValue;
                }

            }

            // Either the empty default or the text produced by the branch that Type selected.
            return result;
        }

        /// <summary>
        /// Same lookup and formatting as the company getter, against a_entity_group_ext keyed by
        /// EntityGroupId.
        /// </summary>
        public static string GetEntityGroupCustomFieldData(int EntityGroupId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            // A row is found only when both EntityGroupId and CustomFieldDetailId match; a group
            // with no value saved for this field gives an empty string.
            var item = cyrivelDB.a_entity_group_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.EntityGroupId == EntityGroupId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a_entity_ext keyed by EntityId and renders the value with the same Type codes.
        /// </summary>
        public static string GetEntityCustomFieldData(int EntityId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_entity_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.EntityId == EntityId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    // Code 3 reads only DateTimeValue; a date saved in StringValue is not
                    // consulted here.
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a user's value from a_user_ext keyed by UserId.
        /// </summary>
        public static string GetUserCustomFieldData(int UserId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_user_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.UserId == UserId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    // Code 4 returns the fixed words "Yes" or "No", whatever the culture.
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a customer's value from a_customer_ext keyed by CustomerId.
        /// </summary>
        public static string GetCustomerCustomFieldData(int CustomerId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            // Each call runs its own query on a new context; rendering several fields for one
            // customer means one query per field.
            var item = cyrivelDB.a_customer_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.CustomerId == CustomerId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a vendor's value from a_vendor_ext keyed by VendorId.
        /// </summary>
        public static string GetVendorCustomFieldData(int VendorId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_vendor_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.VendorId == VendorId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    // For the string fallback the caller gets the stored text itself, not the
                    // empty default.
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a notification's value from a_notification_ext keyed by NotificationId.
        /// </summary>
        public static string GetNotificationCustomFieldData(int NotificationId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_notification_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.NotificationId == NotificationId);
            if (item != null)
            {
                if (Type == 2)
                {
                    // Zero and null both print as an empty string here, as in every numeric branch
                    // of this class.
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a unit-of-measure value from a_item_uom_ext keyed by ItemUomId.
        /// </summary>
        public static string GetItemUomCustomFieldData(int ItemUomId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            // An id that matches no row, such as 0 when no row uses it, falls through to the empty
            // default.
            var item = cyrivelDB.a_item_uom_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ItemUomId == ItemUomId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads an item brand's value from a_item_brand_ext keyed by ItemBrandId.
        /// </summary>
        public static string GetItemBrandCustomFieldData(int ItemBrandId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_item_brand_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ItemBrandId == ItemBrandId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    // Null or false both give "No".
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads an item group's value from a_item_group_ext keyed by ItemGroupId.
        /// </summary>
        public static string GetItemGroupCustomFieldData(int ItemGroupId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_item_group_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ItemGroupId == ItemGroupId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    // The date text has no time part; any time of day in DateTimeValue is dropped.
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads an item master's value from a_item_master_ext keyed by ItemMasterId.
        /// </summary>
        public static string GetItemMasterCustomFieldData(int ItemMasterId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            // The record id and field detail id together pick the row; the Type code plays no part
            // in the lookup.
            var item = cyrivelDB.a_item_master_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ItemMasterId == ItemMasterId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a value from a_item_master_alt_ext keyed by ItemMasterAltId.
        /// </summary>
        public static string GetItemMasterAltCustomFieldData(int ItemMasterAltId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_item_master_alt_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ItemMasterAltId == ItemMasterAltId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    // Any code outside 2 to 4 lands here.
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a warehouse's value from a_warehouse_ext keyed by WarehouseId.
        /// </summary>
        public static string GetWarehouseCustomFieldData(int WarehouseId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_warehouse_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.WarehouseId == WarehouseId);
            if (item != null)
            {
                if (Type == 2)
                {
                    // Example: a stored 7 gives "7" and a stored 0 gives "".
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a region's value from a_region_ext keyed by RegionId.
        /// </summary>
        public static string GetRegionCustomFieldData(int RegionId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_region_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.RegionId == RegionId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a zone's value from a_zone_ext keyed by ZoneId.
        /// </summary>
        public static string GetZoneCustomFieldData(int ZoneId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_zone_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ZoneId == ZoneId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    // A true bit is the only way to get "Yes".
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a bin's value from a_bin_ext keyed by BinId.
        /// </summary>
        public static string GetBinCustomFieldData(int BinId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            // When no row exists, none of the Type branches runs.
            var item = cyrivelDB.a_bin_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.BinId == BinId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Takes the receiving id as a long. C# binds a long argument to this overload and an int
        /// argument to the int overload further down; both read a_receiving_ext in the same way.
        /// </summary>
        public static string GetReceivingCustomFieldData(long ReceivingId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            // The long parameter is compared with the ReceivingId column inside the query.
            var item = cyrivelDB.a_receiving_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ReceivingId == ReceivingId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a disposal reason's value from a_dispose_reason_ext keyed by DisposeReasonId.
        /// </summary>
        public static string GetDisposeReasonCustomFieldData(int DisposeReasonId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_dispose_reason_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.DisposeReasonId == DisposeReasonId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a vehicle's value from a_vehicle_ext keyed by VehicleId.
        /// </summary>
        public static string GetVehicleCustomFieldData(int VehicleId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_vehicle_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.VehicleId == VehicleId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    // The separator in the date text follows the current culture, as in the other
                    // date branches.
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a stock count's value from a_stock_count_ext keyed by StockCountId.
        /// </summary>
        public static string GetStockCountCustomFieldData(int StockCountId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_stock_count_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.StockCountId == StockCountId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a stock count parameter's value from a_stock_count_parameter_ext keyed by
        /// StockCountParameterId.
        /// </summary>
        public static string GetStockCountParameterCustomFieldData(int StockCountParameterId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_stock_count_parameter_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.StockCountParameterId == StockCountParameterId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Int overload of the receiving getter, chosen for int arguments. A long argument does not
        /// convert implicitly to int, so it goes to the long overload instead.
        /// </summary>
        public static string GetReceivingCustomFieldData(int ReceivingId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_receiving_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ReceivingId == ReceivingId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a receiving line's value from a_receiving_detail_ext keyed by ReceivingDetailId,
        /// separate from the header table read by the receiving getters.
        /// </summary>
        public static string GetReceivingDetailCustomFieldData(int ReceivingDetailId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_receiving_detail_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ReceivingDetailId == ReceivingDetailId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads an order's value from a_order_ext keyed by OrderId.
        /// </summary>
        public static string GetOrderCustomFieldData(int OrderId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_order_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.OrderId == OrderId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads an order line's value from a_order_detail_ext keyed by OrderDetailId.
        /// </summary>
        public static string GetOrderDetailCustomFieldData(int OrderDetailId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            // Line values are matched by the detail id alone; the parent order id is not part of
            // the query.
            var item = cyrivelDB.a_order_detail_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.OrderDetailId == OrderDetailId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a picking's value from a_picking_ext keyed by PickingId.
        /// </summary>
        public static string GetPickingCustomFieldData(int PickingId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_picking_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.PickingId == PickingId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a picking line's value from a_picking_detail_ext keyed by PickingDetailId.
        /// </summary>
        public static string GetPickingDetailCustomFieldData(int PickingDetailId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_picking_detail_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.PickingDetailId == PickingDetailId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a packing's value from a_packing_ext keyed by PackingId.
        /// </summary>
        public static string GetPackingCustomFieldData(int PackingId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_packing_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.PackingId == PackingId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a delivery order's value from a_delivery_order_ext keyed by DeliveryOrderId.
        /// </summary>
        public static string GetDeliveryOrderCustomFieldData(int DeliveryOrderId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_delivery_order_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.DeliveryOrderId == DeliveryOrderId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a discrepancy's value from a_discrepancy_ext keyed by DiscrepancyId.
        /// </summary>
        public static string GetDiscrepancyCustomFieldData(int DiscrepancyId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_discrepancy_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.DiscrepancyId == DiscrepancyId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a discrepancy line's value from a_discrepancy_detail_ext keyed by
        /// DiscrepancyDetailId.
        /// </summary>
        public static string GetDiscrepancyDetailCustomFieldData(int DiscrepancyDetailId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_discrepancy_detail_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.DiscrepancyDetailId == DiscrepancyDetailId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a disposal's value from a_disposal_ext keyed by DisposalId.
        /// </summary>
        public static string GetDisposalCustomFieldData(int DisposalId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_disposal_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.DisposalId == DisposalId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            return result;
        }

        /// <summary>
        /// Reads a write-off's value from a_write_off_ext keyed by WriteOffId, with the same codes:
        /// 2 number, 3 date, 4 yes/no, otherwise the stored string.
        /// </summary>
        public static string GetWriteOffCustomFieldData(int WriteOffId, int CustomFieldDetailId, int Type)
        {
            var cyrivelDB = new CyrivelDataEntities();
            string result = "";
            var item = cyrivelDB.a_write_off_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.WriteOffId == WriteOffId);
            if (item != null)
            {
                if (Type == 2)
                {
                    result = item.IntValue.HasValue ? item.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = item.DateTimeValue.HasValue ? item.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;
                }
                else if (Type == 4)
                {
                    result = item.BitValue.HasValue ? item.BitValue.Value ? "Yes" : "No" : "No";
                }
                else
                {
                    result = item.StringValue;
                }

            }

            // An empty string when no row matched; otherwise the text from the selected branch.
            return result;
        }
       
    }
}
