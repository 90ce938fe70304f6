using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Signed-in session of a user on one device, with the token issued to it and the
    /// device it runs on.
    /// </summary>
    public class j_user_session
    {
        public j_user_session()
        {
        }

        public int UserSessionId { get; set; }
        public int CompanyId { get; set; }
        public int UserId { get; set; }
        public string DeviceId { get; set; }
        public string Token { get; set; }
        public System.DateTime TokenIssuedTime { get; set; }
        public string IPAddress { get; set; }
        public System.DateTime LastSeen { get; set; }
        public string DeviceType { get; set; }
        public string DeviceVer { get; set; }
        public string DeviceName { get; set; }
        public string DeviceManufacturer { get; set; }
        public string DeviceModel { get; set; }
        public string ClientVer { get; set; }
    }
}
