/*
 * Carries a Success flag, a Message string and a list of a_custom_field records. CustomFields is
 * created empty in the constructor rather than left null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCustomField
    {
        public JsonIncomingCustomField()
        {
            CustomFields = new List<a_custom_field>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_custom_field> CustomFields { get; set; }
    }
}
