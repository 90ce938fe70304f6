/*
 * One reader's configuration: id, name, brand, model, site, IP address, MAC address and port,
 * enable and alarm flags, plus its antenna configs and GPIO lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.Rfid
{
    public class RFIDReadersConfig
    {
        public bool AlarmOnFault { get; set; }
        public bool AllowClose { get; set; }
        public string Brand { get; set; }
        /// <summary>
        /// Configs and Gpios start as empty lists, so a reader with none gives empty lists rather
        /// than null, unless null is assigned.
        /// </summary>
        public List<AntConfig> Configs { get; set; } = new List<AntConfig>();
        public bool Enable { get; set; }
        public List<ReaderGpio> Gpios { get; set; } = new List<ReaderGpio>();
        public string IPAddress { get; set; }
        public string MacAddress { get; set; }
        public string Model { get; set; }
        public int Port { get; set; }
        public int ReaderId { get; set; }
        public string ReaderName { get; set; }
        public string SiteName { get; set; }
    }
}
