/*
 * Holds a Success flag, a Message and a list of a_receiving_serial rows; the list begins empty and
 * stays non-null until something assigns over it.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingReceivingSerial
    {
        public JsonIncomingReceivingSerial()
        {
            ReceivingSerials = new List<a_receiving_serial>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_receiving_serial> ReceivingSerials { get; set; }
    }
}
