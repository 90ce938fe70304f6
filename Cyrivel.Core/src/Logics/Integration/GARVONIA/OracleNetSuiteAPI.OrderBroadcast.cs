/*
 * Validates an incoming order, makes sure every line's SKU exists locally as an item, and then
 * hands the order to SalesOrderBroadcast. Before any database write, the order is rejected if the
 * MUR account is missing, if any line has an empty charge type, or if the order date is null. For
 * an unknown SKU it saves a unit-of-measure record and an item master, then links the item to four
 * misc details. A non-empty order number is looked up among existing sales orders, which decides
 * whether the order is broadcast as new or as an update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Dynamic;
using Cyrivel.Data;
using JsonDataClass.Garvonia;
using JsonDataClass;
using Cyrivel.Data.Model;
using System.Data.Entity;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
    {
        /// <summary>
        /// Returns the first failure response it meets, or else whatever SalesOrderBroadcast
        /// returns; the single dbWeb context is shared by every lookup and save below.
        /// </summary>
        public async Task<JsonDefaultResponse> OrderBroadcast(OrderFormat data, int compId, int userId)
        {
            using Cyrivel.Data.Model.CyrivelDataEntities dbWeb = new Cyrivel.Data.Model.CyrivelDataEntities();

            // The MUR account result is also used later, because its miscDetail.MiscDid becomes
            // the fourth misc detail link of every newly created item.
            var muAccResult = await new MiscellaneousLogics().DoGetAsync("Account", "NS Account", "NS Account Type", "MUR");
            if (muAccResult.muRes.isSuccess == false) return new JsonDefaultResponse(true, "Account - MY - MUR is missing.");

            // One line with a null or empty charge type rejects the whole order before any item is
            // created.
            if (data.details.Any(x => x.chargeType == null || x.chargeType == "") == true)
            {
                return new JsonDefaultResponse(true, "Error: Order data have empty charge type.");
            }

            foreach (var details in data.details)
            {
                // The first loop only checks the order date, with the first line's name for the
                // log, because the break always ends it after one pass.
                if (data.order_date is null)
                {
                    // Inside this branch order_date is always null, so the ternary always picks
                    // DateTime.Now; formatting and re-parsing it keeps the current local time to
                    // whole seconds for the log.
                    DateTime merchent_order_timestamp = DateTime.ParseExact((data.order_date is null ? DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") : data.order_date), "yyyy-MM-ddTHH:mm:ss", null);

                    await LogAsync.WriteErrorLog(0, -996, $"NetSuite - Garvonia Sales Order", $"Account: {compId.ToString()}\nIntegration Id: {userId}\nSKU: {details.name}\nDateTimeUTC: {merchent_order_timestamp.ToString()}\nError_Message: NetSuite cant find order_time");

                    return new JsonDefaultResponse(true, "Error: Can't find order date in order details.");
                }

                break;
            }

            foreach (var details in data.details)
            {
                // A SKU counts as known only if an active misc detail points to an item master
                // whose Code equals the line's name; known SKUs skip all the setup below.
                var item_master = dbWeb.a_misc_detail.Where(s => s.a_item_master.Code == details.name
                                                && s.IsActive).FirstOrDefault();
                if (item_master == null)
                {
                    // The PCS UOM account must exist, because its Id picks the UOM record and is
                    // also the third misc detail link.
                    var unitTypeResult = await new MiscellaneousLogics().DoGetAsync("Account", "NS Account", "NS UOM Account", "PCS");
                    if (unitTypeResult.muRes.isSuccess == false) return new JsonDefaultResponse(true, $"{unitTypeResult.muRes.message}");
                    int unitTypeMscId = ((MISCList)unitTypeResult.muRes.data).Id;

                    // The first UOM record tied to the PCS account is filled with this line's name
                    // and price, with ratio 1, and then added and saved.
                    var item_uom = dbWeb.a_item_uom.Where(x => x.mscid == unitTypeMscId).FirstOrDefault();
                    if (item_uom == null) return new JsonDefaultResponse(true, "Can't find UOM Account for PCS");

                    item_uom.id_Name = details.name;
                    item_uom.u_mu = item_uom.id_Name;
                    item_uom.u_ratio = 1;
                    item_uom.u_price = details.sku_price;
                    item_uom.IsActive = true;
                    item_uom.CompId = compId;
                    item_uom.UserId = userId;
                    item_uom.DateCreated = DateTime.Now;
                    item_uom.DateModified = DateTime.Now;
                    item_uom.ModifiedBy = userId;
                    dbWeb.a_item_uom.Add(item_uom);
                    await dbWeb.SaveChangesAsync();

                    List<a_item_uom> item_uoms = new List<a_item_uom>();
                    item_uoms.Add(item_uom);

                    a_item_master item_master2 = new a_item_master();
                    // The document number is generated with the entity type name, "a_item_master",
                    // and the call blocks on .Result.
                    item_master2.docNum = dbWeb.DocNumGenerator(null, 0, 0, item_master2.GetType().Name).Result;
                    item_master2.Code = details.name;
                    // An empty or null item description falls back to the SKU title as the item
                    // name.
                    if (details.item_desc == null || details.item_desc == "") item_master2.Name = details.sku_title;
                    else item_master2.Name = details.item_desc;
                    item_master2.a_item_uom = item_uoms;
                    item_master2.IsActive = true;
                    item_master2.CompId = compId;
                    item_master2.UserId = userId;
                    item_master2.DateCreated = DateTime.Now;
                    item_master2.DateModified = DateTime.Now;
                    item_master2.ModifiedBy = userId;
                    dbWeb.a_item_master.Add(item_master2);
                    // This save assigns item_master2.Id, which is the MiscMid of each of the four
                    // links below.
                    await dbWeb.SaveChangesAsync();

                    MiscDetailLogics _miscDetailLogics = new MiscDetailLogics();
                    // Links are created in this order: MiscDid 0, the MR item group, the PCS UOM
                    // account, then the MUR account. A failure returns at once, and the UOM and
                    // item master saved above remain.
                    JsonDefaultResponse miscDetailResponse = await _miscDetailLogics.DoCreateAsync(new a_misc_detail()
                    {
                        MiscMid = item_master2.Id,
                        MiscDid = 0,
                        CompId = compId,
                        UserId = userId,
                        IsActive = true,
                        DateCreated = DateTime.Now,
                        DateModified = DateTime.Now,
                        ModifiedBy = userId
                    });

                    if (miscDetailResponse.isSuccess == false) return new JsonDefaultResponse(true, "Unable to add new misc detail");
                    int miscMd = ((a_misc_detail)miscDetailResponse.data).Id;

                    // Only the company's active ItemGroup rows are loaded, and the one named "MR"
                    // is chosen; if it is absent, CreateItemGroup makes one, and a null result
                    // stops the order.
                    var items = await dbWeb.a_misc.Where(x => x.MiscCode == "ItemGroup" && x.IsActive && x.CompId == compId).ToListAsync();
                    var item_group = items.Where(s => s.Name == "MR").FirstOrDefault();
                    if (item_group == null)
                    {
                        item_group = await new CreateMisc().CreateItemGroup(compId, userId);
                        if (item_group == null) return new JsonDefaultResponse(true, "Unable to add create new item group");
                    }

                    miscDetailResponse = await _miscDetailLogics.DoCreateAsync(new a_misc_detail()
                    {
                        MiscMid = item_master2.Id,
                        MiscDid = item_group.Id,
                        CompId = compId,
                        UserId = userId,
                        IsActive = true,
                        DateCreated = DateTime.Now,
                        DateModified = DateTime.Now,
                        ModifiedBy = userId
                    });

                    if (miscDetailResponse.isSuccess == false) return new JsonDefaultResponse(true, "Unable to add new misc detail");
                    miscMd = ((a_misc_detail)miscDetailResponse.data).Id;

                    miscDetailResponse = await _miscDetailLogics.DoCreateAsync(new a_misc_detail()
                    {
                        MiscMid = item_master2.Id,
                        MiscDid = unitTypeMscId,
                        CompId = compId,
                        UserId = userId,
                        IsActive = true,
                        DateCreated = DateTime.Now,
                        DateModified = DateTime.Now,
                        ModifiedBy = userId
                    });

                    if (miscDetailResponse.isSuccess == false) return new JsonDefaultResponse(true, "Unable to add new misc detail");
                    miscMd = ((a_misc_detail)miscDetailResponse.data).Id;

                    miscDetailResponse = await _miscDetailLogics.DoCreateAsync(new a_misc_detail()
                    {
                        MiscMid = item_master2.Id,
                        MiscDid = muAccResult.miscDetail.MiscDid,
                        CompId = compId,
                        UserId = userId,
                        IsActive = true,
                        DateCreated = DateTime.Now,
                        DateModified = DateTime.Now,
                        ModifiedBy = userId
                    });

                    if (miscDetailResponse.isSuccess == false) return new JsonDefaultResponse(true, "Unable to add new misc detail");
                }
            }

            // An empty or null order number is stored as "0", and such orders are always created
            // as new sales orders.
            bool hasOrderNo = !(data.order_no == null || data.order_no == "");
            if (!hasOrderNo) data.order_no = "0";
            // An existing order matches when it is active and has a Udf 9 detail whose DocNo, as a
            // string, equals order_no. For example, an order_no of "" becomes "0", no query runs,
            // and the order is sent as new.
            var so = hasOrderNo ? dbWeb.a_salesorder.Where(x => x.a_salesorder_udfs_detail.Any(y => y.DocNo.ToString() == data.order_no && y.Udf == 9) && x.IsActive == true).FirstOrDefault() : null;
            // The federal tax code is "30" only when compId is 31, and "19" for every other
            // company.
            string federalTaxCode = compId == 31 ? "30" : "19";
            // order_date is parsed with no fallback here; a null value is already rejected by
            // the check above.
            DateTime orderDate = DateTime.Parse(data.order_date);
            if (so == null)
            {
                // The false flag sends the order as new. The count passed is the number of sales
                // orders of any state whose DocDate equals the parsed order date.
                return await SalesOrderBroadcast(false, data, data.order_no, data.order_date, await dbWeb.a_salesorder.Where(x => x.DocDate == orderDate).CountAsync(), data.customer_no, federalTaxCode, data.customer_email, "", compId, userId);
            }
            else
            {
                // An existing match sends the order with the true flag; the count argument is
                // computed the same way as on the new-order path.
                JsonDefaultResponse response = await SalesOrderBroadcast(true, data, data.order_no, data.order_date, await dbWeb.a_salesorder.Where(x => x.DocDate == orderDate).CountAsync(), data.customer_no, federalTaxCode, data.customer_email, "", compId, userId);

                return response;
            }
        }
    }
}
