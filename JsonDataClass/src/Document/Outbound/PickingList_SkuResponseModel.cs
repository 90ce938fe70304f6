/*
 * Picking list reply for SKUs, holding its rows in a Rows list.
 */
using System.Collections.Generic;

namespace JsonDataClass.Document.Outbound
{
    public class PickingList_SkuResponseModel
    {
        public List<PickingList_SkuResponseRowModel> Rows { get; set; }
    }
}
