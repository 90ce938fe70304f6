using System;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// One device log entry: device and app details, user and warehouse, an error code and message,
    /// and a long LogId.
    /// </summary>
    public class JsonSyncSysLogsSysLogResponse
    {
        public string AndroidVersion { get; set; }
        public string ApkVersion { get; set; }
        public string DeviceId { get; set; }
        public string DeviceManufacturer { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public string DeviceVer { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// DateTimeOffset keeps the UTC offset with the timestamp, so entries logged in different
        /// time zones still compare by the same instant.
        /// </summary>
        public DateTimeOffset LogDate { get; set; }
        public long LogId { get; set; }
        public string Username { get; set; }
        public string Warehouse { get; set; }
    }
}
