using Cyrivel.Data.Model;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JsonDataClass;
using Cyrivel.Data.Models;
using Cyrivel.Core.Logics.Integration.GARVONIA;
using System.Data.Entity;
using System.Linq;
using Dapper;

namespace Cyrivel.Core.V2.Helpers
{
    public class IntegrationHelper
    {
        public static ResponseModel PostData(IntegrationModel model)
        {
            ResponseModel response = new ResponseModel();

            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var company = db.a_company.Find(model.CompId);

                if (company.Code.ToLower() == "garvonia")
                {
                    switch (model.TransactionType)
                    {
                        case TransactionType.StockIn:
                        case TransactionType.PoReceiving:
                        case TransactionType.TransferIn:
                            response = OracleNetSuiteAPI.PostItemReceipt(model);
                            break;
                        case TransactionType.StockOut:
                            response = OracleNetSuiteAPI.PostItemFulfillment(model);
                            break;
                        case TransactionType.DisposalStockOut:

                            var disWarehouse = db.a_warehouse.Find(model.WarehouseId);

                            var disposalSKUwithQty = new List<SKUwithQty>();

                            //group same sku
                            foreach (var serial in model.DisposalSerials)
                            {
                                var sku = disposalSKUwithQty.FirstOrDefault(s => s.ItemMasterId == serial.a_item_serial.ItemMasterId);

                                if (sku == null)
                                {
                                    SKUwithQty package = new SKUwithQty();
                                    package.ItemMasterId = serial.a_item_serial.ItemMasterId.Value;
                                    package.Qty = serial.a_item_serial.Qty;
                                    var fixpackage = package;

                                    disposalSKUwithQty.Add(fixpackage);
                                }
                                else
                                {
                                    sku.Qty += serial.a_item_serial.Qty;
                                }

                            }


                            //create adjustment lines
                            foreach (var sku in disposalSKUwithQty)
                            {
                                var invAdj = new ItemDetailsModel();
                                invAdj.item_id = db.a_item_master.Find(sku.ItemMasterId).Code;
                                invAdj.location = disWarehouse.Code;
                                invAdj.adjust_qty = -sku.Qty;
                                model.InventoryAdjsModel.items.Add(invAdj);
                            }

                            model.InventoryAdjsModel.subsidiary = disWarehouse.a_entity.Code;

                            response = OracleNetSuiteAPI.PostItemAdjustment(model);

                            break;
                        case TransactionType.WriteOff:

                            var woWarehouse = db.a_warehouse.Find(model.WarehouseId);

                            var woSKUwithQty = new List<SKUwithQty>();

                            //group same sku
                            foreach (var serial in model.WriteOffSerials)
                            {
                                var sku = woSKUwithQty.FirstOrDefault(s => s.ItemMasterId == serial.a_item_serial.ItemMasterId);

                                if (sku == null)
                                {
                                    SKUwithQty package = new SKUwithQty();
                                    package.ItemMasterId = serial.a_item_serial.ItemMasterId.Value;
                                    package.Qty = serial.a_item_serial.Qty;
                                    var fixpackage = package;

                                    woSKUwithQty.Add(fixpackage);
                                }
                                else
                                {
                                    sku.Qty += serial.a_item_serial.Qty;
                                }

                            }

                            //create adjustment lines
                            foreach (var sku in woSKUwithQty)
                            {
                                var invAdj = new ItemDetailsModel();
                                invAdj.item_id = db.a_item_master.Find(sku.ItemMasterId).Code;
                                invAdj.location = woWarehouse.Code; 
                                invAdj.adjust_qty = -sku.Qty;
                                model.InventoryAdjsModel.items.Add(invAdj);
                            }

                            model.InventoryAdjsModel.subsidiary = woWarehouse.a_entity.Code;

                            response = OracleNetSuiteAPI.PostItemAdjustment(model);

                            break;
                    }
                }

            }

            return response;
        }


        public static async Task<bool> EnableIntegrationAps(int compId, string integrationName)
        {
            bool isEnableIntegration = false;

            using (var cn = new CyrivelDataEntities().Database.Connection)
            {
                var sql = @"SELECT SystemLayoutId FROM a_system_layout WHERE CompanyId = @CompanyId AND Name = @Name AND BitValue";
                var _isEnableIntegration = await cn.QueryFirstOrDefaultAsync<int>(sql, new { CompanyId = compId, Name = integrationName}).ConfigureAwait(false);
                if (_isEnableIntegration > 0)
                    isEnableIntegration = true;
            }

            return isEnableIntegration;
        }

        /// <summary>
        /// Posts the goods receipts of a receiving to the ERP, one receipt after another, as the
        /// integration user. A receipt is matched to its receiving by SUDO and WHLO.
        /// </summary>
        public static async Task CreateGoodsReceivedTask(int compId, List<Cyrivel.Core.Models.Pelvilix.GoodsReceivingModel> models, bool enableDebugMode)
        {
            foreach (var model in models)
            {
                await Cyrivel.Core.V1.Logics.Integration.PELVILIX.PelvilixAPI.GoodsReceiving(compId, 1, "integration.user", model, enableDebugMode, "POASNReceiving").ConfigureAwait(false);
            }
        }

    }
}
