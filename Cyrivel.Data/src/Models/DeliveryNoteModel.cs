/*
 * Plain data carrier for a delivery note: a sender block and a recipient block, each with a
 * location name, four address lines, phone and email, followed by status, timing and carrier
 * fields. It has no behaviour, and every value is a string set through the public properties.
 */
namespace Cyrivel.Data.Models
{
    public class DeliveryNoteModel
    {
        public DeliveryNoteModel() {
            
        }
        public string DeliveryNo { get; set; }
        public string DeliveryId { get; set; }
        public string Company { get; set; }
        public string FromLocation { get; set; }
        public string FromAddr1 { get; set; }
        public string FromAddr2 { get; set; }
        public string FromAddr3 { get; set; }
        public string FromAddr4 { get; set; }
        public string FromPhone { get; set; }
        public string FromEmail { get; set; }

        public string ToLocation { get; set; }
        public string ToAddr1 { get; set; }
        public string ToAddr2 { get; set; }
        public string ToAddr3 { get; set; }
        public string ToAddr4 { get; set; }
        public string ToPhone { get; set; }
        public string ToEmail { get; set; }

        public string Status { get; set; }
        /// <summary>
        /// Dates and duration are strings, so this model neither parses nor compares them.
        /// </summary>
        public string AssignDate { get; set; }
        public string CompleteDate { get; set; }
        public string Duration { get; set; }
        public string CarrierSku { get; set; }
        public string CarrierDesc { get; set; }

        public string CarrierId { get; set; }
    }
}
