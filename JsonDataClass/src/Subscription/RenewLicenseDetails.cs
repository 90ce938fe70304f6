/*
 * Holds renewal data: a decimal day count, an end date, a user id string and a last grace period
 * as a double.
 */
using System;

namespace JsonDataClass.Subscription
{
    public class RenewLicenseDetails
    {
        public decimal DaysToRenew { get; set; }
        public DateTime EndDate { get; set; }
        public string IdUser { get; set; }
        public double LastGracePeriod { get; set; }
    }
}
