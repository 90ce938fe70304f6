/*
 * Wraps login credential entries in a Data list, which stays null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.APS
{
    public class ApsErpLoginRequestJson
    {
        public List<ApsErpLoginRequestDetailJson> Data { get; set; }
    }
}
