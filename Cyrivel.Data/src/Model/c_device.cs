namespace Cyrivel.Data.Model
{
    using System;

    /// <summary>
    /// A registered mobile device, known by its serial number.
    /// </summary>
    public class c_device
    {
        public int DeviceId { get; set; }
        public string SerialNo { get; set; }
        public bool IsActive { get; set; }
    }
}
