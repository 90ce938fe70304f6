/*
 * Envelope for incoming a_adjustment_serial_image rows. Success and Message report the outcome,
 * and AdjustmentSerialImages starts as an empty list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingAdjustmentSerialImage
    {
        public JsonIncomingAdjustmentSerialImage()
        {
            AdjustmentSerialImages = new List<a_adjustment_serial_image>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_adjustment_serial_image> AdjustmentSerialImages { get; set; }
    }
}
