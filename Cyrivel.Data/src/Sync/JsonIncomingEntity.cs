/*
 * Carries Success, Message and a list of a_entity records in Entity. The constructor starts that
 * list empty, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingEntity
    {
        public JsonIncomingEntity()
        {
            Entity = new List<a_entity>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_entity> Entity { get; set; }
    }
}
