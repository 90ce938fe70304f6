/*
 * Holds a Success flag, a Message string and a list of a_container_detail records. The constructor
 * starts ContainerDetails as an empty list, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingContainerDetail
    {
        public JsonIncomingContainerDetail()
        {
            ContainerDetails = new List<a_container_detail>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_container_detail> ContainerDetails { get; set; }
    }
}
