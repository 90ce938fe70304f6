/*
 * Links one container to one delivery order serial through ContainerId and a long
 * DeliveryOrderSerialId. It carries only creation audit fields, so a row has no update or
 * deactivation state.
 */
using System;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_container_detail
    {
        public int ContainerDetailId { get; set; }
        public int ContainerId { get; set; }
        public long DeliveryOrderSerialId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_container a_container { get; set; }
        public virtual a_delivery_order_serial a_delivery_order_serial { get; set; }
        public virtual a_user a_user { get; set; }
    }
}
