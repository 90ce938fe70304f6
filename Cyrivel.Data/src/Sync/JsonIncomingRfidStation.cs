/*
 * Pairs a Success flag and a Message with a list of a_rfid_station rows; the constructor creates
 * that list empty instead of leaving it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingRfidStation
    {
        public JsonIncomingRfidStation()
        {
            RfidStations = new List<a_rfid_station>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_rfid_station> RfidStations { get; set; }
    }
}
