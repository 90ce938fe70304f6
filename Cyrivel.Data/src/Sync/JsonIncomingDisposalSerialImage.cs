/*
 * Holds a success flag, a message and a list of disposal serial image records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDisposalSerialImage
    {
        public JsonIncomingDisposalSerialImage()
        {
            // The list starts empty, so iterating a new instance yields nothing instead of
            // throwing on null.
            DisposalSerialImages = new List<a_disposal_serial_image>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_disposal_serial_image> DisposalSerialImages { get; set; }
    }
}
