/*
 * Reads custom field definitions and stored custom field values through the Entity Framework
 * context CyrivelDataEntities, and builds a raw MySQL connection from the same configured
 * connection string. GetAllCustomField returns the active field definitions for a database name,
 * but only when the given company has custom fields switched on. Each CustomFieldFormat it yields
 * carries a CustomFieldDetailId. That id, together with a record id and a type code, is what each
 * Get...CustomFieldData method takes to find one row in its own *_ext set and turn one typed
 * column into display text. The value readers share no state: each call opens its own context,
 * runs one lookup and returns a string, so they can be called in any order.
 */
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity.Core.EntityClient;
using System.Dynamic;
using System.Linq;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Holds only static methods and no fields, so nothing is carried from one call to the next.
    /// </summary>
    public class CustomFieldHelper
    {

        /// <summary>
        /// Returns an empty list, never null, in four cases: the company id is not found, the
        /// company's EnableCustomField is not true, no a_custom_field row matches DatabaseName with
        /// its own flag on, or that row has no active details. CompanyId only gates the result;
        /// which fields come back is decided by DatabaseName alone.
        /// </summary>
        public static List<Cyrivel.Data.Models.CustomFieldFormat> GetAllCustomField(int CompanyId, string DatabaseName)
        {

            // A new context per call, so the lookups below go to the database rather than to
            // anything cached by an earlier call.
            CyrivelDataEntities db = new CyrivelDataEntities();
            List<Cyrivel.Data.Models.CustomFieldFormat> listCustomfield = new List<Cyrivel.Data.Models.CustomFieldFormat>();

            // Find looks up by primary key; on a freshly created context it has no local entities
            // to return, so it queries.
            var company = db.a_company.Find(CompanyId);
            // Comparing with true lets only an explicit true through; false, or null if the column
            // allows it, skips the whole block and the empty list is returned.
            if (company != null && company.EnableCustomField == true)
            {
                // If several rows carry the same Database name with the flag on, FirstOrDefault
                // takes one of them with no ordering applied, and only that row's details are
                // returned.
                var MyOwnCustom = db.a_custom_field.FirstOrDefault(s => s.Database == DatabaseName && s.EnableCustomField == true);
                if (MyOwnCustom != null)
                {
                    // The filter is applied to the navigation collection, so it runs in memory
                    // over the loaded details rather than inside the query above. Inactive details
                    // are dropped, and output order follows the collection's order.
                    foreach (var cuz in MyOwnCustom.a_custom_field_detail.Where(s => s.IsActive == true))
                    {
                        // Only these five properties are copied, so the caller receives plain
                        // objects rather than tracked entities, and changes to them do not reach
                        // the context.
                        var _cusdata = new Cyrivel.Data.Models.CustomFieldFormat
                        {
                            CustomFieldDetailId = cuz.CustomFieldDetailId,
                            FieldName = cuz.FieldName,
                            FieldType = cuz.FieldType,
                            IsCompulsory = cuz.IsCompulsory,
                            ToDisplay = cuz.ToDisplay
                        };

                        listCustomfield.Add(_cusdata);
                    }



                }
            }

            // Still empty when any check above failed; callers can iterate it without a null
            // check.
            return listCustomfield;
        }


        /// <summary>
        /// Builds the connection but does not open it; the caller owns it and must open and dispose
        /// it. It accepts either a plain MySQL string or an Entity Framework string from the same
        /// configuration entry.
        /// </summary>
        internal static MySqlConnection GetConnection()
        {
            // If the "CyrivelDataEntities" entry is missing from configuration, the indexer
            // yields null and the ToString call throws.
            string connectionString = ConfigurationManager.ConnectionStrings["CyrivelDataEntities"].ToString();
            if (connectionString.ToLower().StartsWith("metadata="))
            {
                // The builder parses the metadata, provider and provider connection string parts;
                // a malformed value throws here.
                EntityConnectionStringBuilder entityBuilder = new EntityConnectionStringBuilder(connectionString);

                // Keeps only the inner provider part, because MySqlConnection does not accept the
                // Entity Framework keywords.
                connectionString = entityBuilder.ProviderConnectionString;
            }
            return new MySqlConnection(connectionString);
        }

        /// <summary>
        /// Type selects which column of the matching a_company_ext row is rendered: 2 formats the
        /// numeric column, 3 the date, 4 the boolean, and any other code returns the string column.
        /// Returns an empty string when no row matches both the company and the field detail.
        /// </summary>
        public static string GetCompanyCustomFieldData(int CompanyId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            // This starting value is what the caller gets when no row exists.
            var result = "";
            // Both keys must match. If several rows share them, which one is taken is not fixed,
            // because no order is given.
            var data = db.a_company_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.CompanyId == CompanyId);
            if (data != null)
            {
                if (Type == 2)
                {
                    // Traced examples: 12.5 gives "12.5", 3 gives "3" with no trailing separator,
                    // and 1.23456 gives "1.2346" after rounding to four places. A stored 0 formats
                    // as an empty string, because # prints no digit for an insignificant zero, so
                    // zero and null look the same to the caller.
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    // The slash in the pattern is the current culture's date separator, so the
                    // output follows that culture. Day comes first, then month, then a four-digit
                    // year, and the time of day is dropped.
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    // Null maps to "No" just as false does, so a caller cannot tell an unset flag
                    // from a false one.
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    // Returned as stored, so a null StringValue makes the method return null
                    // rather than an empty string, unlike the other branches.
                    result = data.StringValue;
                }


            }
            return result;
        }

        /// <summary>
        /// Applies the same rendering rules as the company reader, here to a_entity_group_ext rows
        /// keyed by EntityGroupId.
        /// </summary>
        public static string GetEntityGroupCustomFieldData(int EntityGroupId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            // One query with both conditions translated to SQL; a group with no stored value
            // yields no row and an empty result.
            var data = db.a_entity_group_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.EntityGroupId == EntityGroupId);
            if (data != null)
            {
                if (Type == 2)
                {
                    // Example: 0.5 renders as ".5", with no leading zero, because # before the
                    // separator prints nothing for a zero integer part. Under a culture whose
                    // separator is a comma, the result is ",5".
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    // Traced: true gives "Yes", false gives "No", null gives "No". The words are
                    // fixed English text and are not localized.
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    // Type codes 0, 1, 5 and any negative code all land here. Type is never
                    // validated, so an unknown code is not an error.
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_entity_ext for one EntityId. The type codes and the empty-string result for a
        /// missing row match the other readers in this class.
        /// </summary>
        public static string GetEntityCustomFieldData(int EntityId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_entity_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.EntityId == EntityId);
            if (data != null)
            {
                if (Type == 2)
                {
                    // Example: 2.00004 renders as "2", since rounding to four places leaves only
                    // zero fraction digits, and # drops them together with the separator.
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    // Two values on the same day but at different times produce identical text.
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    // No trimming or null substitution happens on this path.
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Looks up a_user_ext by UserId and CustomFieldDetailId; an unknown user gives an empty
        /// string, not an exception.
        /// </summary>
        public static string GetUserCustomFieldData(int UserId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_user_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.UserId == UserId);
            if (data != null)
            {
                if (Type == 2)
                {
                    // Example: -7.25 renders as "-7.25"; a single-section pattern keeps the minus
                    // sign.
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    // dd and MM pad to two digits, so the third day of the ninth month shows as 03
                    // and 09.
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_customer_ext for one CustomerId and formats the selected column by Type.
        /// </summary>
        public static string GetCustomerCustomFieldData(int CustomerId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_customer_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.CustomerId == CustomerId);
            if (data != null)
            {
                if (Type == 2)
                {
                    // Large values keep every integer digit: 1234567 renders as "1234567", with no
                    // group separators, because the pattern has no comma.
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    // A null flag falls to "No" through the outer conditional, before the inner
                    // one is reached.
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_vendor_ext for one VendorId; each call opens its own context, so reading several
        /// fields means one query per field.
        /// </summary>
        public static string GetVendorCustomFieldData(int VendorId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_vendor_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.VendorId == VendorId);
            if (data != null)
            {
                if (Type == 2)
                {
                    // When IntValue is null, this branch gives "", the same text a stored 0
                    // produces.
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    // Any code other than 2, 3 or 4 reaches here, including a code whose row holds
                    // its value in another column, so the result can be null or a stale string.
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_notification_ext for one NotificationId with the shared Type rules.
        /// </summary>
        public static string GetNotificationCustomFieldData(int NotificationId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_notification_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.NotificationId == NotificationId);
            if (data != null)
            {
                if (Type == 2)
                {
                    // Example: 99.99999 rounds to "100", because five fractional digits exceed the
                    // four # places.
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_item_uom_ext for one ItemUomId; a missing row yields an empty string.
        /// </summary>
        public static string GetItemUomCustomFieldData(int ItemUomId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_item_uom_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ItemUomId == ItemUomId);
            if (data != null)
            {
                if (Type == 2)
                {
                    // Four fractional places at most: 0.12345 gives ".1235".
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_item_brand_ext for one ItemBrandId.
        /// </summary>
        public static string GetItemBrandCustomFieldData(int ItemBrandId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_item_brand_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ItemBrandId == ItemBrandId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    // Only a stored true yields "Yes".
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_item_group_ext for one ItemGroupId using the shared Type codes.
        /// </summary>
        public static string GetItemGroupCustomFieldData(int ItemGroupId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_item_group_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ItemGroupId == ItemGroupId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    // The date text uses the current thread culture's separator, so the same value
                    // can render differently on servers with other culture settings.
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_item_master_ext for one ItemMasterId.
        /// </summary>
        public static string GetItemMasterCustomFieldData(int ItemMasterId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_item_master_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ItemMasterId == ItemMasterId);
            if (data != null)
            {
                if (Type == 2)
                {
                    // Example: 10 renders as "10"; trailing integer zeros are kept, since they are
                    // significant.
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_item_master_alt_ext for one ItemMasterAltId; the rules match the item master
        /// reader.
        /// </summary>
        public static string GetItemMasterAltCustomFieldData(int ItemMasterAltId, int CustomFieldDetailId, int Type)
        {

            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_item_master_alt_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ItemMasterAltId == ItemMasterAltId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    // A null string column comes back as null on this path.
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_warehouse_ext for one WarehouseId.
        /// </summary>
        public static string GetWarehouseCustomFieldData(int WarehouseId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_warehouse_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.WarehouseId == WarehouseId);
            if (data != null)
            {
                if (Type == 2)
                {
                    // Example: 0.00001 rounds to zero at four places, so it renders as an empty
                    // string.
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_region_ext for one RegionId.
        /// </summary>
        public static string GetRegionCustomFieldData(int RegionId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_region_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.RegionId == RegionId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_zone_ext for one ZoneId.
        /// </summary>
        public static string GetZoneCustomFieldData(int ZoneId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_zone_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ZoneId == ZoneId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_bin_ext for one BinId.
        /// </summary>
        public static string GetBinCustomFieldData(int BinId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_bin_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.BinId == BinId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Takes a long id. A call with an int argument binds to the int overload further down
        /// instead; both read a_receiving_ext with identical rules.
        /// </summary>
        public static string GetReceivingCustomFieldData(long ReceivingId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            // The long parameter is compared directly against ReceivingId in the query.
            var data = db.a_receiving_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ReceivingId == ReceivingId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_dispose_reason_ext for one DisposeReasonId.
        /// </summary>
        public static string GetDisposeReasonCustomFieldData(int DisposeReasonId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_dispose_reason_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.DisposeReasonId == DisposeReasonId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }

        /// <summary>
        /// Reads a_vehicle_ext for one VehicleId.
        /// </summary>
        public static string GetVehicleCustomFieldData(int VehicleId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_vehicle_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.VehicleId == VehicleId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }

        /// <summary>
        /// Reads a_stock_count_ext for one StockCountId.
        /// </summary>
        public static string GetStockCountCustomFieldData(int StockCountId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_stock_count_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.StockCountId == StockCountId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }

        /// <summary>
        /// Reads a_stock_count_parameter_ext for one StockCountParameterId.
        /// </summary>
        public static string GetStockCountParameterCustomFieldData(int StockCountParameterId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_stock_count_parameter_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.StockCountParameterId == StockCountParameterId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }

        /// <summary>
        /// This is the int overload of the receiving reader. Apart from the parameter type it
        /// behaves like the long one, so a call with an int variable or literal lands here.
        /// </summary>
        public static string GetReceivingCustomFieldData(int ReceivingId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_receiving_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ReceivingId == ReceivingId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_receiving_detail_ext for one ReceivingDetailId, so a detail line's values are
        /// looked up separately from its receiving header.
        /// </summary>
        public static string GetReceivingDetailCustomFieldData(int ReceivingDetailId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_receiving_detail_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.ReceivingDetailId == ReceivingDetailId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }

        /// <summary>
        /// Reads a_order_ext for one OrderId.
        /// </summary>
        public static string GetOrderCustomFieldData(int OrderId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_order_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.OrderId == OrderId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_order_detail_ext for one OrderDetailId.
        /// </summary>
        public static string GetOrderDetailCustomFieldData(int OrderDetailId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_order_detail_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.OrderDetailId == OrderDetailId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_picking_ext for one PickingId.
        /// </summary>
        public static string GetPickingCustomFieldData(int PickingId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_picking_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.PickingId == PickingId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_picking_detail_ext for one PickingDetailId.
        /// </summary>
        public static string GetPickingDetailCustomFieldData(int PickingDetailId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_picking_detail_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.PickingDetailId == PickingDetailId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_packing_ext for one PackingId.
        /// </summary>
        public static string GetPackingCustomFieldData(int PackingId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_packing_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.PackingId == PackingId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_delivery_order_ext for one DeliveryOrderId.
        /// </summary>
        public static string GetDeliveryOrderCustomFieldData(int DeliveryOrderId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_delivery_order_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.DeliveryOrderId == DeliveryOrderId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_discrepancy_ext for one DiscrepancyId.
        /// </summary>
        public static string GetDiscrepancyCustomFieldData(int DiscrepancyId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_discrepancy_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.DiscrepancyId == DiscrepancyId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_discrepancy_detail_ext for one DiscrepancyDetailId.
        /// </summary>
        public static string GetDiscrepancyDetailCustomFieldData(int DiscrepancyDetailId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_discrepancy_detail_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.DiscrepancyDetailId == DiscrepancyDetailId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_disposal_ext for one DisposalId.
        /// </summary>
        public static string GetDisposalCustomFieldData(int DisposalId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_disposal_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.DisposalId == DisposalId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
        /// <summary>
        /// Reads a_write_off_ext for one WriteOffId. Like every reader here, it returns "" for a
        /// missing row, "No" for a null flag, and the raw string for an unrecognised Type.
        /// </summary>
        public static string GetWriteOffCustomFieldData(int WriteOffId, int CustomFieldDetailId, int Type)
        {
            CyrivelDataEntities db = new CyrivelDataEntities();
            var result = "";
            var data = db.a_write_off_ext.FirstOrDefault(s => s.CustomFieldDetailId == CustomFieldDetailId && s.WriteOffId == WriteOffId);
            if (data != null)
            {
                if (Type == 2)
                {
                    result = data.IntValue != null ? data.IntValue.Value.ToString("#.####") : "";
                }
                else if (Type == 3)
                {
                    result = data.DateTimeValue != null ? data.DateTimeValue.Value.ToString("dd/MM/yyyy") : string.Empty;

                }
                else if (Type == 4)
                {
                    result = data.BitValue != null ? (data.BitValue.Value ? "Yes" : "No") : "No";
                }
                else
                {
                    result = data.StringValue;
                }


            }
            return result;
        }
    }
}
