/*
 * Wraps login reply entries in a Data list, which is null unless deserialized or assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.APS
{
    public class ApsErpLoginResponseJson
    {
        public List<ApsErpLoginResponseDataJson> Data { get; set; }
    }
}
