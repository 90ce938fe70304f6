/*
 * Carries a Success flag, a Message and a SystemParams list of a_system_parameter rows; the
 * constructor starts that list empty, so it begins non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingSystemParameter
    {
        public JsonIncomingSystemParameter()
        {
            SystemParams = new List<a_system_parameter>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_system_parameter> SystemParams { get; set; }
    }
}
