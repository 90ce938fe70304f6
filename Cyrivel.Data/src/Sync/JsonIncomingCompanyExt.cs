/*
 * Holds a Success flag, a Message string and a_company_ext records. The constructor starts
 * CompanyExts as an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCompanyExt
    {
        public JsonIncomingCompanyExt()
        {
            CompanyExts = new List<a_company_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_company_ext> CompanyExts { get; set; }
    }
}
