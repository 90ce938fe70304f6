/*
 * Plain record for an RFID reader row with its network address, antenna count, online and
 * notification flags, audit fields and a block of MQTT settings; no member holds logic, so every
 * value arrives as set.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// RFID reader in a station of a warehouse zone or bin: its address, antennas, online state
    /// and MQTT settings.
    /// </summary>
    public class j_rfid_reader
    {
        public j_rfid_reader()
        {
        }

        public int RfidReaderId { get; set; }
        /// <summary>
        /// Non-nullable, so every reader holds a station key, while the warehouse, zone and bin
        /// keys below are each nullable and may be left unset.
        /// </summary>
        public int RfidStationId { get; set; }
        public Nullable<int> WarehouseId { get; set; }
        public Nullable<int> ZoneId { get; set; }
        public Nullable<int> BinId { get; set; }
        /// <summary>
        /// Nullable bool, so it has three states: true, false, or null when unset.
        /// </summary>
        public Nullable<bool> IsFx7500 { get; set; }
        public string Model { get; set; }
        public string ReaderName { get; set; }
        public string Description { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public int Port { get; set; }
        public int TotalAntennas { get; set; }
        public int BufferTime { get; set; }
        /// <summary>
        /// IsOnline, OfflineDate, LastSeen and IsNotified are independent fields; nothing here
        /// keeps them consistent.
        /// </summary>
        public bool IsOnline { get; set; }
        public Nullable<System.DateTime> OfflineDate { get; set; }
        public bool IsNotified { get; set; }
        public bool IsActive { get; set; }
        public string Status { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> LastSeen { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public bool AllowClose { get; set; }
        public bool MqttEnable { get; set; }
        public string MqttMgmtEventsTopic { get; set; }
        public string MqttTagDatatEventsTopic { get; set; }
        public string MqttMgmtCmdTopic { get; set; }
        public string MqttMgmtRespTopic { get; set; }
        public string MqttCtrlCmdTopic { get; set; }
        public string MqttCtrlRespTopic { get; set; }
        public string MqttBrokerHost { get; set; }
        /// <summary>
        /// The MQTT port and the report interval, size, throttle, event count and retention fields
        /// are non-nullable ints, so an unset value reads as 0.
        /// </summary>
        public int MqttPort { get; set; }
        public bool MqttBasicAuth { get; set; }
        /// <summary>
        /// Plain strings; nothing here ties them to MqttBasicAuth being true.
        /// </summary>
        public string MqttUser { get; set; }
        public string MqttPass { get; set; }
        public int MqttReportInterval { get; set; }
        public int MqttPlayloadSize { get; set; }
        public int MqttThrottle { get; set; }
        public int MqttNoOfEvents { get; set; }
        public int MqttEventRetention { get; set; }
    }
}
