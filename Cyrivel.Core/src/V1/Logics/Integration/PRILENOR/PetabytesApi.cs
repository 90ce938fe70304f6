/*
 * Writes item master data and receiving orders coming from the Petabytes side into the Cyrivel
 * database, and holds the static settings that the outgoing Return and Disposal calls read.
 * CreateItemMaster and CreateReceivingOrder each run a whole batch inside one database
 * transaction. They save row by row so that keys of earlier rows can be used by later ones, and
 * they roll everything back on the first invalid item or on any exception. CancelReceivingOrder
 * soft-deletes one receiving order and its rows with a single SaveChanges. Every outcome is
 * reported through a JsonResponse and logged with the supplied LogHelper under the same log
 * category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JsonDataClass.PRILENOR;
using System.Threading.Tasks;
using System.Data.Entity;
using Cyrivel.Data.Model;
using System.Dynamic;
using Newtonsoft.Json;
using RestSharp;
using Polly;
using Polly.Retry;
using Cyrivel.Core.Helpers;

namespace Cyrivel.Core.V1.Logics.Integration.PRILENOR
{
    public partial class PetabytesApi
    {
        #region Configuration

        // Base Url of the Petabytes API
        public static string BaseUrI;

        // Receiving endpoint URL to update serial
        public static string UpdateReceivingEndPoint;

        // Picking endppint URL to update serial
        public static string UpdatePickingEndPoint;

        // Delivery endpoint URL to update serial
        public static string UpdateDeliveryEndPoint;

        // Return endpoint URL to update serial
        public static string UpdateReturnEndPoint;

        // Disposal endpoint URL to update serial
        public static string UpdateDisposalEndPoint;

        // Write Off endpoint URL to update serial
        public static string UpdateWriteOffEndPoint;

        // Api key to access Petabytes
        public static string ApiKey;

        #endregion

        #region Create New Item Master

        /// <summary>
        /// Create item masters
        /// </summary>
        /// <param name="items">Item Master Body</param>
        /// <param name="userId">User Id</param>
        /// <param name="username">Username</param>
        /// <param name="compId">CompanyId</param>
        /// <param name="enableDebugMode">Put true to show logs in database</param>
        /// <returns></returns>
        public static async Task<JsonResponse<JsonPostItemMasterBody>> CreateItemMaster(JsonPostItemMasterBody items, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            // Success becomes true only after the commit. Validation exits set a message and,
            // except when the code itself is missing, the offending item's Code as Identifier.
            var response = new JsonResponse<JsonPostItemMasterBody>();

            // Verify the incoming object is not null or empty, to prevent unnecessary processing.
            if (items != null)
            {
                // Apply a using block to ensure proper cleanup of resources after execution.
                using (var entities = new CyrivelDataEntities())
                {
                    // Apply a using block to ensure proper cleanup of resources after execution.
                    using (var dbtransaction = entities.Database.BeginTransaction())
                    {
                        // exception handler for Entity Framework transaction
                        try
                        {

                            // All items share one transaction, so brands, groups, masters and UOMs
                            // written for earlier items are undone if a later item fails. A null
                            // ItemMasters list throws here and is handled by the catch.
                            foreach (var item in items.ItemMasters)
                            {

                                // Code, Description, ItemBrand, ItemGroup and ItemUOM are checked
                                // in that order, and the first missing one ends the whole batch.
                                // E.g. with five items where the third lacks a description, rows
                                // saved for the first two are rolled back and the reply names the
                                // third item's code.
                                if (string.IsNullOrEmpty(item.Code))
                                {
                                    // Rollback runs before the return; the using blocks then
                                    // dispose the transaction and the context.
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = "";
                                    response.Message = "Item Code is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }

                                if (string.IsNullOrEmpty(item.Description))
                                {
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.Code;
                                    response.Message = "Item Description is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }

                                if (string.IsNullOrEmpty(item.ItemBrand))
                                {
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.Code;
                                    response.Message = "Item Brand is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }

                                if (string.IsNullOrEmpty(item.ItemGroup))
                                {
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.Code;
                                    response.Message = "Item Group is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }

                                if (string.IsNullOrEmpty(item.ItemUOM))
                                {
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.Code;
                                    response.Message = "Item UOM is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }

                                // Verify if the specified Item Brand exists.
                                var existBrand = entities.a_item_brand.FirstOrDefault(s => s.Code == item.ItemBrand && s.IsActive);
                                // Brands are matched by Code among active rows and created on
                                // first use, with the code doubling as description. SaveChanges
                                // runs at once, so any key the database generates is in place
                                // before the master row reads ItemBrandId; the transaction can
                                // still undo it.
                                if (existBrand == null)
                                {
                                    var newBrand = new a_item_brand
                                    {
                                        CompanyId = compId,
                                        Code = item.ItemBrand,
                                        Description = item.ItemBrand,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    };
                                    entities.a_item_brand.Add(newBrand);
                                    entities.SaveChanges();
                                    existBrand = newBrand;
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "Item Brand[" + newBrand.Code + "] successfully created!");
                                }

                                // Verify if the specified Item Group exists.
                                var existGroup = entities.a_item_group.FirstOrDefault(s => s.Code == item.ItemGroup && s.IsActive);
                                // Groups follow the same find-or-create rule as brands, keyed by
                                // Code among active rows.
                                if (existGroup == null)
                                {
                                    var newGroup = new a_item_group
                                    {
                                        CompanyId = compId,
                                        Code = item.ItemGroup,
                                        Description = item.ItemGroup,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    };
                                    entities.a_item_group.Add(newGroup);
                                    entities.SaveChanges();
                                    existGroup = newGroup;
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "Item Group[" + newGroup.Code + "] successfully created!");
                                }

                                // Verify if an Item Master with the same details already exists
                                var existMaster = entities.a_item_master.FirstOrDefault(s => s.Code == item.Code && s.IsActive);
                                // An existing active master with this code is updated rather than
                                // rejected, so resending an item changes its description, group
                                // and brand in place.
                                if (existMaster == null)
                                {
                                    var newMaster = new a_item_master
                                    {
                                        Code = item.Code,
                                        Description = item.Description,
                                        ItemGroupId = existGroup.ItemGroupId,
                                        ItemBrandId = existBrand.ItemBrandId,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    };
                                    entities.a_item_master.Add(newMaster);
                                    // existMaster now points at the new row, so the UOM step below
                                    // uses its ItemMasterId.
                                    entities.SaveChanges();
                                    existMaster = newMaster; //assign newly created to existing variable
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "Item Master[" + newMaster.Code + "] successfully created!");
                                }
                                else
                                {
                                    existMaster.Description = item.Description;
                                    existMaster.ItemGroupId = existGroup.ItemGroupId;
                                    existMaster.ItemBrandId = existBrand.ItemBrandId;
                                    existMaster.UpdatedBy = userId;
                                    existMaster.UpdatedDate = DateTime.Now;
                                    // Saved at once like the other steps; only the commit after
                                    // the loop makes it permanent.
                                    entities.SaveChanges();
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "Item Master[" + existMaster.Code + "] successfully updated!");
                                }


                                // Verify if an UOM with the same details already exists
                                var existUom = entities.a_item_uom.FirstOrDefault(s => s.Code == item.ItemUOM && s.ItemMasterId == existMaster.ItemMasterId && s.IsActive == true);
                                // UOMs are matched per master, so the same UOM code under two
                                // different items gives two rows.
                                if (existUom == null)
                                {
                                    // A null IsBased defaults to true and a null Multiplier to 1,
                                    // so an item that sends neither gets a base UOM with
                                    // multiplier 1.
                                    var newUoM = new a_item_uom
                                    {
                                        CompanyId = compId,
                                        ItemMasterId = existMaster.ItemMasterId,
                                        Code = item.ItemUOM,
                                        Description = item.ItemUOM,
                                        IsBase = item.IsBased != null ? item.IsBased.Value : true,
                                        Multiplier = item.Multiplier != null ? item.Multiplier.Value : 1,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    };
                                    entities.a_item_uom.Add(newUoM);
                                    entities.SaveChanges();
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "Item Uom[" + newUoM.Code + "] successfully created!");
                                }
                                else
                                {
                                    // An existing UOM only has IsBase and Multiplier refreshed,
                                    // with the same defaults when the input omits them; its
                                    // description is left as it is.
                                    existUom.IsBase = item.IsBased != null ? item.IsBased.Value : true;
                                    existUom.Multiplier = item.Multiplier != null ? item.Multiplier.Value : 1;
                                    existUom.UpdatedBy = userId;
                                    existUom.UpdatedDate = DateTime.Now;
                                    entities.SaveChanges();

                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "Item Uom[" + existUom.Code + "] successfully updated!");
                                }


                            }

                            // Commit the transaction if all operations are successful
                            dbtransaction.Commit();

                            // Reached only after every item passed. The reply does not tell
                            // created rows from updated ones; only the log lines above do.
                            response.Success = true;
                            response.Message = "Item masters created successfully.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                            return response;
                        }
                        catch (Exception ex)
                        {
                            // Roll back the transaction in case of an error
                            dbtransaction.Rollback();

                            // Any exception, including one from a SaveChanges mid-batch, undoes
                            // every row of the batch. The caller gets a fixed message, while the
                            // exception text goes to the log.
                            response.Success = false;
                            response.Message = "An error occurred while processing the request.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex);
                            return response;
                        }
                    }
                }

            }

            // Only a null body reaches this point, since every path inside the using blocks
            // returns.
            response.Success = false;
            response.Message = "Input Json Body is empty!";
            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
            return response;

        }

        #endregion

        #region Create New Receiving Order


        /// <summary>
        /// create a new receiving voucher with serialized items. ensures transactional consistency when saving multiple entities.
        /// </summary>
        /// <param name="items">Reveiving Order Body</param>
        /// <param name="userId">User Id</param>
        /// <param name="username">Username</param>
        /// <param name="compId">CompanyId</param>
        /// <param name="enableDebugMode">Put true to show logs in database</param>
        /// <returns></returns>
        public static async Task<JsonResponse<JsonPostReceivingOrderBody>> CreateReceivingOrder(JsonPostReceivingOrderBody items, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            // Success is set only after all orders commit. Validation exits set Identifier to the
            // order's RefNo, or to an empty string when RefNo itself is missing.
            var response = new JsonResponse<JsonPostReceivingOrderBody>();

            // Verify the incoming object is not null or empty, to prevent unnecessary processing.
            if (items != null)
            {
                // Apply a using block to ensure proper cleanup of resources after execution.
                using (var entities = new CyrivelDataEntities())
                {
                    // Apply a using block to ensure proper cleanup of resources after execution.
                    using (var dbtransaction = entities.Database.BeginTransaction())
                    {
                        // exception handler for Entity Framework transaction
                        try
                        {

                            // Orders are processed in sequence within one transaction, so an
                            // invalid second order also undoes the first, already-saved order. A
                            // null Orders list throws into the catch.
                            foreach (var item in items.Orders)
                            {
                                // Verify the ReceivingRefNo is not null and empty.
                                if (string.IsNullOrEmpty(item.RefNo))
                                {
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = "";
                                    response.Message = "Reference Number is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }

                                // Verify the CollectionID is valid.
                                if (item.CollectionID <= 0)
                                {
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Collection ID is missing or invalid.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }


                                // EntityCode only has to be present; nothing further down stores
                                // or looks it up.
                                if (string.IsNullOrEmpty(item.EntityCode))
                                {
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Entity Code is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }

                                if (string.IsNullOrEmpty(item.WarehouseCode))
                                {
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Warehouse Code is missing.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }

                                // Verify no other receiving voucher is using the same ReceivingRefNo.
                                if (entities.a_receiving.Any(r => r.ReceivingRefNo == item.RefNo))
                                {
                                    // RefNo uniqueness is checked against every a_receiving row,
                                    // active or not. A number whose order was cancelled by
                                    // CancelReceivingOrder, which only deactivates, still counts
                                    // as taken.
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Reference Number already exists.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }

                                // Verify no other receiving voucher is using the same IntegrationKey.
                                if (entities.a_receiving.Any(s => s.IntegrationKey == item.CollectionID))
                                {
                                    // IntegrationKey stores CollectionID. Like the RefNo check,
                                    // this one also sees inactive and cancelled receivings.
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Collection ID already exists.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }

                                // Verify the specified warehouse exists.
                                var existWarehouse = entities.a_warehouse.FirstOrDefault(s => s.Code == item.WarehouseCode && s.IsActive);
                                // The warehouse is matched by Code among active rows; a missing
                                // warehouse rejects the whole batch.
                                if (existWarehouse == null)
                                {
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Warehouse is invalid.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }

                                // Veryify if the warehouse contains a Receiving Staging Bin.
                                var existStagingBin = existWarehouse.a_zone.SelectMany(z => z.a_bin).FirstOrDefault(s => s.IsReceivingStaging == true && s.IsActive == true);
                                // Takes the first active bin flagged IsReceivingStaging from any
                                // zone of the warehouse. Every new item serial of this order is
                                // placed in that bin.
                                if (existStagingBin == null)
                                {
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = "Unable to find " + existWarehouse.Code + " Receiving Staging Bin.";
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }


                                //create Receiving
                                a_receiving receiving = new a_receiving();
                                // CompanyId comes from the caller's compId, not from the request
                                // body.
                                receiving.CompanyId = compId;
                                receiving.IntegrationKey = item.CollectionID;
                                receiving.WarehouseId = existWarehouse.WarehouseId;
                                // Created as a generated Pairing document that is not yet
                                // received. IsReceived is one of the flags CancelReceivingOrder
                                // checks before it allows a cancel.
                                receiving.DocType = "Pairing";
                                receiving.ReceivingRefNo = item.RefNo;
                                receiving.Remark = item.Remark;
                                receiving.IsGenerated = true;
                                receiving.IsReceived = false;
                                receiving.IsActive = true;
                                receiving.CreatedBy = userId;
                                receiving.CreatedDate = DateTime.Now;

                                //save
                                entities.a_receiving.Add(receiving);
                                // Saved before the details so that receiving.ReceivingId holds the
                                // database key used by the detail rows and by the detail lookup
                                // below.
                                entities.SaveChanges();

                                Logger.Log(compId, "PrilenorPetabytesApiAccess", "Receiving Order[" + receiving.ReceivingRefNo + "] successfully created!");

                                // Counts the detail lines created for this order. It is
                                // incremented before use, so the first created line gets LineNo 1.
                                var linenumber = 0; // start from 1
                                var description = ""; //collect error message
                                // Detail problems are gathered here instead of returning at once,
                                // so one reply lists every bad serial of the order. Valid details
                                // are still written meanwhile and are only undone by the rollback
                                // after the loop.
                                List<String> lstOutput = new List<string>();

                                //detail
                                foreach (var detail in item.Details)
                                {
                                    // Each failed check appends one bracketed entry to lstOutput
                                    // and skips to the next detail. An empty serial leaves nothing
                                    // before the comma inside the bracket.
                                    if (string.IsNullOrEmpty(detail.Serial))
                                    {
                                        description = "[" + detail.Serial + ", Serial number is missing]";
                                        lstOutput.Add(description);
                                        continue;
                                    }

                                    if (string.IsNullOrEmpty(detail.EPC))
                                    {
                                        description = "[" + detail.Serial + ", Serial number is missing]";
                                        lstOutput.Add(description);
                                        continue;
                                    }

                                    // Verify code.
                                    if (string.IsNullOrEmpty(detail.Code))
                                    {
                                        description = "[" + detail.Serial + ", Item Code is missing]";
                                        lstOutput.Add(description);
                                        continue;
                                    }

                                    // Verify quantity.
                                    if (detail.Quantity <= 0)
                                    {
                                        // E.g. a detail with serial S2 and quantity 0 adds "[S2,
                                        // Quantity must be greater than zero]".
                                        description = "[" + detail.Serial + ", Quantity must be greater than zero]";
                                        lstOutput.Add(description);
                                        continue;
                                    }

                                    // Verify serial number is already received
                                    if (entities.a_item_serial.Any(s => s.Serial == detail.Serial && s.IsActive && s.IsReceived))
                                    {
                                        // Rejects a serial that any active item serial row already
                                        // marks as received, anywhere in the system.
                                        description = "[" + detail.Serial + ", Serial Number already received]";
                                        lstOutput.Add(description);
                                        continue;
                                    }

                                    // Verify serial number in receiving
                                    if (entities.a_receiving_serial.Any(s => s.a_item_serial.Serial == detail.Serial && s.IsActive))
                                    {
                                        // Rejects a serial already on any active receiving serial,
                                        // including one added earlier in this same request,
                                        // because each serial row is saved inside the transaction
                                        // before the next detail is read. E.g. if the same serial
                                        // is listed twice, the second copy is rejected here.
                                        description = "[" + detail.Serial + ", Receiving Serial Number already exists]";
                                        lstOutput.Add(description);
                                        continue;
                                    }

                                    // Verify EPC already existed in the system
                                    if (entities.a_item_serial.Any(s => s.EncodedEPC == detail.EPC && s.IsActive))
                                    {
                                        // An EPC must be unused among active item serials.
                                        description = "[" + detail.Serial + ", EPC already exists]";
                                        lstOutput.Add(description);
                                        continue;
                                    }

                                    // Verify the specified Item Master exists.
                                    var existMaster = entities.a_item_master.FirstOrDefault(s => s.Code == detail.Code && s.IsActive);// verify by code
                                    // The item master must already exist, for instance from
                                    // CreateItemMaster; it is not created here.
                                    if (existMaster == null)
                                    {
                                        description = "[" + detail.Serial + ", Invalid or Missing Code]";
                                        lstOutput.Add(description);
                                        continue;
                                    }

                                    // Verify the specified Item UOM exists.
                                    var existUom = entities.a_item_uom.FirstOrDefault(s => s.ItemMasterId == existMaster.ItemMasterId && s.Code == detail.UOM && s.IsActive);
                                    // The UOM must be active and belong to this master; a UOM code
                                    // that exists only under another item does not match.
                                    if (existUom == null)
                                    {
                                        description = "[" + detail.Serial + ", Invalid or Missing UOM]";
                                        lstOutput.Add(description);
                                        continue;
                                    }

                                    // Verify an existing line item with the same detail.
                                    var existRDetail = entities.a_receiving_detail.FirstOrDefault(r => r.ReceivingId == receiving.ReceivingId && r.ItemMasterId == existMaster.ItemMasterId && r.ItemUomId == existUom.ItemUomId && r.IsActive);

                                    // Create new receiving detail
                                    if (existRDetail == null)
                                    {
                                        linenumber = linenumber + 1;
                                        var newRDetail = new a_receiving_detail
                                        {
                                            ReceivingId = receiving.ReceivingId,
                                            LineNo = linenumber,
                                            ItemMasterId = existMaster.ItemMasterId,
                                            ItemUomId = existUom.ItemUomId,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        };
                                        entities.a_receiving_detail.Add(newRDetail);
                                        entities.SaveChanges();
                                        // The new line becomes existRDetail, so the serial and Qty
                                        // steps below treat new and existing lines alike.
                                        existRDetail = newRDetail;
                                        Logger.Log(compId, "PrilenorPetabytesApiAccess", string.Format("Receiving Order Detail[Order: {0}, LineNo: {1}] successfully created!", receiving.ReceivingRefNo, linenumber));
                                    }



                                    // Verify an existing serial with the same details.
                                    var existSerial = entities.a_item_serial.FirstOrDefault(s => s.Serial == detail.Serial && s.IsActive);
                                    // A matching active item serial that passed the checks above
                                    // is reused as it stands; its bin, EPC and quantity are not
                                    // overwritten.
                                    if (existSerial == null)
                                    {
                                        // Create new a_item_serial
                                        var newSerial = new a_item_serial
                                        {
                                            BinId = existStagingBin.BinId,
                                            Serial = detail.Serial,
                                            EncodedEPC = detail.EPC,
                                            PrintedCount = 0,
                                            ItemMasterId = existMaster.ItemMasterId,
                                            ItemUomId = existUom.ItemUomId,
                                            Qty = detail.Quantity,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        };
                                        entities.a_item_serial.Add(newSerial);
                                        entities.SaveChanges();
                                        existSerial = newSerial;
                                        Logger.Log(compId, "PrilenorPetabytesApiAccess", "Item Serial[" + detail.Serial + "] successfully created!");
                                    }

                                    // Create new receiving_item_serial
                                    var newRSerial = new a_receiving_serial
                                    {
                                        ReceivingDetailId = existRDetail.ReceivingDetailId,
                                        ItemSerialId = existSerial.ItemSerialId,
                                        Qty = detail.Quantity,
                                        IsPrinted = true,
                                        IsReceived = false,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    };
                                    // Each accepted detail gets its own receiving serial row,
                                    // which links the line to the item serial and is marked
                                    // printed but not yet received.
                                    entities.a_receiving_serial.Add(newRSerial);
                                    entities.SaveChanges();
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", "Receiving Order Serial[Order: " + receiving.ReceivingRefNo + ", Serial: " + detail.Serial + "] successfully created!");

                                    // Adds this serial's quantity to the line's Qty. E.g. two
                                    // serials of quantity 2 and 3 on one line raise its Qty by 5
                                    // in total.
                                    existRDetail.Qty = existRDetail.Qty + detail.Quantity;
                                    existRDetail.UpdatedBy = userId;
                                    existRDetail.UpdatedDate = DateTime.Now;
                                    entities.SaveChanges();
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", string.Format("Receiving Order Detail[Order: {0}, LineNo: {1}] qty successfully updated!", receiving.ReceivingRefNo, existRDetail.LineNo));


                                }


                                //if any error, rollback
                                if (lstOutput.Any())
                                {
                                    // Any detail error rolls back the whole transaction, including
                                    // this order's header and every earlier order. The entries are
                                    // joined with ", " into one message.
                                    dbtransaction.Rollback();
                                    response.Success = false;
                                    response.Identifier = item.RefNo;
                                    response.Message = string.Join(", ", lstOutput);
                                    Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                    return response;
                                }
                            }

                            // Commit the transaction if all operations are successful
                            dbtransaction.Commit();

                            response.Success = true;
                            response.Message = "Receiving Order created successfully.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                            return response;
                        }
                        catch (Exception ex)
                        {
                            // Roll back the transaction in case of an error
                            dbtransaction.Rollback();

                            // Any exception, such as a null Details list or a failed save, rolls
                            // back every order in the request.
                            response.Success = false;
                            response.Message = "An error occurred while processing the request.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex);
                            return response;
                        }
                    }
                }

            }

            // Only a null body reaches this point.
            response.Success = false;
            response.Message = "Input Json Body is empty!";
            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
            return response;

        }


        #endregion

        #region Delete Receiving Order

        /// <summary>
        /// Delete Receiving Order
        /// </summary>
        /// <param name="items">Receiving Delete Body</param>
        /// <param name="userId">User Id</param>
        /// <param name="username">Username</param>
        /// <param name="compId">CompanyId</param>
        /// <param name="enableDebugMode">Put true to show logs in database</param>
        /// <returns></returns>
        public static async Task<JsonResponse<JsonDeleteReceivingOrderBody>> CancelReceivingOrder(JsonDeleteReceivingOrderBody items, int userId, string username, int compId, bool enableDebugMode, LogHelper Logger)
        {
            // No explicit transaction is opened here because every change below is written by a
            // single SaveChanges.
            var response = new JsonResponse<JsonDeleteReceivingOrderBody>();

            // Verify the incoming object is not null or empty, to prevent unnecessary processing.
            if (items != null)
            {
                // Apply a using block to ensure proper cleanup of resources after execution.
                using (var entities = new CyrivelDataEntities())
                {
                    try
                    {
                        // Verify the ReceivingRefNo is not null and empty.
                        if (string.IsNullOrEmpty(items.RefNo))
                        {
                            response.Identifier = "";
                            response.Message = "Reference Number is missing.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                            return response;
                        }

                        // Verify the CollectionID is valid.
                        if (items.CollectionID <= 0)
                        {
                            response.Identifier = items.RefNo;
                            response.Message = "Collection ID is missing or invalid.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                            return response;
                        }

                        // RefNo and CollectionID, stored as IntegrationKey, must both match the
                        // same active receiving. An order that is already cancelled is inactive
                        // and so is reported as not found.
                        var existReceiving = entities.a_receiving.FirstOrDefault(r => r.ReceivingRefNo == items.RefNo && r.IntegrationKey == items.CollectionID && r.IsActive);
                        if (existReceiving != null)
                        {
                            // Cancelling is allowed only while the header is neither received nor
                            // closed and none of its receiving serials is received. A single
                            // received serial blocks the whole cancel.
                            if (!existReceiving.IsReceived && !existReceiving.IsClosed && !existReceiving.a_receiving_detail.SelectMany(d => d.a_receiving_serial).Any(s => s.IsReceived))
                            {
                                // The header is soft-deleted: the row stays, so its RefNo and
                                // CollectionID remain unavailable to CreateReceivingOrder.
                                existReceiving.IsActive = false;
                                existReceiving.IsCancelled = true;
                                existReceiving.CancelledBy = userId;
                                existReceiving.CancelledDate = DateTime.Now;
                                existReceiving.UpdatedBy = userId;
                                existReceiving.UpdatedDate = DateTime.Now;

                                foreach (var detail in existReceiving.a_receiving_detail)
                                {
                                    // Details and their receiving serials are deactivated along
                                    // with the header, so no part of the order stays active.
                                    detail.IsActive = false;
                                    detail.DeactivatedBy = userId;
                                    detail.DeactivatedDate = DateTime.Now;
                                    detail.UpdatedBy = userId;
                                    detail.UpdatedDate = DateTime.Now;

                                    foreach (var serial in detail.a_receiving_serial)
                                    {
                                        serial.IsActive = false;
                                        serial.DeactivatedBy = userId;
                                        serial.DeactivatedDate = DateTime.Now;
                                        // Deactivating the linked item serial frees its serial
                                        // text and EPC for a later CreateReceivingOrder, whose
                                        // serial and EPC checks look only at active rows.
                                        serial.a_item_serial.IsActive = false;
                                        serial.a_item_serial.UpdatedDate = DateTime.Now;
                                    }
                                }

                                // Writes the header, detail, receiving serial and item serial
                                // changes together; nothing is saved before this point.
                                entities.SaveChanges();

                                response.Success = true;
                                response.Message = "Receiving order[" + items.RefNo + "] successfully cancelled.";
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);

                                return response;
                            }
                            else
                            {
                                // Covers received, closed and partly received orders; nothing is
                                // changed.
                                response.Success = false;
                                response.Identifier = items.RefNo;
                                response.Message = "Receiving Order already issued or closed, cant cancel";
                                Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                                return response;
                            }
                        }
                        else
                        {
                            response.Success = false;
                            response.Identifier = items.RefNo;
                            response.Message = "No matching receiving order with collection id found.";
                            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
                            return response;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception raised before SaveChanges leaves the order untouched in the
                        // database.
                        response.Success = false;
                        response.Message = "An error occurred while processing the request.";
                        Logger.Log(compId, "PrilenorPetabytesApiAccess", "An error occurred while processing the request, " + ex);
                        return response;
                    }
                }
            }

            // Reached only for a null body.
            response.Success = false;
            response.Message = "Input Json Body is empty!";
            Logger.Log(compId, "PrilenorPetabytesApiAccess", response.Message);
            return response;
        }

        #endregion

    }
}
