/*
 * Holds a Success flag, a Message string and a list of a_picking_detail_ext records. The
 * constructor creates PickingDetailExts empty, so a new instance never starts with it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPickingDetailExt
    {
        public JsonIncomingPickingDetailExt()
        {
            PickingDetailExts = new List<a_picking_detail_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_picking_detail_ext> PickingDetailExts { get; set; }
    }
}
