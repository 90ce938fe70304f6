/*
 * Envelope for incoming a_area_group rows. Success and Message report the outcome, and the
 * constructor makes AreaGroups an empty list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingAreaGroup
    {
        public JsonIncomingAreaGroup()
        {
            AreaGroups = new List<a_area_group>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_area_group> AreaGroups { get; set; }
    }
}
