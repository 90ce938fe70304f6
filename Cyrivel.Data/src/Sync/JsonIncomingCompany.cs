/*
 * Pairs a Success flag and Message text with a list of a_company records. The list is created
 * empty in the constructor.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCompany
    {
        public JsonIncomingCompany()
        {
            Companies = new List<a_company>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_company> Companies { get; set; }
    }
}
