/*
 * Carries a Success flag, a Message text and a list of a_condition records. The constructor
 * creates Conditions empty, so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCondition
    {
        public JsonIncomingCondition()
        {
            Conditions = new List<a_condition>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_condition> Conditions { get; set; }
    }
}
