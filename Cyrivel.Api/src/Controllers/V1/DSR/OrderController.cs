/*
 * Exposes HTTP endpoints that create, update and report the status of delivery orders for the
 * caller's company, plus helpers that geocode an address and choose the closest warehouse. Each
 * action fills a code and message on a response object, logs it and returns it as JSON; any
 * exception caught becomes code 9999. Create and MassCreate validate the request, resolve SKUs and
 * build one order with a single picking header and paired detail lines, then bulk-insert them
 * through Dapper Plus mappings that pass generated ids from parent to child rows. For orderType
 * "3", Create geocodes the buyer, finds warehouses whose stock summaries cover every line and
 * assigns the nearest one via GetNearestOutlet and CalculateDistance. Type "5" orders and Update
 * calls attach EPC serials, mark quantities issued and push negative stock summary adjustments.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using UtilitiesHelper = Cyrivel.Core.Helpers.UtilitiesHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using Z.Dapper.Plus;
using JsonDataClass;
using JsonDataClass.DSR;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.DSR
{
    /// <summary>
    /// Routes resolve under api/v1/DSR/Order, and IgnoreApi keeps these actions out of the
    /// generated API description. ApiController lets the complex request types bind from the body
    /// without extra attributes.
    /// </summary>
    [Route("api/v1/DSR/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class OrderController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's company id, user id, name and company settings; the company id
        /// used to filter warehouses, SKUs and Update's order lookup comes from here, not from the
        /// request.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Static, so one value is shared by every controller instance and request; GetGeocodeAsync
        /// reads it together with GeocodeUrl, so both need values before a type "3" order is
        /// submitted.
        /// </summary>
        public static string Google_API_Key;
        /// <summary>
        /// Base address of the geocoding endpoint; GetGeocodeAsync appends the query string with
        /// the escaped address and the key.
        /// </summary>
        public static string GeocodeUrl;

        /// <summary>
        /// The user service is injected per controller instance and is the only instance state; the
        /// geocoding settings are static.
        /// </summary>
        public OrderController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Validates a single order request, then saves it. Type "3" orders need buyer info, are
        /// geocoded and are routed to the nearest warehouse that stocks enough of every line. Types
        /// "4" and "5" need a store code that resolves to one of the company's warehouses. Type "5"
        /// also consumes the listed EPC serials and is saved as fully issued. A missing or failing
        /// check sets a code and message, later stages run only while the code is empty, and the
        /// response is logged whatever the outcome.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "Order Creation")]
        [Route("Create")]
        [HttpPost]
        public async Task<JsonResult> Create(DSROrderJson record)
        {
            // This context is used only for the customer-group lookup when a type "3" customer is
            // created; all other reads and writes go through the Dapper connection below.
            var db = new CyrivelDataEntities();
            // resp.code stays empty until a check fails or the order is saved, and each later
            // stage tests it with IsNullOrEmpty, so once any code is set the remaining stages are
            // skipped.
            var resp = new DSROrderRespJson();
            // Controller name, client IP, user and action are set once here, so each Log call only
            // passes the company id, a category and the message.
            var Logger = new LogHelper
            {
                Controller = "DSR Order Creation API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create"
            };
            try
            {
                // The connection comes from a second context instance, separate from db; every
                // Dapper query and bulk operation in this method runs on it, and the using block
                // disposes it before the response is returned.
                using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    int compId = _userService.GetUserCompanyId();
                    int userId = _userService.GetUserId();
                    string username = _userService.GetUsername();
                    // Starts as an empty array and is replaced only on the type "3" path; it is
                    // indexed only on that path, which already ends with an error code whenever
                    // the lookup returned null.
                    double[] geocode = { };

                    // The raw request is logged only when the caller's company has debug mode
                    // turned on; the outgoing response is logged in every case.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Incoming", "DSR Incoming Order Creation " + JsonConvert.SerializeObject(record));
                    }

                    // A null body skips all validation and falls through to the "No data" reply,
                    // which uses the same code 0000 as a success.
                    if (record != null)
                    {
                        // Starts as an empty object, so its WarehouseId reads 0 for type "3"
                        // orders, where the store lookup never runs; the nearest-outlet step fills
                        // in the real warehouse for those orders.
                        a_warehouse warehouse = new a_warehouse();
                        // Counts product lines from 1; it becomes each detail's LineNo and decides
                        // when the next HAVING term needs a leading AND.
                        int item_count = 0;

                        if (string.IsNullOrEmpty(record.orderId))
                        {
                            resp.code = "0001";
                            resp.msg = "orderId cannot be empty!";
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(record.orderId))
                            {
                                // The duplicate check matches RefNo against every active order,
                                // whatever its company. No match gives the default long 0, and a
                                // match jumps straight to the end label, skipping all other
                                // validation.
                                long existingOrderId = connection.Query<long>("select OrderId from a_order where RefNo = @RefNo and IsActive", new { RefNo = record.orderId }).FirstOrDefault();
                                if (existingOrderId > 0)
                                {
                                    resp.code = "0001";
                                    resp.msg = "orderId already exist in system!";
                                    goto end;
                                }
                            }

                            // orderType is compared as a string, so only "3", "4" and "5" pass;
                            // "3" follows the buyer path, while "4" and "5" share the store path
                            // in the switch default.
                            if (string.IsNullOrEmpty(record.orderType))
                            {
                                resp.code = "0002";
                                resp.msg = "orderType cannot be empty!";
                            }
                            else if (record.orderType != "3" && record.orderType != "4" && record.orderType != "5")
                            {
                                resp.code = "0003";
                                resp.msg = "Invalid orderType!";
                            }
                            else if (record.Products == null)
                            {
                                // Only a null Products list is rejected here; an empty list passes
                                // and produces no order lines.
                                resp.code = "0003";
                                resp.msg = "No Products found!";
                            }
                            else
                            {
                                // Each branch checks its fields in order and records only the
                                // first missing one, so a request missing several fields reports
                                // just one code.
                                switch (record.orderType)
                                {
                                    case "3":
                                        // Buyer checks for type "3": contact, a positive country
                                        // code, phone and address must all be present before
                                        // geocoding runs.
                                        if (record.UserInfo == null)
                                        {
                                            resp.code = "0004";
                                            resp.msg = "No UserInfo found!";
                                        }
                                        else if (string.IsNullOrEmpty(record.UserInfo.contact))
                                        {
                                            resp.code = "0005";
                                            resp.msg = "UserInfo's contact cannot be empty!";
                                        }
                                        else if (record.UserInfo.countryCode <= 0)
                                        {
                                            resp.code = "0006";
                                            resp.msg = "UserInfo's country code cannot be empty!";
                                        }
                                        else if (string.IsNullOrEmpty(record.UserInfo.phone))
                                        {
                                            resp.code = "0007";
                                            resp.msg = "UserInfo's phone cannot be empty!";
                                        }
                                        else if (string.IsNullOrEmpty(record.UserInfo.address))
                                        {
                                            resp.code = "0008";
                                            resp.msg = "UserInfo's address cannot be empty!";
                                        }
                                        else
                                        {
                                            // Runs only after every buyer field is present. A null
                                            // result means the service gave no usable match, while
                                            // an exception from the HTTP call skips to the catch
                                            // and is reported as 9999.
                                            geocode = await GetGeocodeAsync(record.UserInfo.address);
                                            if (geocode == null)
                                            {
                                                resp.code = "0008";
                                                resp.msg = "Unable to retrieve geocode based on the provided address!";
                                            }
                                        }
                                        break;

                                    default:
                                        // Reached for "4" and "5" only, since the earlier check
                                        // already rejected every other type.
                                        if (record.StoreInfo == null)
                                        {
                                            resp.code = "0009";
                                            resp.msg = "No StoreInfo found!";
                                        }
                                        else if (string.IsNullOrEmpty(record.StoreInfo.code))
                                        {
                                            resp.code = "0010";
                                            resp.msg = "StoreInfo's code cannot be empty!";
                                        }
                                        else if (!string.IsNullOrEmpty(record.StoreInfo.code))
                                        {
                                            // Resolves the store code to an active warehouse whose
                                            // entity belongs to an entity group of the caller's
                                            // company, so another company's warehouse with the
                                            // same code does not match.
                                            warehouse = connection.Query<a_warehouse>("select * from a_warehouse where Code = @Code and IsActive and EntityId in (select e.EntityId from a_entity e inner join a_entity_group g on g.EntityGroupId = e.EntityGroupId where g.CompanyId = @CompanyId)", new { Code = record.StoreInfo.code, CompanyId = compId }).FirstOrDefault();
                                            if (warehouse == null)
                                            {
                                                resp.code = "0011";
                                                resp.msg = "Invalid StoreInfo's code!";
                                            }
                                        }
                                        else if (string.IsNullOrEmpty(record.StoreInfo.address))
                                        {
                                            resp.code = "0011";
                                            resp.msg = "StoreInfo's address cannot be empty!";
                                        }
                                        else if (record.StoreInfo.longitude <= 0)
                                        {
                                            resp.code = "0012";
                                            resp.msg = "StoreInfo's longitude cannot be empty!";
                                        }
                                        else if (record.StoreInfo.latitude <= 0)
                                        {
                                            resp.code = "0013";
                                            resp.msg = "StoreInfo's latitude cannot be empty!";
                                        }
                                        break;
                                }

                                // Order building starts only when neither the type checks nor the
                                // switch set an error code.
                                if (string.IsNullOrEmpty(resp.code))
                                {
                                    if (record.orderType == "3" && record.UserInfo != null)
                                    {
                                        // For type "3", a new customer row is built from the
                                        // buyer: contact fills Code and Description, country code
                                        // goes to IntegrationKey and phone to InstanceEndpoint.
                                        // CustomerGroupId comes from the first customer group the
                                        // context returns, with no company filter.
                                        var newcustomer = new a_customer
                                        {
                                            CompanyId = compId,
                                            CustomerGroupId = db.a_customer_group.FirstOrDefault().CustomerGroupId,
                                            Code = record.UserInfo.contact,
                                            Description = record.UserInfo.contact,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            IntegrationKey = record.UserInfo.countryCode,
                                            InstanceEndpoint = record.UserInfo.phone
                                        };

                                        // The address and the value 60 are passed to the helper,
                                        // and the returned pieces fill up to three address lines;
                                        // with four pieces, the first three are stored and the
                                        // fourth is dropped.
                                        List<string> addressList = UtilitiesHelper.SplitTheSentenceAtWord(record.UserInfo.address, 60);
                                        if (addressList != null)
                                        {
                                            if (addressList.Count >= 3)
                                            {
                                                newcustomer.AddressLine1 = addressList[0];
                                                newcustomer.AddressLine2 = addressList[1];
                                                newcustomer.AddressLine3 = addressList[2];
                                            }
                                            else if (addressList.Count == 2)
                                            {
                                                newcustomer.AddressLine1 = addressList[0];
                                                newcustomer.AddressLine2 = addressList[1];
                                            }
                                            else if (addressList.Count == 1)
                                            {
                                                newcustomer.AddressLine1 = addressList[0];
                                            }
                                        }

                                        // The customer is written at once, before the SKU and
                                        // outlet checks, so it remains in the table even when a
                                        // later step sets an error code.
                                        connection.BulkInsert(newcustomer);
                                    }

                                    // These Dapper Plus registrations are global and are
                                    // re-applied on every call. Each marks an identity column and,
                                    // after an insert or merge, copies the generated id into the
                                    // child collections, so the chained inserts below write the
                                    // correct foreign keys. Here a new OrderId is copied into the
                                    // order's pickings and details.
                                    DapperPlusManager.Entity<a_order>()
                                                     .Identity(x => x.OrderId)
                                                     .AfterAction((type, x) =>
                                                     {
                                                         if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                                                         {
                                                             x.a_picking.ToList().ForEach(s => s.OrderId = x.OrderId);
                                                             x.a_order_detail.ToList().ForEach(s => s.OrderId = x.OrderId);
                                                         }
                                                     });

                                    // A new OrderDetailId is copied into the picking details
                                    // linked to that order line; the picking details therefore
                                    // depend on both this mapping and the picking mapping before
                                    // they are inserted.
                                    DapperPlusManager.Entity<a_order_detail>()
                                                     .Identity(x => x.OrderDetailId)
                                                     .AfterAction((type, x) =>
                                                     {
                                                         if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                                                         {
                                                             x.a_picking_detail.ToList().ForEach(s => s.OrderDetailId = x.OrderDetailId);
                                                         }
                                                     }); ;

                                    // A new PickingId is copied into the picking's detail lines,
                                    // so the picking must be inserted before its details.
                                    DapperPlusManager.Entity<a_picking>()
                                                     .Identity(x => x.PickingId)
                                                     .AfterAction((type, x) =>
                                                     {
                                                         if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                                                         {
                                                             x.a_picking_detail.ToList().ForEach(s => s.PickingId = x.PickingId);
                                                         }
                                                     }); ;

                                    // A new PickingDetailId is copied into the detail's serial
                                    // picks, which is why serials are inserted last in the type
                                    // "5" chain.
                                    DapperPlusManager.Entity<a_picking_detail>()
                                                     .Identity(x => x.PickingDetailId)
                                                     .AfterAction((type, x) =>
                                                     {
                                                         if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                                                         {
                                                             x.a_picking_serial.ToList().ForEach(s => s.PickingDetailId = x.PickingDetailId);
                                                         }
                                                     });

                                    // Collects one HAVING condition per product line; the type "3"
                                    // outlet query uses it to keep only warehouses that hold
                                    // enough of every item.
                                    string filterList = "";
                                    // Loads active SKUs of the requested codes joined to their
                                    // active UOM rows for the company. Dapper builds a separate
                                    // master object for each joined row, so a SKU with two active
                                    // UOMs appears twice, each copy holding one UOM, and
                                    // FirstOrDefault later uses the first copy.
                                    var lists = connection.Query<a_item_master, a_item_uom, a_item_master>("select * from a_item_master a inner join a_item_uom b on a.ItemMasterId = b.ItemMasterId where a.IsActive && b.IsActive && b.CompanyId = @CompanyId && a.Code in @Listing", (sku, uom) =>
                                    {
                                        sku.a_item_uom = sku.a_item_uom ?? new List<a_item_uom>();
                                        sku.a_item_uom.Add(uom);
                                        return sku;
                                    }, new { Listing = record.Products.Select(s => s.skuCode), CompanyId = compId }, splitOn: "ItemUomId").ToList();

                                    // Stays empty unless the order is type "5" and at least one
                                    // product carries an EPC code.
                                    var epcCodes = new List<a_item_serial>();

                                    if (record.orderType == "5")
                                    {
                                        //Check item serial
                                        if (record.Products.Any(s => !string.IsNullOrEmpty(s.epcCode)))
                                        {
                                            // Loads serials by EncodedEPC and links each to its
                                            // bin, zone and warehouse, so the summary and
                                            // transaction steps can reach the warehouse through
                                            // a_bin.a_zone. The query does not filter by company
                                            // or by issued state.
                                            epcCodes = connection.Query<a_item_serial, a_bin, a_zone, a_warehouse, a_item_serial>("select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_warehouse d on c.warehouseid = d.warehouseid where EncodedEPC in @Listing", (header, bin, zone, t) =>
                                            {                                               
                                                header.a_bin = bin;
                                                bin.a_zone = zone;
                                                zone.a_warehouse = t;
                                                return header;
                                            }, new { Listing = record.Products.Select(s => s.epcCode) }, splitOn: "BinId, ZoneId, WarehouseId").ToList();
                                        }
                                    }

                                    // WarehouseId is the store's warehouse for "4" and "5" and 0
                                    // for "3" until an outlet is chosen. StoreInfo and UserInfo
                                    // are serialized into the two remark fields, and whichever
                                    // object is absent is stored as the JSON text null.
                                    var neworder = new a_order
                                    {
                                        CompanyId = compId,
                                        WarehouseId = warehouse.WarehouseId > 0 ? warehouse.WarehouseId : 0,
                                        DocType = record.orderType,
                                        RefNo = record.orderId,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        Remark = JsonConvert.SerializeObject(record.StoreInfo),
                                        ShipRemark = JsonConvert.SerializeObject(record.UserInfo)
                                    };

                                    // OrderId is still 0 here because the order has not been
                                    // inserted; the a_order AfterAction overwrites it with the
                                    // generated id.
                                    var newpck = new a_picking
                                    {
                                        OrderId = neworder.OrderId,
                                        WarehouseId = warehouse.WarehouseId > 0 ? warehouse.WarehouseId : 0,
                                        RefNo = record.orderId,
                                        DocType = record.orderType,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    };

                                    // Every order created by this method gets exactly one picking
                                    // header, which carries all of its picking details.
                                    neworder.a_picking.Add(newpck);

                                    // Each product becomes one order detail and one picking detail
                                    // that reference each other. An unknown SKU stops the loop
                                    // with an error, leaving the lines built so far unsaved.
                                    foreach (Products item in record.Products)
                                    {
                                        item_count += 1;
                                        // Matches by exact code among the loaded SKUs; a code
                                        // listed twice in the request gets two separate order
                                        // lines.
                                        var master = lists.FirstOrDefault(s => s.Code == item.skuCode);

                                        if (master == null)
                                        {
                                            resp.code = "0013";
                                            resp.msg = "Invalid Products's skuCode " + item.skuCode + "!";
                                            break;
                                        }

                                        // ItemUomId comes from the first UOM attached to the
                                        // matched master copy, and Qty is the requested quantity
                                        // without conversion.
                                        var newdetails = new a_order_detail
                                        {
                                            LineNo = item_count,
                                            ItemMasterId = master.ItemMasterId,
                                            ItemUomId = master.a_item_uom.FirstOrDefault().ItemUomId,
                                            Qty = item.quantity,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        };

                                        var newdetails2 = new a_picking_detail
                                        {
                                            a_order_detail = newdetails,
                                            a_picking = newpck,
                                            Qty = item.quantity,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        };

                                        // Type "5" orders are fulfilled at creation: quantities
                                        // are marked issued straight away, and every line must
                                        // name an EPC that was loaded above.
                                        if (record.orderType == "5")
                                        {
                                            // The detail objects are new, so each += adds the
                                            // requested quantity to the type's default value; for
                                            // example, a quantity of 2 sets these counters to 2 if
                                            // they start at 0.
                                            newdetails.IssuedDOQty += item.quantity;
                                            newdetails.IssuedQty += item.quantity;

                                            newdetails2.PickedQty += item.quantity;
                                            newdetails2.IssuedDOQty += item.quantity;
                                            newdetails2.IssuedQty += item.quantity;

                                            // Several products naming the same EPC resolve to the
                                            // same loaded serial object, so each of those lines
                                            // adds its own serial pick for one serial.
                                            var epc_header = epcCodes.FirstOrDefault(s => s.EncodedEPC == item.epcCode);

                                            if (epc_header == null)
                                            {
                                                resp.code = "0002";
                                                resp.msg = "Invalid epc " + item.epcCode + "!";
                                                break;
                                            }

                                            // An already issued serial does not stop the order; it
                                            // only writes a warning to the log, and the serial is
                                            // issued again below.
                                            if (epc_header.IsIssued)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Create", "Warning! Item " + epc_header.EncodedEPC + " has been issued previously");
                                            }

                                            // The serial object belongs to epcCodes, so this flag
                                            // is written back by the bulk update of epcCodes after
                                            // the order is inserted.
                                            epc_header.IsIssued = true;

                                            // The serial pick is created already picked, DO-issued
                                            // and issued by the current user, with Qty taken from
                                            // the request line rather than from the serial.
                                            var new_pick_serial2 = new a_picking_serial { ItemSerialId = epc_header.ItemSerialId, IsActive = true, CreatedBy = userId, CreatedDate = DateTime.Now, IsPicked = true, PickedBy = userId, PickedDate = DateTime.Now, IsIssuedDO = true, IssuedDODate = DateTime.Now, IsIssued = true, IssuedBy = userId, IssuedDate = DateTime.Now, Qty = item.quantity };
                                            new_pick_serial2.a_picking_detail = newdetails2;
                                            new_pick_serial2.a_item_serial = epc_header;

                                            newdetails2.a_picking_serial.Add(new_pick_serial2);
                                        }

                                        // The picking detail is added to both parents so each
                                        // parent's AfterAction can set its foreign key, and the
                                        // order detail is added to the order for the chained
                                        // insert.
                                        newpck.a_picking_detail.Add(newdetails2);
                                        newdetails.a_picking_detail.Add(newdetails2);
                                        neworder.a_order_detail.Add(newdetails);

                                        // Joins terms after the first with AND; for SKU ids 12
                                        // (qty 2) and 15 (qty 1) the clause becomes the 12 term,
                                        // then AND, then the 15 term.
                                        if (item_count > 1)
                                        {
                                            filterList += " AND ";
                                        }

                                        // Each term asks that this item's summary Count in a
                                        // warehouse be at least the requested quantity; the ids
                                        // and quantities are written straight into the SQL text,
                                        // not passed as parameters.
                                        filterList += string.Format("(MAX(CASE WHEN master.ItemMasterId = {0} THEN summary.Count END) >= {1})", master.ItemMasterId, item.quantity);
                                    }

                                    // Reached only when every product line was built, because an
                                    // unknown SKU or EPC sets a code and breaks the loop.
                                    if (string.IsNullOrEmpty(resp.code))
                                    {
                                        if (record.orderType == "3")
                                        {
                                            // Groups stock summary rows by warehouse for the
                                            // ordered items. For an item a warehouse lacks, that
                                            // item's MAX(CASE ...) is NULL and its comparison is
                                            // not true, so the warehouse is dropped. With an empty
                                            // Products list no terms were added, leaving HAVING
                                            // without a condition.
                                            string query = @"SELECT
                                                    summary.WarehouseId
                                                FROM
                                                    a_warehouse_summary summary
                                                INNER JOIN
                                                    a_item_master master ON master.ItemMasterId = summary.ItemMasterId
                                                WHERE
                                                    master.ItemMasterId IN @listing
                                                GROUP BY
                                                    summary.WarehouseId
                                                HAVING " + filterList;

                                            // The listing may repeat an id when a SKU has several
                                            // UOM rows; the IN test is unaffected.
                                            var filtered_warehouseid = connection.Query<int>(query, new { listing = lists.Select(s => s.ItemMasterId) }).ToList();

                                            // Uses the buyer's latitude (index 0) and longitude
                                            // (index 1) from the geocode lookup; GetNearestOutlet
                                            // returns 0 when no warehouse qualified, which becomes
                                            // the error reply.
                                            int nearestOutletId = GetNearestOutlet(filtered_warehouseid, geocode[0], geocode[1]);
                                            if (nearestOutletId > 0)
                                            {
                                                neworder.WarehouseId = nearestOutletId;
                                                newpck.WarehouseId = nearestOutletId;
                                            }
                                            else
                                            {
                                                resp.code = "0008";
                                                resp.msg = "Unable to find outlet which can fulfil this order!";
                                            }
                                        }


                                        if (string.IsNullOrEmpty(resp.code))
                                        {
                                            // A type "5" order is saved as DO-issued and issued,
                                            // with stock movements recorded at once; types "3" and
                                            // "4" are saved with no serials and no stock change.
                                            if (record.orderType == "5")
                                            {
                                                // A 17-digit local timestamp running from year to
                                                // milliseconds serves as the transaction number;
                                                // String.Concat with a single argument returns it
                                                // unchanged.
                                                string TransNo = String.Concat(DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                                                List<TransactionModel> Transaction = new List<TransactionModel>();
                                                List<SummaryModel> Summary = new List<SummaryModel>();

                                                neworder.IsIssuedDO = true;
                                                neworder.IssuedDODate = DateTime.Now;
                                                neworder.IssuedDOBy = userId;
                                                neworder.IsIssued = true;
                                                neworder.IssuedDate = DateTime.Now;
                                                neworder.IssuedBy = userId;

                                                newpck.IsIssuedDO = true;
                                                newpck.IssuedDODate = DateTime.Now;
                                                newpck.IssuedDOBy = userId;
                                                newpck.IsIssued = true;
                                                newpck.IssuedDate = DateTime.Now;
                                                newpck.IssuedBy = userId;

                                                // The insert order matters: order, then its details,
                                                // then the picking (the lambda ignores its argument
                                                // and returns newpck), then the picking's details,
                                                // then their serial picks. Each step follows the one
                                                // that supplies its foreign key through the
                                                // AfterAction mappings.
                                                connection.BulkInsert(neworder)
                                                          .ThenBulkInsert(s => s.a_order_detail.ToList())
                                                          .ThenBulkInsert(s => newpck)
                                                          .ThenBulkInsert(s => s.a_picking_detail.ToList())
                                                          .ThenBulkInsert(s => s.SelectMany(x => x.a_picking_serial).ToList());

                                                // Persists the IsIssued flags set in the loop. The
                                                // summary list built next groups the loaded serials
                                                // by bin and item with a negated sum of each
                                                // serial's stored Qty; two serials of item 12 in bin
                                                // 7, each with Qty 1, give one entry of -2.
                                                connection.BulkUpdate(epcCodes);

                                                //Update Summary
                                                Summary.AddRange(
                                                             epcCodes
                                                             .GroupBy(x => new { x.BinId, x.ItemMasterId })
                                                             .Select(s => new SummaryModel
                                                             {
                                                                 Bin = s.FirstOrDefault().a_bin,
                                                                 ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                                                 TotalQty = -s.Sum(a => a.Qty)
                                                             }
                                                            ).ToList()
                                                );

                                                // One StockOut transaction is built per loaded
                                                // serial, with its origin bin, zone and warehouse
                                                // read through the joined objects and the serial's
                                                // own Qty.
                                                Transaction.AddRange(
                                                                epcCodes.Select(y => new TransactionModel
                                                                {
                                                                    ItemSerialId = y.ItemSerialId,
                                                                    ItemMasterId = y.ItemMasterId,
                                                                    Qty = y.Qty,
                                                                    WarehouseId = y.a_bin.a_zone.WarehouseId,
                                                                    OriginBin = y.a_bin.BinId,
                                                                    OriginZone = y.a_bin.a_zone.ZoneId,
                                                                    OriginWarehouse = y.a_bin.a_zone.WarehouseId,
                                                                    TransactionType = TransactionType.StockOut
                                                                }).ToList()
                                                );

                                                // The transactions are recorded under TransNo first,
                                                // then the negative summary adjustments are applied
                                                // for the caller's company.
                                                InventoryHelper.UpdateSerialTransaction(TransNo, Transaction, userId);
                                                InventoryHelper.UpdateSummary2(Summary, compId);
                                            }
                                            else
                                            {
                                                // Types "3" and "4" use the same chain without
                                                // serial picks; their lines start with zero picked
                                                // and issued quantities.
                                                connection.BulkInsert(neworder)
                                                          .ThenBulkInsert(s => s.a_order_detail.ToList())
                                                          .ThenBulkInsert(s => newpck)
                                                          .ThenBulkInsert(s => s.a_picking_detail.ToList());
                                            }

                                            // Reached only after the order rows were inserted; the
                                            // notification and success code 0000 follow the save.
                                            NotificationHelper.PushNotification(1, "New Order Received", "New Online Order Received " + record.orderId, "Receiving");
                                            resp.code = "0000";
                                            resp.msg = "Successfully created order " + record.orderId + "!";
                                        }
                                    }
                                }
                            }
                        }

                    // Reached by the duplicate-order jump or by falling through after any
                    // validation or save result; the response is logged whether or not debug mode
                    // is on.
                    end:;

                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "DSR Outgoing Order Creation Response " + JsonConvert.SerializeObject(resp));


                        goto wrapup;
                    }

                    // Reached only when the request body was null.
                    resp.code = "0000";
                    resp.msg = "No data";
                    Logger.Log(_userService.GetUserCompanyId(), "Create", resp.msg);
                    goto wrapup;
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from the database, the geocoding call or a null
                // reference, ends here; the client sees only 9999 and a generic message, and the
                // detail is written to the log.
                resp.code = "9999";
                resp.msg = "Unexpected error occured, please contact the administrator";
                Logger.Log(_userService.GetUserCompanyId(), "Create", LogHelper.GetExceptionMessage(ex));
            }

        // Both the try path and the catch path reach this label, so every request returns the
        // accumulated response as JSON.
        wrapup:;
            return new JsonResult(resp);
        }

        /// <summary>
        /// Records EPC scans against an existing order. The order is found by RefNo within the
        /// caller's company. Each product must match an active order line by SKU, that line's
        /// active picking detail, and a serial that is neither picked nor issued and has the same
        /// item master. Each match adds a serial pick and raises the line counters by one. After
        /// every product matches, the header flags are recomputed from the lines and the order,
        /// picking, serials and stock summaries are written.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "Order Update")]
        [Route("Update")]
        [HttpPost]
        public async Task<JsonResult> Update(DSROrderJson record)
        {
            // Unlike Create, this context loads the existing order, and the code then walks its
            // detail, item master and picking collections.
            var db = new CyrivelDataEntities();
            var resp = new DSROrderRespJson();
            var Logger = new LogHelper
            {
                Controller = "DSR Order Update API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };
            try
            {
                // Dapper reads and all bulk writes in this method run on this separate connection,
                // which is disposed when the block ends.
                using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    int compId = _userService.GetUserCompanyId();
                    int userId = _userService.GetUserId();

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Incoming", "DSR Incoming Order Update " + JsonConvert.SerializeObject(record));
                    }

                    if (record != null)
                    {
                        // A 17-digit local timestamp; the summary update below does not pass it
                        // on.
                        string TransNo = String.Concat(DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                        List<SummaryModel> Summary = new List<SummaryModel>();
                        List<a_item_serial> PickedItems = new List<a_item_serial>();
                        // Both placeholders are replaced: the order by the lookup and the picking
                        // header by the order's first picking.
                        a_order existing = new a_order();
                        a_picking pickingHeader = new a_picking();

                        List<a_item_serial> epc_storage = new List<a_item_serial>();

                        // An empty orderId sets code 0001; every other path below needs the order
                        // found by this id.
                        if (string.IsNullOrEmpty(record.orderId))
                        {
                            resp.code = "0001";
                            resp.msg = "orderId cannot be empty!";
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(record.orderId))
                            {
                                // Unlike Create's duplicate check, this lookup is limited to the
                                // caller's company, and it does not require the order to be
                                // active.
                                existing = db.a_order.FirstOrDefault(s => s.RefNo == record.orderId && s.CompanyId == compId);
                                if (existing == null)
                                {
                                    resp.code = "0001";
                                    resp.msg = "orderId does not exist in system!";                                    
                                    goto end;
                                }
                            }

                            // Accepts orderState values from -1 through 4; for example, 5 or -2
                            // jumps to the end with code 0002.
                            if (record.orderState < -1 || record.orderState > 4)
                            {
                                resp.code = "0002";
                                resp.msg = "Invalid orderState!";
                                goto end;
                            }

                            if (string.IsNullOrEmpty(resp.code))
                            {
                                // Loads only serials that are neither picked nor issued, with
                                // their bin and zone attached for the summary step. A null
                                // Products list throws here and is reported as 9999.
                                epc_storage = connection.Query<a_item_serial, a_bin, a_zone, a_item_serial>("select * from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on c.ZoneId = b.ZoneId where a.EncodedEPC in @Listing and !a.IsPicked and !a.IsIssued", 
                                    (serial, bin, zone) => 
                                    {
                                        serial.a_bin = new a_bin();
                                        serial.a_bin = bin;
                                        bin.a_zone = new a_zone();
                                        bin.a_zone = zone;
                                        return serial;
                                    }, new { Listing = record.Products.Select(s => s.epcCode) }, splitOn: "BinId, ZoneId").ToList();

                                // Each product stands for one scanned EPC; the first failing
                                // product breaks the loop, and nothing is written for any product.
                                foreach (Products item in record.Products)
                                {
                                    // Takes the first order line whose item code matches, so when
                                    // one SKU appears on two lines every scan goes to the first
                                    // line.
                                    var detail = existing.a_order_detail.FirstOrDefault(s => s.a_item_master.Code == item.skuCode);

                                    if (detail == null)
                                    {
                                        resp.code = "0002";
                                        resp.msg = "Invalid Products's skuCode " + item.skuCode + "!";
                                        break;
                                    }

                                    //Processing on SO
                                    var detail2 = detail.a_picking_detail.FirstOrDefault(s => s.IsActive);

                                    // Scans are recorded on the first active picking detail of the
                                    // matched order line; without one the update stops with 0002.
                                    if (detail2 == null)
                                    {
                                        resp.code = "0002";
                                        resp.msg = "No matching product found in order!";
                                        break;
                                    }

                                    //Processing on EPC Info
                                    var valid_epc = epc_storage.FirstOrDefault(s => s.EncodedEPC == item.epcCode);

                                    // The EPC must be among the serials loaded above, so an
                                    // already picked or issued serial fails here as an invalid
                                    // EPC.
                                    if (valid_epc == null)
                                    {
                                        resp.code = "0002";
                                        resp.msg = "Invalid epc " + item.epcCode + "!";
                                        break;
                                    }

                                    // The order line must be active and its item master must equal
                                    // the serial's, which stops one SKU's tag being scanned
                                    // against another SKU's line.
                                    if (!(detail.IsActive && detail.ItemMasterId == valid_epc.ItemMasterId))
                                    {
                                        //Mismatch item between SO and EPC
                                        resp.code = "0002";
                                        resp.msg = "EPC's SKU does not match with any item from the order!";
                                        break;
                                    }

                                    // The picking detail already exists, so its id is set directly
                                    // instead of through an AfterAction. Qty comes from the
                                    // request, while the counters below advance by one per scan.
                                    a_picking_serial newserial = new a_picking_serial
                                    {
                                        PickingDetailId = detail2.PickingDetailId,
                                        ItemSerialId = valid_epc.ItemSerialId,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        IsPicked = true,
                                        PickedBy = userId,
                                        PickedDate = DateTime.Now,
                                        IsIssuedDO = true,
                                        IssuedDOBy = userId,
                                        IssuedDODate = DateTime.Now,
                                        IsIssued = true,
                                        IssuedBy = userId,
                                        IssuedDate = DateTime.Now,
                                        Qty = item.quantity
                                    };

                                    // Counters rise by one per scan whatever the request quantity,
                                    // so a line with Qty 3 needs three EPC scans before its picked
                                    // and issued counts equal Qty.
                                    detail.PickedQty += 1;
                                    detail.IssuedDOQty += 1;
                                    detail.IssuedQty += 1;

                                    detail2.PickedQty += 1;
                                    detail2.IssuedDOQty += 1;
                                    detail2.IssuedQty += 1;

                                    // The loaded serial is marked picked and issued and queued in
                                    // PickedItems, which is written back after the order rows.
                                    valid_epc.IsPicked = true;
                                    valid_epc.IsIssued = true;
                                    PickedItems.Add(valid_epc);

                                    // The new serial pick is attached here so the chained insert
                                    // over the picking header's details can write it.
                                    detail2.a_picking_serial.Add(newserial);
                                }

                                // Header updates run only if every product matched; otherwise the
                                // counters changed in memory are discarded with the response.
                                if (string.IsNullOrEmpty(resp.code))
                                {
                                    //Update header

                                    existing.IsPicked = existing.a_order_detail.All(s => s.IsActive && s.Qty == s.PickedQty);
                                    existing.IsIssuedDO = existing.a_order_detail.All(s => s.IsActive && s.Qty == s.IssuedDOQty);
                                    existing.IsIssued = existing.a_order_detail.All(s => s.IsActive && s.Qty == s.IssuedQty);                                    
                                    // IssuedDate is refreshed on every call that leaves the order
                                    // issued, while the DO date and user below are set only the
                                    // first time.
                                    if (existing.IsIssued) existing.IssuedDate = DateTime.Now;

                                    // Setting the DO date only when it is null keeps the first
                                    // time the order became DO-issued; status queries rely on this
                                    // date whenever the flag is set.
                                    if (existing.IsIssuedDO && existing.IssuedDODate == null)
                                    {
                                        existing.IssuedDODate = DateTime.Now;
                                        existing.IssuedDOBy = userId;
                                    }

                                    // Create and MassCreate give each order exactly one picking,
                                    // so the first picking is the header whose details were
                                    // changed above.
                                    pickingHeader = existing.a_picking.FirstOrDefault();

                                    // Recomputed in the same way as the order flags, from the
                                    // picking header's own detail lines.
                                    pickingHeader.IsPicked = pickingHeader.a_picking_detail.All(s => s.IsActive && s.Qty == s.PickedQty);
                                    pickingHeader.IsIssuedDO = pickingHeader.a_picking_detail.All(s => s.IsActive && s.Qty == s.IssuedDOQty);
                                    pickingHeader.IsIssued = pickingHeader.a_picking_detail.All(s => s.IsActive && s.Qty == s.IssuedQty);                                    

                                    // Writes the order and its detail counters, then the picking
                                    // header and its details, then inserts the new serial picks
                                    // reached from those details.
                                    connection.BulkUpdate(existing)
                                              .ThenBulkUpdate(s => s.a_order_detail);
                                    connection.BulkUpdate(pickingHeader)
                                              .ThenBulkUpdate(s => s.a_picking_detail)
                                              .ThenBulkInsert(s => s.a_picking_serial);
                                    // Persists the picked and issued flags on the serials scanned
                                    // in this call.
                                    connection.BulkUpdate(PickedItems);

                                    //Update Summary
                                    Summary.AddRange(
                                                epc_storage
                                                .GroupBy(x => new { x.BinId, x.ItemMasterId })
                                                .Select(s => new SummaryModel
                                                {
                                                    Bin = s.FirstOrDefault().a_bin,
                                                    ItemMasterId = s.FirstOrDefault().ItemMasterId,
                                                    TotalQty = -s.Sum(a => a.Qty)
                                                })
                                    );

                                    // The summary is built from every serial loaded for the
                                    // request's EPCs, grouped by bin and item with the negated sum
                                    // of their stored Qty; once every product has matched, these
                                    // are the serials that were scanned.
                                    InventoryHelper.UpdateSummary2(Summary, compId);
                                    
                                    // Reported only after all writes and the summary adjustment
                                    // returned without an exception.
                                    resp.code = "0000";
                                    resp.msg = "Successfully updated order " + record.orderId + "!";
                                }
                            }
                        }

                    // The duplicate-free paths and the early jumps for a missing order or bad
                    // state all log the outgoing response here.
                    end:;

                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "DSR Outgoing Order Update Response " + JsonConvert.SerializeObject(resp));

                        goto wrapup;
                    }

                    // Reached only when the request body was null; the reply uses code 0000, the
                    // same as a success.
                    resp.code = "0000";
                    resp.msg = "No data";
                    Logger.Log(_userService.GetUserCompanyId(), "Update", resp.msg);
                    goto wrapup;
                }
            }
            catch (Exception ex)
            {
                // Failures are reported as 9999, and the detail is logged under the category
                // string "Create".
                resp.code = "9999";
                resp.msg = "Unexpected error occured, please contact the administrator";
                Logger.Log(_userService.GetUserCompanyId(), "Create", LogHelper.GetExceptionMessage(ex));
            }

        wrapup:;
            return new JsonResult(resp);
        }

        /// <summary>
        /// Creates an order tied to a store, with no buyer geocoding, customer row, stock check or
        /// serials. deliveryTime, deliveryAddress and a store with a resolvable code, an address
        /// and positive coordinates are required. The order gets DocType "Mass" and one picking
        /// header, with paired detail lines per product saved by the same id-propagating chain as
        /// Create.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "Order Creation")]
        [Route("MassCreate")]
        [HttpPost]
        public async Task<JsonResult> MassCreate(DSROrderJson record)
        {
            // This context is never read in this method; all queries and writes go through the
            // connection below.
            var db = new CyrivelDataEntities();
            var resp = new DSROrderRespJson();
            var Logger = new LogHelper
            {
                Controller = "DSR Mass Order Creation API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create"
            };
            try
            {
                using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    int compId = _userService.GetUserCompanyId();
                    int userId = _userService.GetUserId();
                    string username = _userService.GetUsername();
                    double[] geocode = { };

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Incoming", "DSR Incoming Mass Order Creation " + JsonConvert.SerializeObject(record));
                    }

                    if (record != null)
                    {
                        a_warehouse warehouse = new a_warehouse();
                        int item_count = 0;

                        // Checks run in a fixed order, and each sets a code and skips the rest, so
                        // only the first missing field is reported.
                        if (string.IsNullOrEmpty(record.orderId))
                        {
                            resp.code = "0001";
                            resp.msg = "orderId cannot be empty!";
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(record.orderId))
                            {
                                // Uses the same company-independent RefNo check as Create, so a
                                // mass order cannot reuse any active order's reference.
                                long existingOrderId = connection.Query<long>("select OrderId from a_order where RefNo = @RefNo and IsActive", new { RefNo = record.orderId }).FirstOrDefault();
                                if (existingOrderId > 0)
                                {
                                    resp.code = "0001";
                                    resp.msg = "orderId already exist in system!";
                                    goto end;
                                }
                            }

                            // Both delivery fields are required and are only concatenated into
                            // ShipRemark; neither is parsed.
                            if(string.IsNullOrEmpty(record.deliveryTime))
                            {
                                resp.code = "0002";
                                resp.msg = "deliveryTime cannot be empty!";
                            }                      
                            else if (string.IsNullOrEmpty(record.deliveryAddress))
                            {
                                resp.code = "0002";
                                resp.msg = "deliveryAddress cannot be empty!";
                            }                            
                            else
                            {
                                // A missing store object or code is rejected before any database
                                // lookup.
                                if (record.StoreInfo == null)
                                {
                                    resp.code = "0009";
                                    resp.msg = "No StoreInfo found!";
                                }
                                else if (string.IsNullOrEmpty(record.StoreInfo.code))
                                {
                                    resp.code = "0010";
                                    resp.msg = "StoreInfo's code cannot be empty!";
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(record.StoreInfo.code))
                                    {
                                        // The code must name an active warehouse of the caller's
                                        // company; an unknown code jumps straight to the end
                                        // label.
                                        warehouse = connection.Query<a_warehouse>("select * from a_warehouse where Code = @Code and IsActive and EntityId in (select e.EntityId from a_entity e inner join a_entity_group g on g.EntityGroupId = e.EntityGroupId where g.CompanyId = @CompanyId)", new { Code = record.StoreInfo.code, CompanyId = compId }).FirstOrDefault();
                                        if (warehouse == null)
                                        {
                                            resp.code = "0011";
                                            resp.msg = "Invalid StoreInfo's code!";
                                            goto end;
                                        }
                                    }

                                    if (string.IsNullOrEmpty(record.StoreInfo.address))
                                    {
                                        resp.code = "0011";
                                        resp.msg = "StoreInfo's address cannot be empty!";
                                    }
                                    else if (record.StoreInfo.longitude <= 0)
                                    {
                                        // Coordinates must be strictly positive, so a store at
                                        // latitude -33.9 or any negative longitude is rejected
                                        // with 0012 or 0013.
                                        resp.code = "0012";
                                        resp.msg = "StoreInfo's longitude cannot be empty!";
                                    }
                                    else if (record.StoreInfo.latitude <= 0)
                                    {
                                        resp.code = "0013";
                                        resp.msg = "StoreInfo's latitude cannot be empty!";
                                    }
                                    else
                                    {
                                        // Re-registers the same global Dapper Plus mappings as
                                        // Create, so generated ids flow from the order to its
                                        // picking and details during the chained insert.
                                        DapperPlusManager.Entity<a_order>()
                                                     .Identity(x => x.OrderId)
                                                     .AfterAction((type, x) =>
                                                     {
                                                         if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                                                         {
                                                             x.a_picking.ToList().ForEach(s => s.OrderId = x.OrderId);
                                                             x.a_order_detail.ToList().ForEach(s => s.OrderId = x.OrderId);
                                                         }
                                                     });

                                        DapperPlusManager.Entity<a_order_detail>()
                                                         .Identity(x => x.OrderDetailId)
                                                         .AfterAction((type, x) =>
                                                         {
                                                             if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                                                             {
                                                                 x.a_picking_detail.ToList().ForEach(s => s.OrderDetailId = x.OrderDetailId);
                                                             }
                                                         }); ;

                                        DapperPlusManager.Entity<a_picking>()
                                                         .Identity(x => x.PickingId)
                                                         .AfterAction((type, x) =>
                                                         {
                                                             if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                                                             {
                                                                 x.a_picking_detail.ToList().ForEach(s => s.PickingId = x.PickingId);
                                                             }
                                                         }); ;

                                        DapperPlusManager.Entity<a_picking_detail>()
                                                         .Identity(x => x.PickingDetailId)
                                                         .AfterAction((type, x) =>
                                                         {
                                                             if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                                                             {
                                                                 x.a_picking_serial.ToList().ForEach(s => s.PickingDetailId = x.PickingDetailId);
                                                             }
                                                         });


                                        // Same SKU and UOM lookup as Create; a null Products list
                                        // throws here and is reported as 9999.
                                        var lists = connection.Query<a_item_master, a_item_uom, a_item_master>("select * from a_item_master a inner join a_item_uom b on a.ItemMasterId = b.ItemMasterId where a.IsActive && b.IsActive && b.CompanyId = @CompanyId && a.Code in @Listing", (sku, uom) =>
                                        {
                                            sku.a_item_uom = sku.a_item_uom ?? new List<a_item_uom>();
                                            sku.a_item_uom.Add(uom);
                                            return sku;
                                        }, new { Listing = record.Products.Select(s => s.skuCode), CompanyId = compId }, splitOn: "ItemUomId").ToList();                                        

                                        // The order takes the store's warehouse directly, with
                                        // DocType "Mass". ShipRemark joins time and address with
                                        // no separator, so "0900" and "Block 5" become "0900Block
                                        // 5".
                                        var neworder = new a_order
                                        {
                                            CompanyId = compId,
                                            WarehouseId = warehouse.WarehouseId,
                                            DocType = "Mass",
                                            RefNo = record.orderId,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            Remark = JsonConvert.SerializeObject(record.StoreInfo),
                                            ShipRemark = record.deliveryTime + record.deliveryAddress
                                        };

                                        // OrderId is still 0; the a_order AfterAction sets it once
                                        // the order is inserted.
                                        var newpck = new a_picking
                                        {
                                            OrderId = neworder.OrderId,
                                            WarehouseId = warehouse.WarehouseId,
                                            RefNo = record.orderId,
                                            DocType = "Mass",
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        };

                                        neworder.a_picking.Add(newpck);

                                        // Builds paired order and picking lines exactly as Create
                                        // does for types "3" and "4"; no quantities are marked
                                        // picked or issued.
                                        foreach (Products item in record.Products)
                                        {
                                            item_count += 1;
                                            var master = lists.FirstOrDefault(s => s.Code == item.skuCode);

                                            // An unknown SKU stops the loop with 0013, and none of
                                            // the lines built so far are saved.
                                            if (master == null)
                                            {
                                                resp.code = "0013";
                                                resp.msg = "Invalid Products's skuCode " + item.skuCode + "!";
                                                break;
                                            }

                                            // LineNo follows request order starting at 1, and
                                            // ItemUomId comes from the first UOM of the matched
                                            // master copy.
                                            var newdetails = new a_order_detail
                                            {
                                                LineNo = item_count,
                                                ItemMasterId = master.ItemMasterId,
                                                ItemUomId = master.a_item_uom.FirstOrDefault().ItemUomId,
                                                IsActive = true,
                                                Qty = item.quantity,                                                
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now
                                            };

                                            var newdetails2 = new a_picking_detail
                                            {
                                                a_order_detail = newdetails,
                                                a_picking = newpck,
                                                Qty = item.quantity,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now
                                            };
                                            
                                            // Adding the detail to both parents lets both
                                            // AfterActions set its PickingId and OrderDetailId
                                            // before it is inserted.
                                            newpck.a_picking_detail.Add(newdetails2);
                                            newdetails.a_picking_detail.Add(newdetails2);
                                            neworder.a_order_detail.Add(newdetails);
                                        }

                                        // Saves only when every product resolved; the chain
                                        // inserts the order, its details, the picking and then the
                                        // picking details, in dependency order.
                                        if (string.IsNullOrEmpty(resp.code))
                                        {
                                            connection.BulkInsert(neworder)
                                                      .ThenBulkInsert(s => s.a_order_detail.ToList())
                                                      .ThenBulkInsert(s => newpck)
                                                      .ThenBulkInsert(s => s.a_picking_detail.ToList());
                                            

                                            // The notification and success reply follow the
                                            // insert, so a failed insert ends in 9999 without a
                                            // notification.
                                            NotificationHelper.PushNotification(1, "New Mass Order Received", "New Mass Order Received " + record.orderId, "Receiving");
                                            resp.code = "0000";
                                            resp.msg = "Successfully created mass order " + record.orderId + "!";
                                        }
                                    }
                                }                                
                            }
                        }

                    // Reached by the early jumps for a duplicate id or unknown store code, or by
                    // falling through; the response is always logged.
                    end:;

                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "DSR Outgoing Mass Order Creation Response " + JsonConvert.SerializeObject(resp));


                        goto wrapup;
                    }

                    // Reached only for a null body; like the other actions, it replies with 0000
                    // and "No data".
                    resp.code = "0000";
                    resp.msg = "No data";
                    Logger.Log(_userService.GetUserCompanyId(), "Create", resp.msg);
                    goto wrapup;
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes 9999 with the detail written to the log under "Create".
                resp.code = "9999";
                resp.msg = "Unexpected error occured, please contact the administrator";
                Logger.Log(_userService.GetUserCompanyId(), "Create", LogHelper.GetExceptionMessage(ex));
            }

        wrapup:;
            return new JsonResult(resp);
        }

        /// <summary>
        /// Looks up an order by reference number and reports a numeric state, a description and a
        /// timeline of one to three Unix timestamps: creation, then DO issue and issue when those
        /// flags are set. A missing order still returns code 0000, with a message naming the id.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "Retrieve status information of selected order")]
        [Route("GetOrderStatus")]
        [HttpGet]
        public async Task<JsonResult> GetOrderStatus(string Id)
        {
            // This context is never read here; the lookup uses the Dapper connection.
            var db = new CyrivelDataEntities();
            var resp = new DSROrderRespJson();
            var Logger = new LogHelper
            {
                Controller = "DSR Order Status Query API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Query"
            };
            try
            {
                using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Incoming", "DSR Incoming Order Status Query of Id " + Id);
                    }


                    // Matches RefNo without a company or IsActive filter and takes the first row
                    // returned.
                    var record = connection.Query<a_order>("select * from a_order where RefNo = @RefNo", new { RefNo = Id }).FirstOrDefault();

                    if (record != null)
                    {
                        var resp1 = new OrderResp();

                        // Issued takes precedence over DO-issued: an issued order reports 3 even
                        // if IsIssuedDO is false, DO-issued alone reports 2, and anything else
                        // reports 1.
                        resp1.state = record.IsIssued ? 3 : record.IsIssuedDO ? 2 : 1;
                        // The description text is chosen by the same conditions as the numeric
                        // state, so the two always correspond.
                        resp1.description = record.IsIssued ? "已送达" : record.IsIssuedDO ? "配送中" : "准备配送";

                        var track = new DeliveryTracking();
                        // Seconds since the Unix epoch, truncated to int; ToUniversalTime treats a
                        // DateTime of unspecified kind as local time. A moment exactly one day
                        // after the epoch gives 86400.
                        track.updateTime = (int)(record.CreatedDate.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                        resp1.Data.Add(track);


                        // Value needs IssuedDODate whenever the flag is set; Create type "5" and
                        // Update set the flag and the date together.
                        if (record.IsIssuedDO)
                        {
                            track = new DeliveryTracking();
                            track.updateTime = (int)(record.IssuedDODate.Value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                            resp1.Data.Add(track);
                        }

                        // The issue timestamp is added last, so the list runs from creation
                        // through DO issue to issue.
                        if (record.IsIssued)
                        {
                            track = new DeliveryTracking();
                            track.updateTime = (int)(record.IssuedDate.Value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                            resp1.Data.Add(track);
                        }

                        // The response carries a single status entry for the matched order.
                        resp.Data.Add(resp1);

                        resp.code = "0000";
                        resp.msg = "Successfully retrieved order's status information!";
                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "DSR Outgoing Order Status Query Response " + JsonConvert.SerializeObject(resp));
                        goto wrapup;
                    }

                    // An unknown id is not an error code; the client must read the message to tell
                    // it from a success.
                    resp.code = "0000";
                    resp.msg = "No matching order with Id " + Id;
                    Logger.Log(_userService.GetUserCompanyId(), "Query", resp.msg);
                    goto wrapup;
                }
            }
            catch (Exception ex)
            {
                // Exceptions, such as a set flag whose date is null, end here as 9999.
                resp.code = "9999";
                resp.msg = "Unexpected error occured, please contact the administrator";
                Logger.Log(_userService.GetUserCompanyId(), "Query", LogHelper.GetExceptionMessage(ex));
            }

        wrapup:;
            return new JsonResult(resp);
        }

        /// <summary>
        /// Identical to GetOrderStatus except for log and message texts; it matches any order with
        /// the given RefNo, whatever its DocType.
        /// </summary>
        [ApiKeyAuthorize]
        [SwaggerOperation(Summary = "Retrieve status information of selected mass order")]
        [Route("GetMassOrderStatus")]
        [HttpGet]
        public async Task<JsonResult> GetMassOrderStatus(string Id)
        {
            var db = new CyrivelDataEntities();
            var resp = new DSROrderRespJson();
            var Logger = new LogHelper
            {
                Controller = "DSR Mass Order Status Query API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Query"
            };
            try
            {
                using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Incoming", "DSR Incoming Mass Order Status Query of Id " + Id);
                    }


                    // Same lookup as GetOrderStatus, with no DocType, company or active filter.
                    var record = connection.Query<a_order>("select * from a_order where RefNo = @RefNo", new { RefNo = Id }).FirstOrDefault();

                    if (record != null)
                    {
                        var resp1 = new OrderResp();

                        // State 3 for issued, 2 for DO-issued, otherwise 1, with the description
                        // chosen by the same conditions.
                        resp1.state = record.IsIssued ? 3 : record.IsIssuedDO ? 2 : 1;
                        resp1.description = record.IsIssued ? "已送达" : record.IsIssuedDO ? "配送中" : "准备配送";

                        var track = new DeliveryTracking();
                        // Creation time as whole seconds since the Unix epoch, converted from
                        // local time as in GetOrderStatus.
                        track.updateTime = (int)(record.CreatedDate.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                        resp1.Data.Add(track);


                        if (record.IsIssuedDO)
                        {
                            track = new DeliveryTracking();
                            track.updateTime = (int)(record.IssuedDODate.Value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                            resp1.Data.Add(track);
                        }

                        if (record.IsIssued)
                        {
                            track = new DeliveryTracking();
                            track.updateTime = (int)(record.IssuedDate.Value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                            resp1.Data.Add(track);
                        }

                        resp.Data.Add(resp1);

                        resp.code = "0000";
                        resp.msg = "Successfully retrieved mass order's status information!";
                        Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "DSR Outgoing Mass Order Status Query Response " + JsonConvert.SerializeObject(resp));
                        goto wrapup;
                    }

                    // An unknown id replies with 0000 and a message naming the id, as in
                    // GetOrderStatus.
                    resp.code = "0000";
                    resp.msg = "No matching mass order with Id " + Id;
                    Logger.Log(_userService.GetUserCompanyId(), "Query", resp.msg);
                    goto wrapup;
                }
            }
            catch (Exception ex)
            {
                resp.code = "9999";
                resp.msg = "Unexpected error occured, please contact the administrator";
                Logger.Log(_userService.GetUserCompanyId(), "Query", LogHelper.GetExceptionMessage(ex));
            }

        wrapup:;
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns the first match's latitude and longitude as a two-element array, or null for an
        /// empty address or a response whose status is not "OK" or that has no results. A
        /// non-success HTTP status makes GetStringAsync throw, which reaches the caller's catch.
        /// </summary>
        [NonAction]
        public async Task<double[]> GetGeocodeAsync(string address)
        {
            // Null and empty addresses return null without a network call, which Create reports as
            // a geocode failure.
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }

            // A new HttpClient is created and disposed for each lookup.
            using (var httpClient = new System.Net.Http.HttpClient())
            {
                var url = GeocodeUrl;
                var apiKey = "key=" + Google_API_Key;
                var addressParam = "address=" + Uri.EscapeDataString(address);
                // Builds "{GeocodeUrl}?address=...&key=..."; escaping turns "1 Main St" into
                // "1%20Main%20St", so spaces and ampersands in the address cannot break the query
                // string.
                var requestUrl = $"{url}?{addressParam}&{apiKey}";

                // The whole body is read as a string and deserialized into the response type
                // below.
                var response = await httpClient.GetStringAsync(requestUrl);
                var data = JsonConvert.DeserializeObject<GoogleAPIResponseJson>(response);

                // Only the first result is used, even when several candidates come back.
                if (data.Status == "OK" && data.Results.Length > 0)
                {
                    var location = data.Results[0].Geometry.Location;
                    return new double[] { location.Lat, location.Lng };
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Loads the given warehouses and returns the id with the smallest great-circle distance to
        /// the buyer, or 0 when the list is empty or matches no rows, which Create reports as no
        /// outlet able to fulfil the order.
        /// </summary>
        [NonAction]
        public int GetNearestOutlet(List<int> filtered_warehouseid, double buyer_geocode_lat, double buyer_geocode_lon)
        {
            using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // Each warehouse's stored coordinates are used; this query does not check IsActive
                // or company.
                var locations = connection.Query<a_warehouse>("select * from a_warehouse where WarehouseId in @Listing", new { Listing = filtered_warehouseid }).ToList();

                // Create a dictionary to store the distances
                Dictionary<int, double> distances = new Dictionary<int, double>();

                // Dictionary.Add would throw on a repeated key, but the ids come from distinct
                // warehouse rows.
                foreach (var location in locations)
                {
                    distances.Add(location.WarehouseId, CalculateDistance(buyer_geocode_lat, buyer_geocode_lon, location));
                }

                // Find the nearest location
                int nearestWarehouseId = 0;
                // Starting at Double.MaxValue lets the first finite distance win; the strict
                // comparison keeps the earlier warehouse when two distances tie.
                double minDistance = Double.MaxValue;

                foreach (var kvp in distances)
                {
                    // A warehouse replaces the current choice only when it is strictly closer.
                    if (kvp.Value < minDistance)
                    {
                        minDistance = kvp.Value;
                        nearestWarehouseId = kvp.Key;
                    }
                }

                // Stays 0 when no location was loaded, since the loop never runs.
                return nearestWarehouseId;
            }
        }

        /// <summary>
        /// Great-circle distance in metres between the buyer's point and the warehouse's stored
        /// coordinates, using the haversine formula on a spherical Earth. Points 1 degree of
        /// latitude apart on one meridian give a central angle of about 0.017453 radians, or about
        /// 111,195 m.
        /// </summary>
        private double CalculateDistance(double buyer_geocode_lat, double buyer_geocode_lon, a_warehouse location)
        {
            double lat1Rad = ToRadians(buyer_geocode_lat);
            double lon1Rad = ToRadians(buyer_geocode_lon);
            // The warehouse coordinates are cast to double before conversion; the buyer values are
            // already doubles from the geocode array.
            double lat2Rad = ToRadians((double)location.Latitude);
            double lon2Rad = ToRadians((double)location.Longitude);

            // Haversine formula
            double dLat = lat2Rad - lat1Rad;
            // Differences are taken in radians; the sign does not matter, because only squared
            // sines of the half-angles are used.
            double dLon = lon2Rad - lon1Rad;
            // a is the squared half-chord between the points, ranging from 0 for the same point to
            // 1 for opposite points.
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1Rad) * Math.Cos(lat2Rad) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // The Atan2 form gives the central angle in radians and stays accurate for very close
            // points, where a is near 0.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            // Radius of the Earth in meters
            double earthRadius = 6371000;
            // Multiplying by the mean radius in metres turns the angle into distance; comparisons
            // in GetNearestOutlet need only the ordering, so the unit does not affect which
            // warehouse wins.
            return earthRadius * c;
        }

        /// <summary>
        /// Converts degrees to radians; 180 gives π and 90 gives π/2.
        /// </summary>
        private double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }
}
