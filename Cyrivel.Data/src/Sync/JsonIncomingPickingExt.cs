/*
 * Carries Success, Message and a list of a_picking_ext records. The constructor starts PickingExts
 * as an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPickingExt
    {
        public JsonIncomingPickingExt()
        {
            PickingExts = new List<a_picking_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_picking_ext> PickingExts { get; set; }
    }
}
