/*
 * Flat record, with no logic, of a request's local and remote API strings, origin device and app
 * details, HTTP parts, raw and JSON header and body, sync attempt fields and submit audit fields.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_local_pending_data
    {
        public int DataId { get; set; }
        public string LocalApi { get; set; }
        public bool LocalStatus { get; set; }
        public string RemoteApi { get; set; }
        public string OriginIpAddress { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public string DeviceManufacturer { get; set; }
        public string DeviceModel { get; set; }
        public string DeviceVersion { get; set; }
        public string AppVersion { get; set; }
        public string Username { get; set; }
        public string Host { get; set; }
        public string Protocol { get; set; }
        public string Scheme { get; set; }
        public string Method { get; set; }
        public string ContentType { get; set; }
        public string Header { get; set; }
        public string Body { get; set; }
        public string JsonHeader { get; set; }
        public string JsonBody { get; set; }
        /// <summary>
        /// Attempt count, success flag and first and last sync dates are all non-nullable, so a
        /// fresh instance holds 0, false and DateTime.MinValue until a caller sets them.
        /// </summary>
        public int SyncAttemptCount { get; set; }
        public bool SyncSuccess { get; set; }
        public DateTime FirstSyncDate { get; set; }
        public DateTime LastSyncDate { get; set; }
        public int SubmitBy { get; set; }
        public DateTime SubmitDate { get; set; }

        /// <summary>
        /// The constructor is empty, so every string property starts as null and every other
        /// property at its type default.
        /// </summary>
        public j_local_pending_data()
        {
        }
    }
}
