/*
 * Reports the outcome of a sync operation as a success flag plus a message.
 */
using System;

namespace Cyrivel.Data.Models
{
    public class SyncMessage
    {
        public Boolean Success { get; set; }
        public string Message { get; set; }

    }

}
