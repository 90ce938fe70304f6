/*
 * Holds a Success flag, a Message text and a list of a_picking_serial records. PickingSerials is
 * set to an empty list at construction, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPickingSerial
    {
        public JsonIncomingPickingSerial()
        {
            PickingSerials = new List<a_picking_serial>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_picking_serial> PickingSerials { get; set; }
    }
}
