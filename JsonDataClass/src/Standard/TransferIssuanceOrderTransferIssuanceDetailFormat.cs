/*
 * Names one picking reference and its serial entries; the list starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class TransferIssuanceOrderTransferIssuanceDetailFormat
    {
        public string PickingRefNo { get; set; }
        public List<TransferIssuanceSerialsFormat> TransferIssuanceSerials { get; set; }
    }
}
