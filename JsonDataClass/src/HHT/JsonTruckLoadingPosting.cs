/*
 * Truck loading request: serial ids with one vehicle id and one warehouse id.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonTruckLoadingPosting
    {
        public List<ulong> SerialIdDetails { get; set; }
        public int VehicleId { get; set; }
        public int WarehouseId { get; set; }
    }
}
