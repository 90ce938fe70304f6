/*
 * Envelope for incoming a_api_retry rows. Success and Message report the outcome, and the
 * constructor makes ApiRetries an empty list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingApiRetry
    {
        public JsonIncomingApiRetry()
        {
            ApiRetries = new List<a_api_retry>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_api_retry> ApiRetries { get; set; }
    }
}
