/*
 * Links one extra vehicle to a delivery order and records who added it and when; VehicleId is
 * required here, unlike the optional one on a_delivery_order, and several rows may point at one
 * order.
 */
using System;

namespace Cyrivel.Data.Model
{
    public partial class a_delivery_order_vehicle
    {
        public long DeliveryOrderVehicleId { get; set; }
        public long DeliveryOrderId { get; set; }
        public int VehicleId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_delivery_order a_delivery_order { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_vehicle a_vehicle { get; set; }
    }
}
