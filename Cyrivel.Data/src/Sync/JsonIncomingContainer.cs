/*
 * Wraps Success, Message and a list of a_container records. Containers is set to an empty list at
 * construction, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingContainer
    {
        public JsonIncomingContainer()
        {
            Containers = new List<a_container>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_container> Containers { get; set; }
    }
}
