/*
 * Serials issued against one PickingRefNo, given as IssuanceSerialsFormat entries.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class IssuanceDetailFormat
    {
        public List<IssuanceSerialsFormat> IssuanceSerials { get; set; }
        public string PickingRefNo { get; set; }
    }
}
