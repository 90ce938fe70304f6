/*
 * Configures one RFID reader under a station: where it sits, how to reach it over the network, its
 * antenna count and buffer time, its online state, and a block of MQTT connection and topic
 * settings. The constructor creates all six child collections empty: anti-theft logs, raw and
 * archived events, antenna configs, error logs and I/O entries. Warehouse, zone and bin are
 * nullable, so a reader need not be tied to a location. RfidStationId is a plain int, so it always
 * holds a value.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_rfid_reader
    {
        public a_rfid_reader()
        {
            this.a_anti_theft_log = new HashSet<a_anti_theft_log>();
            this.a_rfid_raw = new HashSet<a_rfid_raw>();
            this.a_rfid_raw_archive = new HashSet<a_rfid_raw_archive>();
            this.a_rfid_reader_cfg = new HashSet<a_rfid_reader_cfg>();
            this.a_rfid_reader_log = new HashSet<a_rfid_reader_log>();
            this.a_rfid_reader_gpio = new HashSet<a_rfid_reader_gpio>();
        }
    
        public int RfidReaderId { get; set; }
        public int RfidStationId { get; set; }
        public Nullable<int> WarehouseId { get; set; }
        public Nullable<int> ZoneId { get; set; }
        public Nullable<int> BinId { get; set; }
        /// <summary>
        /// Nullable bool, so three states are possible: true, false or null.
        /// </summary>
        public Nullable<bool> IsFx7500 { get; set; }
        public string Model { get; set; }
        public string ReaderName { get; set; }
        public string Description { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        /// <summary>
        /// Port and MqttPort are plain ints with no range check here. TCP ports run from 0 to
        /// 65535, so a value such as 70000 would be stored but could not be used to connect.
        /// </summary>
        public int Port { get; set; }
        public int TotalAntennas { get; set; }
        /// <summary>
        /// BufferTime is an int here but a double on a_rfid_station. Copying a station value of 2.7
        /// into a reader needs an explicit cast, which truncates it to 2.
        /// </summary>
        public int BufferTime { get; set; }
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
        public int MqttPort { get; set; }
        /// <summary>
        /// MqttUser and MqttPass are separate strings beside MqttBasicAuth; the class neither
        /// requires them when the flag is true nor clears them when it is false.
        /// </summary>
        public bool MqttBasicAuth { get; set; }
        public string MqttUser { get; set; }
        public string MqttPass { get; set; }
        public int MqttReportInterval { get; set; }
        public int MqttPlayloadSize { get; set; }
        public int MqttThrottle { get; set; }
        public int MqttNoOfEvents { get; set; }
        public int MqttEventRetention { get; set; }
    
        public virtual ICollection<a_anti_theft_log> a_anti_theft_log { get; set; }
        public virtual a_bin a_bin { get; set; }
        public virtual ICollection<a_rfid_raw> a_rfid_raw { get; set; }
        public virtual ICollection<a_rfid_raw_archive> a_rfid_raw_archive { get; set; }
        public virtual ICollection<a_rfid_reader_cfg> a_rfid_reader_cfg { get; set; }
        public virtual ICollection<a_rfid_reader_log> a_rfid_reader_log { get; set; }
        public virtual a_rfid_station a_rfid_station { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual a_zone a_zone { get; set; }
        public virtual ICollection<a_rfid_reader_gpio> a_rfid_reader_gpio { get; set; }
    }
}
