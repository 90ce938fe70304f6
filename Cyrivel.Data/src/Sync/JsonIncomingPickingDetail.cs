/*
 * Wraps a Success flag, a Message string and a list of a_picking_detail records. PickingDetails
 * starts as an empty list at construction rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPickingDetail
    {
        public JsonIncomingPickingDetail()
        {
            PickingDetails = new List<a_picking_detail>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_picking_detail> PickingDetails { get; set; }
    }
}
