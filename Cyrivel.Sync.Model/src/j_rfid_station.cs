/*
 * Plain data class for a station record: optional warehouse, zone and bin ids, name and text
 * fields, Operation, BufferTime, antenna, power and read-interval numbers, flags, and audit
 * fields. It holds no logic. Non-nullable members fall back to zero, false or DateTime.MinValue
 * when unset, so a new instance reads IsOnline and IsActive as false until they are assigned.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_rfid_station
    {
        /// <summary>
        /// Empty constructor; every property keeps its type default.
        /// </summary>
        public j_rfid_station()
        {
        }

        public int RfidStationId { get; set; }

        public int? WarehouseId { get; set; }
        public int? ZoneId { get; set; }
        public int? BinId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public string Operation { get; set; }

        public double BufferTime { get; set; }

        public string Site { get; set; }

        public int Antenna { get; set; }

        public int AntennaPower { get; set; }

        public int ReadInterval { get; set; }


        public string Remarks { get; set; }

        public bool IsOnline { get; set; }
        public bool IsActive { get; set; }

        public int CreatedBy { get; set; }

        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Update and deactivation audit pairs are nullable and can stay null, while CreatedBy and
        /// CreatedDate always hold a value, 0 and DateTime.MinValue if never set.
        /// </summary>
        public int? UpdatedBy { get; set; }

        public DateTime? UpdatedDate { get; set; }

        public int? DeactivatedBy { get; set; }

        public DateTime? DeactivatedDate { get; set; }
    }
}
