/*
 * Envelope for incoming a_area rows. Success and Message report the outcome, and Areas starts as
 * an empty list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingArea
    {
        public JsonIncomingArea()
        {
            Areas = new List<a_area>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_area> Areas { get; set; }
    }
}
