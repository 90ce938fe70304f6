/*
 * Entity Framework entity for one captured request. It stores the device and app that sent it, the
 * request's host, method, headers and body, and the user who submitted it. It also keeps counters
 * and dates of the replay attempts.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_local_pending_data
    {
        /// <summary>
        /// Entity Framework entity for a request captured locally and held until it has been
        /// replayed to the remote API.
        /// </summary>
        public int DataId { get; set; }
        /// <summary>
        /// LocalApi is the endpoint the request was captured at, and RemoteApi the endpoint it is
        /// to be replayed to.
        /// </summary>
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
        public int SyncAttemptCount { get; set; }
        public bool SyncSuccess { get; set; }
        /// <summary>
        /// These dates are non-nullable, so they hold a value even before any sync has been
        /// attempted.
        /// </summary>
        public System.DateTime FirstSyncDate { get; set; }
        public System.DateTime LastSyncDate { get; set; }
        public int SubmitBy { get; set; }
        public System.DateTime SubmitDate { get; set; }
    
        public virtual a_user a_user { get; set; }
    }
}
