/*
 * Holds one reader's settings for data-annotations validation and display. Its antenna rows
 * (ReaderConfig) and GPIO rows (GpioConfig) are carried as child lists, and each child points back
 * to the reader through its own ReaderId. The constructor fills both lists with empty instances,
 * so a new ReaderModel can take Add calls at once. Nothing here checks that a child's ReaderId
 * matches its parent's, so whoever fills the lists must set it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Data.Models 
{
    public class ReaderModel
    {
        /// <summary>
        /// Starting with empty lists rather than null lets views and loops enumerate Configs and
        /// Gpios on a new, unsaved reader; assigning null through the setters later would undo
        /// that.
        /// </summary>
        public ReaderModel()
        {
            Configs = new List<ReaderConfig>();
            Gpios = new List<GpioConfig>();
        }
        public int ReaderId { get; set; }

        /// <summary>
        /// The message is a fixed string, not a resource key, so it shows unchanged whatever the UI
        /// culture; the same text repeats on each required field below.
        /// </summary>
        [Required(ErrorMessage = "* A value is required.")]
        public string ReaderName { get; set; }

        [Required(ErrorMessage = "* A value is required.")]
        public string Description { get; set; }

        public string Brand { get; set; }

        [Required(ErrorMessage = "* A value is required.")]
        public string Model { get; set; }

        [Required(ErrorMessage = "* A value is required.")]
        public string MacAddress { get; set; }

        [Required(ErrorMessage = "* A value is required.")]
        public string IpAddress { get; set; }

        [Required(ErrorMessage = "* A value is required.")]
        [DataAnnotationsExtensions.Numeric(ErrorMessage = "* Value must be a number.")]
        public int Port { get; set; }

        [Required(ErrorMessage = "* A value is required.")]
        [DataAnnotationsExtensions.Numeric(ErrorMessage = "* Value must be a number.")]
        public int RfidStationId { get; set; }
        /// <summary>
        /// TotalAntenna is stored on its own and is not computed from Configs.Count, so the two can
        /// differ unless the caller keeps them in step.
        /// </summary>
        public int TotalAntenna { get; set; }
        public bool IsActive { get; set; }
        public bool AllowClose { get; set; }
        public bool IsOnline { get; set; }
        public bool AlarmOnFault { get; set; }
        /// <summary>
        /// Null means no time has been recorded, unlike CreateTime, which as a non-nullable
        /// DateTime holds DateTime.MinValue when never set.
        /// </summary>
        public DateTime? LastSeen { get; set; }
        public DateTime CreateTime { get; set; }
        #region MQTT
        public bool MqttEnable { get; set; }
        public string MqttMgmtEventsTopic { get; set; }
        public string MqttTagDatatEventsTopic { get; set; }
        public string MqttMgmtCmdTopic { get; set; }
        public string MqttMgmtRespTopic { get; set; }
        public string MqttCtrlCmdTopic { get; set; }
        public string MqttCtrlRespTopic { get; set; }
        public string MqttBrokerHost { get; set; }
        public int MqttPort { get; set; }
        public bool MqttBasicAuth { get; set; }
        public string MqttUser { get; set; }
        public string MqttPass { get; set; }
        public int MqttReportInterval { get; set; }
        public int MqttPlayloadSize { get; set; }
        public int MqttThrottle { get; set; }
        public int MqttNoOfEvents { get; set; }
        public int MqttEventRetention { get; set; }
        #endregion
        public List<ReaderConfig> Configs { get; set; }
        public List<GpioConfig> Gpios { get; set; }
    }
    public class ReaderConfig
    {
        public int ConfigId { get; set; }
        public int ReaderId { get; set; }
        public int Antenna { get; set; }
        public string AntName { get; set; }
        public double RSSI { get; set; }
        public int Power { get; set; }
        public int SeenCount { get; set; }
        public bool Enable { get; set; }
        /// <summary>
        /// BinId is nullable, so an antenna row can exist with no bin; BinCode is a separate string
        /// and is not filled from BinId here.
        /// </summary>
        public int? BinId { get; set; }
        public string BinCode { get; set; }
    }
    public class GpioConfig
    {
        public int IoId { get; set; }
        public int ReaderId { get; set; }
        public int IoNo { get; set; }
        public string IoName { get; set; }
        public bool IsMotionSensor { get; set; }
        public string Action { get; set; }
        public string Type { get; set; }
        public int AntNo { get; set; }
        public bool ActiveHigh { get; set; }
        public bool Enable { get; set; }
    }

}
