namespace Cyrivel.Core.Models
{
    /// <summary>
    /// The status a delivery order is moved to when part of it is posted.
    /// </summary>
    public enum DeliveryOrderStatusEnum
    {
        Receive
    }
}
