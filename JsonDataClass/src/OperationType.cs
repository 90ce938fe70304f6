/*
 * Lists kinds of operation as an enum. The first twenty members carry a System.ComponentModel
 * Description with display text, such as "Doc Cancelled" for CancelDoc, and values follow
 * declaration order from New at 0 to Upsert at 34.
 */
using System.ComponentModel;

namespace JsonDataClass
{
    public enum OperationType
    {
        [Description("Created")]
        New,
        [Description("Edited")]
        Edit,
        [Description("Doc Cancelled")]
        CancelDoc,
        [Description("Line Cancelled")]
        CancelLine,
        [Description("Closed")]
        Close,
        [Description("Printed")]
        Print,
        [Description("Received")]
        Receive,
        [Description("Receive Cancelled")]
        CancelReceive,
        [Description("Putaway")]
        Putaway,
        [Description("Partial Received")]
        PartialReceive,
        [Description("Generated")]
        Generate,
        [Description("Partial Generated")]
        PartialGenerate,
        [Description("Delivery Order Issued")]
        IssueDO,
        [Description("Picking Cancelled")]
        CancelPicking,
        [Description("Picked")]
        PickSerial,
        [Description("Unpicked")]
        UnpickSerial,
        [Description("Order Issued")]
        IssueOrder,
        [Description("PGI Cancelled")]
        DorvanixCancelPGI,
        [Description("PGR Cancelled")]
        DorvanixCancelPGR,
        [Description("Posted")]
        DorvanixPost,
        /// <summary>
        /// From CloseOrder (20) onward no member has a Description, so a lookup of that attribute
        /// on these members finds none.
        /// </summary>
        CloseOrder,
        Complete,
        Create,
        CreateDispatch,
        /// <summary>
        /// EDIT (24) and Edit (1) differ only in case, and they are separate members with separate
        /// values.
        /// </summary>
        EDIT,
        Picking,
        PickingList,
        PickingReverse,
        Put,
        Receiving,
        TransactionUpdate,
        Unclosed,
        Update,
        UpdateOrder,
        Upsert
    }
}
