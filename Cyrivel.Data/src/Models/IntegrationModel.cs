/*
 * Collects what one integration call may need: company, user and warehouse ids, a transaction
 * type, serial lists for disposals, write-offs and adjustments, record ids, and three outbound
 * payloads for item fulfilment, item receipt and inventory adjustment. Each payload holds a list
 * of ItemDetailsModel lines. ResponseModel carries the reply with a success flag, a message and a
 * receipt id.
 */
using Cyrivel.Data.Model;
using JsonDataClass;
using System.Collections.Generic;

namespace Cyrivel.Data.Models
{
    public class IntegrationModel
    {
        /// <summary>
        /// Only the three payload models are created here; the disposal and write-off models, the
        /// serial lists and JsonItemSerialList stay null until assigned.
        /// </summary>
        public IntegrationModel()
        {
            this.ItemFullfillmentModel = new ItemFullfillmentModel();
            this.ItemReceiptModel = new ItemReceiptModel();
            this.InventoryAdjsModel = new InventoryAdjsModel();

        }

        public int CompId { get; set; }
        public int UserId { get; set; }
        public int WarehouseId { get; set; }

        public TransactionType TransactionType { get; set; }
        public JsonItemSerialList JsonItemSerialList { get; set; }

        public DisposalModel DisposalModel { get; set; }
        public List<a_disposal_serial> DisposalSerials { get; set; }

        public WriteOffModel WriteOffModel { get; set; }
        public List<a_write_off_serial> WriteOffSerials { get; set; }

        public List<a_adjustment_serial> AdjustmentSerials { get; set; }

        public ItemFullfillmentModel ItemFullfillmentModel { get; set; }
        public ItemReceiptModel ItemReceiptModel { get; set; }
        public InventoryAdjsModel InventoryAdjsModel { get; set; }

        /// <summary>
        /// The long record ids default to zero when a call does not set them.
        /// </summary>
        public int SubWarehouseId { get; set; }

        public long ReceivingId { get; set; }
        public long DeliveryOrderId { get; set; }
        public long AdjustmentId { get; set; }
        public long StockCountId { get; set; }

        public long OrderId { get; set; }


    }

    public class ResponseModel
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string Receipt_Id { get; set; }
    }

    public class ItemFullfillmentModel
    {
        public ItemFullfillmentModel()
        {
            items = new List<ItemDetailsModel>();
        }

        /// <summary>
        /// soid and status identify the fulfilment payload, and items starts empty.
        /// </summary>
        public string soid { get; set; }
        public string status { get; set; }
        public List<ItemDetailsModel> items { get; set; }



        
    }

    public class ItemReceiptModel
    {
        public ItemReceiptModel()
        {
            items = new List<ItemDetailsModel>();
        }
        public string poid { get; set; }
        public List<ItemDetailsModel> items { get; set; }

    }

    public class InventoryAdjsModel
    {
        public InventoryAdjsModel()
        {
            items = new List<ItemDetailsModel>();
        }
        public string subsidiary { get; set; }


        public List<ItemDetailsModel> items { get; set; }

    }

    /// <summary>
    /// One payload line: item_id, a decimal qty, a separate decimal adjust_qty, a location and a
    /// restock flag; all three payload types reuse this shape.
    /// </summary>
    public class ItemDetailsModel
    {
        public string item_id { get; set; }
        public decimal qty { get; set; }
        public decimal adjust_qty { get; set; }
        public string location { get; set; }
        public bool restock { get; set; }
    }





}
