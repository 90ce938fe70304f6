using System;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>The serial rows that a receiving run returns to the handhelds for syncing.</summary>
    public static class SerialSyncHelper
    {
        /// <summary>
        /// The sync row of a received tag serial under its parent SKU: the item master (code and
        /// id) the tag belongs to, with the company's code, the tag and its quantity.
        /// </summary>
        public static JsonSyncItemSerialPelvilix GetParentSku(this int compId, a_item_serial serial)
        {
            string itemCode, companyCode;
            using (var cn = new CyrivelDataEntities().Database.Connection)
            {
                itemCode = cn.QueryFirstOrDefault<string>("SELECT Code FROM a_item_master WHERE ItemMasterId = @Id", new { Id = serial.ItemMasterId });
                companyCode = cn.QueryFirstOrDefault<string>("SELECT Code FROM a_company WHERE CompanyId = @Id", new { Id = compId });
            }

            return new JsonSyncItemSerialPelvilix
            {
                ItemSerialId = serial.ItemSerialId,
                Serial = serial.Serial,
                EpcNo = serial.Serial,
                EncodedEPC = serial.EncodedEPC,
                ItemMasterId = serial.ItemMasterId,
                ItemMasterCode = itemCode,
                CompanyCode = companyCode,
                Qty = serial.Qty,
                Status = "Completed",
                TransactionTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
        }
    }
}
