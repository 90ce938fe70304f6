/*
 * Lists the states a serial number can be in, numbered implicitly from 0. The first nine members
 * carry Description labels for display; the rest carry none, so a label lookup must fall back for
 * them.
 */
using Newtonsoft.Json.Converters;
using System.ComponentModel;

namespace JsonDataClass
{
    /// <summary>
    /// NotActive is 0, so default(SerialStatus) and any unset field read as NotActive.
    /// </summary>
    public enum SerialStatus
    {
        [Description("Not Active")]
        NotActive,
        [Description("Not Received")]
        NotReceived,
        [Description("Received")]
        Received,
        [Description("Picked")]
        Picked,
        [Description("In Transit")]
        InTransit,
        [Description("Missing in Transit")]
        MissingTransit,
        [Description("Issued")]
        Issued,
        [Description("Mark Sold")]
        MarkSold,
        [Description("Missing from Stock Take")]
        MissingStockTake,
        /// <summary>
        /// No member from Deleted (value 9) to TransferMissing (value 20) sets a Description;
        /// Inactive is a separate member from NotActive, and Sold is separate from MarkSold.
        /// </summary>
        Deleted,
        Inactive,
        Inbound,
        NewlyCreated,
        PurchaseMissing,
        Sold,
        Stagnant,
        TransferCompleted,
        TransferIn,
        TransferInDiscrepant,
        TransferInTransit,
        TransferMissing
    }
}
