/*
 * Tracks one user session within a company. It keeps the issued token and its issue time, the
 * client IP address, the last-seen time, and details of the device and client version.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_user_session
    {
        public int UserSessionId { get; set; }
        public int CompanyId { get; set; }
        public int UserId { get; set; }
        public string DeviceId { get; set; }
        public string Token { get; set; }
        public System.DateTime TokenIssuedTime { get; set; }
        public string IPAddress { get; set; }
        /// <summary>
        /// LastSeen is a non-nullable DateTime, so an unset value reads as DateTime.MinValue rather
        /// than null.
        /// </summary>
        public System.DateTime LastSeen { get; set; }
        public string DeviceType { get; set; }
        public string DeviceVer { get; set; }
        public string DeviceName { get; set; }
        public string DeviceManufacturer { get; set; }
        public string DeviceModel { get; set; }
        public string ClientVer { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual a_user a_user { get; set; }
    }
}
