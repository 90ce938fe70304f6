/*
 * Holds a Success flag, a Message and a ReaderCfgs list of a_rfid_reader_cfg rows, created empty
 * by the constructor so it begins non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingRfidReaderCfg
    {
        public JsonIncomingRfidReaderCfg()
        {
            ReaderCfgs = new List<a_rfid_reader_cfg>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_rfid_reader_cfg> ReaderCfgs { get; set; }
    }
}
