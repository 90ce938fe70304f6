/*
 * Carton amendment request for one container, order and warehouse. New serials come as HHT
 * JsonOrderSerial rows, and target container details come as id pairs.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonCartonAmendPosting
    {
        public string ContainerId { get; set; }
        public List<JsonDataClass.HHT.JsonOrderSerial> NewEpcDetails { get; set; }
        public long OrderId { get; set; }
        public List<JsonCartonAmendTargetContainerDetailPosting> TargetContainerDetails { get; set; }
        public int WarehouseId { get; set; }
    }
}
