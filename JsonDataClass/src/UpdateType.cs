/*
 * Names the kinds of update applied to a record, numbered implicitly from 0. The first four
 * members carry EnumMember text for string serialization; the rest go by their names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace JsonDataClass
{
    public enum UpdateType
    {
        [EnumMember(Value = "Update")]
        [JsonConverter(typeof(StringEnumConverter))]
        Update,
        [EnumMember(Value = "Cancel")]
        [JsonConverter(typeof(StringEnumConverter))]
        Cancel,
        [EnumMember(Value = "Close")]
        [JsonConverter(typeof(StringEnumConverter))]
        Close,
        /// <summary>
        /// Posting's EnumMember text is Unknown, so through StringEnumConverter it is written and
        /// read as Unknown rather than Posting.
        /// </summary>
        [EnumMember(Value = "Unknown")]
        [JsonConverter(typeof(StringEnumConverter))]
        Posting,
        /// <summary>
        /// Deactivate and Reactivate carry no EnumMember value, so StringEnumConverter writes them
        /// by their member names.
        /// </summary>
        Deactivate,
        Reactivate,
        Activate,
        CANCEL,
        CLOSE,
        Closed,
        Create,
        Delete,
        Edit,
        Field,
        OrderHeader,
        Post,
        Quantity,
        /// <summary>
        /// UPDATE is a separate member from Update, with its own number, as CANCEL and CLOSE are
        /// from Cancel and Close.
        /// </summary>
        UPDATE,
        User
    }
}
