/*
 * Takes sales order data from an external integration and stores it as local rows.
 * CreateSalesOrder checks the request and resolves the customer, item, unit conversion and
 * exchange rate. It then inserts an a_misc tracking row, an a_misc_detail row, an a_order header
 * and one a_order_detail line inside a single transaction. The a_misc row carries the request's
 * co_guid_id, and both methods use it to tell whether an order came in through this path.
 * PostSalesOrderCreation_Status later writes an incoming co_guid_id onto a_order rows, matching
 * either the plain transaction number or the "TRAP_DR_" number that CreateSalesOrder assigns. Each
 * method opens its own data context and reports expected outcomes through JsonDefaultResponse
 * codes.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using Cyrivel.Data.Model;
using JsonDataClass;
using log4net;
using log4net.Util;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.OpenXmlFormats.Dml;
using RestSharp;
using Polly;
using Polly.Retry;
using JsonDataClass.Garvonia;

namespace Cyrivel.Core.Logics.Integration.GARVONIA
{
    public partial class OracleNetSuiteAPI
#pragma warning restore IDE0079 
    {
		/// <summary>
		/// Sets ao_guid_id on the a_order rows for data.transcation. Which order number is matched
		/// depends on whether an a_misc row already carries data.co_guid_id: without one, the plain
		/// transaction number is used; with one, the "TRAP_DR_" prefixed number is used. A 200 is
		/// returned both when rows were changed (Success) and when the guid already matched
		/// (Warning). Only a missing order in the first branch gives 400. compId and userId are not
		/// read.
		/// </summary>
		[IntegratedApiMethod(
		 IntegrationConfig.GARVONIA_OracleNetSuiteAPI_PostSalesOrderCreation_Status.IntegrationCode,
		 IntegrationConfig.GARVONIA_OracleNetSuiteAPI_PostSalesOrderCreation_Status.ActionCode,
		 IntegrationConfig.GARVONIA_OracleNetSuiteAPI_PostSalesOrderCreation_Status.ApiSchemaCode,
		 IntegrationConfig.GARVONIA_OracleNetSuiteAPI_PostSalesOrderCreation_Status.SchemaType)]
		public async Task<JsonDataClass.JsonDefaultResponse> PostSalesOrderCreation_Status(JsonDataClass.Garvonia.OrderFormat data, int compId, int userId)
		{
			JsonDataClass.JsonDefaultResponse response = new JsonDataClass.JsonDefaultResponse();
			using (Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities())
			{

                // The result of this a_misc lookup picks the branch below; a row exists once
                // CreateSalesOrder has handled this co_guid_id.
                var order = await db.a_misc.Where(s => s.co_guid_id == data.co_guid_id).FirstOrDefaultAsync();
                a_order sales_order;

				if (order == null)
				{
					// Only the first order with this number is fetched, and its guid alone decides
					// whether the update runs.
					sales_order = db.a_order.Where(s => s.o_no == data.transcation).FirstOrDefault();
					if (sales_order == null)
					{
						// No order matches the plain number, so nothing is written.
						response.ResponseCode = 400;
						response.ResponseType = JsonDefaultResponse.EResponseType.Error;
						response.ResponseMessage = $"No such order {data.transcation} with Co Guid ID ({data.co_guid_id})";
					}
					else
					{
						if (sales_order.ao_guid_id != data.co_guid_id)
						{
							// UpdateAsync targets every row with this o_no, not only the one
							// fetched above, and no SaveChanges call follows it.
							await db.a_order.Where(q => q.o_no == data.transcation).UpdateAsync(o => new a_order
							{
								ao_guid_id = data.co_guid_id,
							});

							response.ResponseCode = 200;
							response.ResponseType = JsonDefaultResponse.EResponseType.Success;
							response.ResponseMessage = $"Sales order creation status update: {data.transcation} to {data.co_guid_id}";
						}
						else
						{
							// The stored guid already equals the incoming one, so a repeated call
							// changes nothing.
							response.ResponseCode = 200;
							response.ResponseType = JsonDefaultResponse.EResponseType.Warning;
							response.ResponseMessage = $"Sales order is already {data.co_guid_id} with no update needed";
						}
                    }
				}
				else
				{
					// When a_misc is found, the update runs when the prefixed a_order for this
					// transaction number does not yet carry the incoming guid. It writes to
					// a_order rows matching that prefixed order number.
					if (await db.a_order.AnyAsync(q => q.o_no == "TRAP_DR_" + data.transcation && q.ao_guid_id != data.co_guid_id))
					{

						// As in the first branch, every row with the prefixed number is written;
						// the AnyAsync check only shows that at least one of them differs.
						// Example: transcation "1001" updates rows whose o_no is "TRAP_DR_1001".
						await db.a_order.Where(q => q.o_no == "TRAP_DR_" + data.transcation).UpdateAsync(o => new a_order
						{
							ao_guid_id = data.co_guid_id,
						});

						response.ResponseCode = 200;
						response.ResponseType = JsonDefaultResponse.EResponseType.Success;
						response.ResponseMessage = $"Sales order creation status update: {data.transcation} to {data.co_guid_id}";

                    }
					else
					{
						// Also reached when no prefixed order exists at all, so a missing order
						// here reports a Warning, not an error.
						response.ResponseCode = 200;
						response.ResponseType = JsonDefaultResponse.EResponseType.Warning;
						response.ResponseMessage = $"Sales order is already {data.co_guid_id} with no update needed";
                    }
                }


			}
			return response;
		}

        /// <summary>
        /// Creates one local sales order from a request and returns early with an error code at the
        /// first failed check. The checks run in this order: transaction type, product attribute
        /// setup, customer, existing a_misc for co_guid_id, item, and then, inside the transaction,
        /// unit conversion and exchange rate. A repeated co_guid_id yields a 200 Warning with no
        /// writes, so resending the same request creates no second order.
        /// </summary>
        [IntegratedApiMethod(
            IntegrationConfig.GARVONIA_OracleNetSuiteAPI_CreateSalesOrder.IntegrationCode,
            IntegrationConfig.GARVONIA_OracleNetSuiteAPI_CreateSalesOrder.ActionCode,
            IntegrationConfig.GARVONIA_OracleNetSuiteAPI_CreateSalesOrder.ApiSchemaCode,
            IntegrationConfig.GARVONIA_OracleNetSuiteAPI_CreateSalesOrder.SchemaType)]
        public async Task<JsonDataClass.JsonDefaultResponse> CreateSalesOrder(JsonDataClass.Garvonia.OrderFormat data, int compId, int userId)
        {

            JsonDataClass.JsonDefaultResponse response = new JsonDataClass.JsonDefaultResponse();

            using (Cyrivel.Data.Model.CyrivelDataEntities db = new Cyrivel.Data.Model.CyrivelDataEntities())
            {

                // The comparison is exact and case-sensitive; any other value, including null, is
                // rejected with 417.
                if (data.transaction_type != "SALES ORDER")
                {
                    response.ResponseCode = 417;
                    response.ResponseType = JsonDefaultResponse.EResponseType.Error;
                    response.ResponseMessage = "This data is neither sales order nor purchase order";

                    return response;

                }

                // All active, enabled detail rows whose parent a_misc has TypeRefId 63 are loaded
                // into memory, and the sku filtering that follows runs over that list in memory.
                var misc_details = await db.a_misc_detail.Where(s => s.IsActive && s.IsEnabled && s.a_misc.TypeRefId == 63).ToListAsync();

                var missing_details = misc_details.Where(s => s.IsActive && s.a_item_master.Code == data.sku);

                // The request's sku must already have at least one such row. Its attribute JSON
                // and parent a_misc supply the rate-card value and the SmId/SmDesc used further
                // down.
                if (!missing_details.Any())
                {
                    response.ResponseCode = 405;
                    response.ResponseType = JsonDefaultResponse.EResponseType.Error;
                    response.ResponseMessage = "Garvonia Product attribute data not initiated in customize data use.";

                    return response;
                }
                else
                {
                    // When several rows share the sku, the first one in the loaded list is used.
                    var misc_info = misc_details.Where(s => s.a_item_master.Code == data.sku).FirstOrDefault();


                    #region Get Ar Customer Master
                    // The subsidiary code is translated into a customer master code before the
                    // lookup.
                    var customerCode = Extension_Subsidiary(data.subsidiary);

                    // Only active, completed customers count, and of the projected columns only
                    // AcId is used afterwards.
                    var customer = await db.a_customer_master.Where(x => x.IsActive && x.IsCompleted && x.Code.Equals(customerCode))
                    .Select(s => new
                    {
                        s.AcId,
                        s.CompId,
                        s.Code,
                        s.RegName,
                        s.RegTypeRefId
                    }).FirstOrDefaultAsync();



                    if (customer == null)
                    {

                        response.ResponseCode = 417;
                        response.ResponseType = JsonDefaultResponse.EResponseType.Error;
                        response.ResponseMessage = "No customer records";

                        return response;
                    }

                    int customerId = customer.AcId;

                    #endregion


                    // A row with this co_guid_id means the request was already processed; that
                    // case skips all writes and returns a Warning.
                    a_misc order = await db.a_misc.Where(
                        s => s.co_guid_id == data.co_guid_id
                        ).FirstOrDefaultAsync();

                    // The item is loaded before the existence check but is tested for null only on
                    // the create path.
                    a_item_master item_master = await db.a_item_master.Where(s => s.Code == data.sku && s.IsActive && s.IsCompleted).FirstOrDefaultAsync();

                    if (order == null)
                    {

                        if (item_master == null)
                        {
                            response.ResponseCode = 417;
                            response.ResponseType = JsonDefaultResponse.EResponseType.Error;
                            response.ResponseMessage = "No item records";

                            return response;
                        }

                        // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction
                        // follow the awaits below. Any return inside this block leaves without
                        // calling Complete, so disposing the scope rolls back the rows already
                        // saved in it.
                        using (var tran = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                        {
                            a_misc new_order = new a_misc()
                            {
                                TypeRefId = 63,
                                CompId = compId,
                                RefName = "GARVONIA_CO",
                                GenNo = data.transcation,
                                GenCode = data.transcation + " " + data.transaction_ref,
                                GenVal = item_master.Code,
                                GenBal = item_master.Id, //item_master_id, but it is masking as general balance due since use of GenVal is taken.

                                GenDate = DateTime.UtcNow,
                                CreatedDate = DateTime.UtcNow,
                                CreatedById = userId,
                                ModifiedDate = DateTime.UtcNow,
                                ModifiedById = userId,

                                Refm_misc_id = 0,
                                co_guid_id = data.co_guid_id
                            };

                            db.a_misc.Add(new_order);
                            // The first save assigns MiscId. Refm_misc_id is then pointed at the
                            // row itself, which needs that generated id and so a second save.
                            await db.SaveChangesAsync();

                            new_order.Refm_misc_id = new_order.MiscId;
                            await db.SaveChangesAsync();


                            // Keeps the full request as serialized JSON next to the item link, so
                            // the original payload can be read back from this row.
                            a_misc_detail misc_detail = new a_misc_detail()
                            {
                                MiscId = new_order.MiscId,
                                MiscItemId = item_master.MasterId,
                                OtherInfo_Json = JsonConvert.SerializeObject(data),
                                IsActive = true,
                                IsEnabled = true,
                                CreatedDate = DateTime.Now,
                                CreatedById = (int)userId,
                                ModifiedDate = DateTime.Now,
                                ModifiedById = (int)userId,
                            };


                            // Searches the item's active mapping daughters for an active detail
                            // whose parent a_misc has TypeRefId 93. The first one found, if any,
                            // is linked through MiscDetailId1 with POPUPValue "B".
                            a_misc_detail dt = item_master.a_item_mapping_daughter
                                      .Where(a => a.IsActive)
                                      .SelectMany(a => a.a_misc_detail)
                                      .Where(a => a.IsActive)
                                      .FirstOrDefault(x => x.a_misc.TypeRefId == 93);


                            if (dt != null)
                            {
                                misc_detail.POPUPValue = "B";
                                misc_detail.MiscDetailId1 = dt.MiscDetailId;
                            }


                            db.a_misc_detail.Add(misc_detail);

                            await db.SaveChangesAsync();


                            var misc_attribute = misc_info.OtherInfo_Json_AttriObj;

                            // When the attribute's rateCardPrice renders as an empty string, the
                            // conversion starts at 0; otherwise item_master.Buom is parsed as a
                            // decimal, giving 0 when it does not parse. Either 0 leads to the
                            // a_item_uom fallback below. Example: rateCardPrice 12 with Buom "6"
                            // gives 6, while Buom "EA" gives 0.
                            var item_uom = misc_attribute.rateCardPrice.ToString() == "" ? 0 : decimal.TryParse(item_master.Buom, out var val) ? val : 0;


                            #region Get Item Uom


                            if(item_uom == 0)
                            {
                                // In descending order true sorts before false, so a master unit is
                                // preferred, then a purchase unit, then a sales unit.
                                var item_uom_ = await db.a_item_uom.Where(s => s.ItemMasterId == item_master.Id && s.IsActive && s.IsCompleted)
                               .OrderByDescending(s => s.IsMasterUom)
                               .ThenByDescending(s => s.IsPurUom)
                               .ThenByDescending(s => s.IsSalesUom)
                               .FirstOrDefaultAsync();

                                if (item_uom_ == null)
                                {

                                    response.ResponseCode = 417;
                                    response.ResponseType = JsonDefaultResponse.EResponseType.Error;
                                    response.ResponseMessage = "No item records";

                                    // Returning here leaves the scope uncompleted, so the a_misc
                                    // and a_misc_detail rows saved above are rolled back.
                                    return response;

                                }

                                // A null Uomconver leaves 0, which fails the check below.
                                item_uom =  item_uom_.Uomconver != null ? (decimal)item_uom_.Uomconver : 0; // Buom
                            }


                            // Takes the first active rate whose ToDate has not yet passed. No
                            // ordering is applied, so when several rates qualify, the database
                            // decides which one comes back.
                            var currency_exchange = await db.a_currency_exchange.Where(s => s.IsActive && s.ToDate >= DateTime.UtcNow).FirstOrDefaultAsync();


                            // A missing rate row or a null CXValue becomes 0.
                            var currency_value = currency_exchange?.CXValue ?? 0;



                            // Either zero would make the price 0, so both are rejected with 417,
                            // and the earlier inserts roll back.
                            if (currency_value == 0 || item_uom == 0)
                            {
                                response.ResponseCode = 417;
                                response.ResponseType = JsonDefaultResponse.EResponseType.Error;
                                response.ResponseMessage = "Currency or Uom value error";

                                return response;

                            }
                            #endregion


                            // Approval is recorded against one fixed user account, found by
                            // username.
                            kt_user approver = await db.kt_user.Where(s => s.IsActive && s.IsCompleted && s.Username == "approver01").FirstOrDefaultAsync();

                            // The header is written as already completed and approved. Its o_no
                            // gets the "TRAP_DR_" prefix that PostSalesOrderCreation_Status
                            // matches when an a_misc row exists, and RefId points back to the new
                            // a_misc row. ao_guid_id starts as a fixed literal rather than the
                            // request's co_guid_id, so a later status call finds it different and
                            // overwrites it.
                            a_order new_sales_order = new a_order()
                            {
                                Created = DateTime.Now,
                                CreatedBy = (int)userId,
                                CompId = compId,
                                TypeRefId = 36,
                                StatusRefId = 19,
                                CurId = 1,
                                AcId = customerId,
                                RefId = new_order.MiscId,
                                RefName = "Garvonia Sub",
                                o_no = "TRAP_DR_" + data.transcation,
                                o_date = data.sales_order_date,
                                o_ref = data.sku,
                                Amount = data.item_quantity * ((decimal)currency_value * item_uom),
                                ao_guid_id = "GARVONIA_SL",
                                ModifiedDate = DateTime.Now,
                                ModifiedById = (int)userId,
                                IsCompleted = true,
                                LUserId = (int)userId,
                                LDatetime = DateTime.Now,
                                IsApprove = true,
                                ApprovedBy = approver.UserId,
                                ApprovedDate = DateTime.Now,
                                Remarks = "Open API Creation"
                            };

                            db.a_order.Add(new_sales_order);
                            // This save assigns OId, which the detail line needs.
                            await db.SaveChangesAsync();


                            // OecPrice is the unit price (rate times conversion), while TotalAmt
                            // copies the request's amount unchanged. Example: rate 2.5 and
                            // conversion 4 give OecPrice 10; with item_quantity 5 the header
                            // Amount is 50, whatever data.amount holds. QtyReceived is set to the
                            // full quantity at creation.
                            var order_detail = new a_order_detail()
                            {
                                OId = new_sales_order.OId,
                                ItemMasterId = item_master.Id,
                                IsActive = true,
                                WhId = 3, // 3302000 Trading Assitance(3302000-0000) Garvonia default
                                SmId = misc_info.a_misc.GenVal, // code
                                SmDesc = misc_info.a_misc.GenText, // desc
                                Qty = data.item_quantity,
                                Quantity = data.item_quantity,
                                OecPrice = ((decimal)currency_value * item_uom),
                                TaxPrice = 0,
                                DefItemCost = 0,
                                CondDisc = 0,
                                CondAddDisc = 0,
                                DefCurPrice = 0,
                                TotalAmt = data.amount,
                                Sortby = 0,
                                QtyReceived = data.item_quantity,
                                InvQty = 0,
                                RefId = 0,
                                OtherInfo_Json = JsonConvert.SerializeObject(data),
                                Created = DateTime.Now,
                                CreatedBy = (int)userId,
                                ModifiedDate = DateTime.Now,
                                ModifiedById = (int)userId,
                                IsUpdatePrice = true,
                                LUserId = (int)userId,
                                LDatetime = DateTime.Now,
                                LWhId = 3,
                                DlReqDate = data.sales_order_date
                            };

                            db.a_order_detail.Add(order_detail);
                            await db.SaveChangesAsync();

                            // Reached only after every save in the block succeeded, and it commits
                            // all four inserts together.
                            tran.Complete();

                            response.ResponseCode = 200;
                            response.ResponseType = JsonDefaultResponse.EResponseType.Success;
                            response.ResponseMessage = "Order created";

                        }
                    }
                    else
                    {

                        // For a known co_guid_id the stored order is left untouched; the request
                        // is only answered.
                        response.ResponseCode = 200;
                        response.ResponseType = JsonDefaultResponse.EResponseType.Warning;
                        response.ResponseMessage = "Order exist: Request to edit for existing order";
                    }


                }
            }

            return response;
       
        }

        /// <summary>
        /// Maps the three known subsidiary codes to customer master codes. Any other value,
        /// including null, falls to the default code, which CreateSalesOrder then looks up like any
        /// other.
        /// </summary>
        private string Extension_Subsidiary(string subsidiary)
        {
            string output;
            switch(subsidiary)
            {
                case "TLM" :
                    output = "WELD D02004";
                    break;

                case "TBP":
                    output = "WELD D02005";
                    break;

                case "TCPL":
                    output = "WELD D02006";
                    break;

                default:
                    output = "XXS";
                        break;


            }


            return output;
        }
    }
}
