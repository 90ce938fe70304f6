/*
 * Holds a Success flag, a Message and a list of a_transfer_type rows under the singular name
 * TransferType, created empty by the constructor.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingTransferType
    {
        public JsonIncomingTransferType()
        {
            TransferType = new List<a_transfer_type>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_transfer_type> TransferType { get; set; }
    }
}
