/*
 * Wraps a Success flag, a Message string and a list of a_custom_field_detail records. The
 * constructor starts CustomFieldDetails empty so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCustomFieldDetail
    {
        public JsonIncomingCustomFieldDetail()
        {
            CustomFieldDetails = new List<a_custom_field_detail>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_custom_field_detail> CustomFieldDetails { get; set; }
    }
}
