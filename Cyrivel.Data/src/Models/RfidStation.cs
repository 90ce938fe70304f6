/*
 * Declares two property-only types for RFID station settings: a full record with location ids,
 * antenna settings and audit fields, and a smaller type holding a subset of them. No conversion
 * between the two is defined here, so moving data across means copying the shared properties by
 * hand.
 */
using System;

namespace Cyrivel.Data.Models
{
    public class RfidStationModel
    {
        public int RfidStationId { get; set; }
        public int WarehouseId { get; set; }
        public int ZoneId { get; set; }
        public int BinId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Operation { get; set; }
        /// <summary>
        /// BufferTime is a double with no unit stated in this class.
        /// </summary>
        public double BufferTime { get; set; }
        public string Site { get; set; }
        public int Antenna { get; set; }
        public int AntennaPower { get; set; }
        public int ReadInterval { get; set; }
        public string Remarks { get; set; }
        public bool IsOnline { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// The audit users here are ints, and the audit dates are non-nullable. A station that was
        /// never updated or deactivated therefore shows 0 and DateTime.MinValue in those fields.
        /// </summary>
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int UpdatedBy { get; set; }
        public DateTime UpdatedDate { get; set; }
        public int DeactivatedBy { get; set; }
        public DateTime DeactivatedDate { get; set; }
    }

    /// <summary>
    /// Holds only the id, name, description, operation, antenna settings and online flag of a
    /// station, without location or audit data.
    /// </summary>
    public class station
    {
        public int RfidStationId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Operation { get; set; }
        public int Antenna { get; set; }
        public int AntennaPower { get; set; }
        public bool IsOnline { get; set; }
    }
}
