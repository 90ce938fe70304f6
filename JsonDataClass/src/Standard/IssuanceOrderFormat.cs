/*
 * Issuance request joining a DeliveryRefNo and a ReservationRefNo with per-picking
 * IssuanceDetails.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class IssuanceOrderFormat
    {
        public string DeliveryRefNo { get; set; }
        public List<IssuanceDetailFormat> IssuanceDetails { get; set; }
        public string ReservationRefNo { get; set; }
    }
}
