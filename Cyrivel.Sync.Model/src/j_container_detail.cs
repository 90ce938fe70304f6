/*
 * Link row joining one container to one delivery order serial, with only creator and creation
 * time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_container_detail
    {
        public int ContainerDetailId { get; set; }
        public int ContainerId { get; set; }
        public long DeliveryOrderSerialId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    }
}
