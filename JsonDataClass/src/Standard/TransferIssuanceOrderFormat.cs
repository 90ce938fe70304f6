/*
 * Carries an issuance request that links a reservation reference to a delivery reference, with one
 * entry for each picking.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class TransferIssuanceOrderFormat
    {
        public string DeliveryRefNo { get; set; }
        public string ReservationRefNo { get; set; }
        public List<TransferIssuanceOrderTransferIssuanceDetailFormat> TransferIssuanceDetails { get; set; }
    }
}
