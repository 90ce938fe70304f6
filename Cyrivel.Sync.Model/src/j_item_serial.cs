/*
 * Holds one serial-level stock record as public get/set auto-properties with no logic, so any
 * caller can read or overwrite any value at any time. Nothing here validates or links values:
 * OriginSerialId and ParentSerialId only carry numbers of the same Int64 type as ItemSerialId.
 * Status is spread over many independent Boolean flags, and the class does not stop several of
 * them from being true together.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_serial
    {
		/// <summary>
		/// Sets nothing, so a new instance starts with type defaults: 0 for numbers, false for
		/// flags, null for strings and nullable values, and DateTime.MinValue for CreatedDate.
		/// </summary>
		public j_item_serial()
		{
		}       

		public System.Int64 ItemSerialId {get; set;}
		/// <summary>
		/// Nullable, unlike BinId below, so a record can have no item master value, while BinId
		/// always holds a number and reads 0 if never set.
		/// </summary>
		public System.Nullable<System.Int32> ItemMasterId {get; set;}
		public System.Int32 BinId {get; set;}
		public System.String Batch {get; set;}
		public System.String Serial {get; set;}
		public System.String SupplierSerial {get; set;}
		public System.String EncodedEPC {get; set;}
		public System.String RegradedSerialNo {get; set;}
		public System.Nullable<System.Int32> RegradedItemMasterId {get; set;}
		public System.Nullable<System.Int32> ItemUomId {get; set;}		
		/// <summary>
		/// Three separate cost values are kept, and nothing here derives one from another or from
		/// Qty.
		/// </summary>
		public System.Decimal UnitCost {get; set;}
		public System.Decimal UnitCost2 {get; set;}
		public System.Decimal UnitCost3 {get; set;}
		public System.Nullable<System.Int32> Packages {get; set;}
		public System.Decimal Qty {get; set;}
		public System.Decimal Weight {get; set;}
		public System.String Remark {get; set;}
		public System.Boolean IsPallet {get; set;}
		public System.Boolean HasChild {get; set;}
		/// <summary>
		/// Both are Int64? to match ItemSerialId, and a null means no value was set.
		/// </summary>
		public System.Nullable<System.Int64> OriginSerialId {get; set;}
		public System.Nullable<System.Int64> ParentSerialId {get; set;}
		public System.Int32 PrintedCount {get; set;}
		public System.Int32 SplitCount {get; set;}
		public System.Boolean IsActive {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
		public System.Nullable<System.Int32> ReceivedBy {get; set;}
		public System.Nullable<System.DateTime> ReceivedDate {get; set;}
		public System.Nullable<System.DateTime> RegradedDate {get; set;}
		public System.Nullable<System.Int32> RegradedBy {get; set;}
		public System.Boolean IsReceived {get; set;}
		public System.Boolean IsQC {get; set;}
		public System.Boolean IsReserved {get; set;}
		public System.Boolean IsPicked {get; set;}
		public System.Boolean IsIssued {get; set;}
		public System.Boolean IsTransferTransit {get; set;}
		public System.Boolean IsMissing {get; set;}
		public System.Boolean IsDisposalTransit {get; set;}
		public System.Boolean IsDisposed {get; set;}
		public System.Boolean IsWriteOffTransit {get; set;}
		public System.Boolean IsWriteOff {get; set;}
		public System.Boolean IsLoanTransit {get; set;}
		/// <summary>
		/// Each Reserved...Column string sits beside a nullable value slot; the class stores both
		/// but does not itself tie a name to a value.
		/// </summary>
		public System.String ReservedIntColumn {get; set;}
		public System.String ReservedInt2Column {get; set;}
		public System.String ReservedInt3Column {get; set;}
		public System.Nullable<System.Decimal> ReservedInt {get; set;}
		public System.Nullable<System.Decimal> ReservedInt2 {get; set;}
		public System.Nullable<System.Decimal> ReservedInt3 {get; set;}
		public System.String ReservedStringColumn {get; set;}
		public System.String ReservedString2Column {get; set;}
		public System.String ReservedString3Column {get; set;}
		public System.String ReservedString {get; set;}
		public System.String ReservedString2 {get; set;}
		public System.String ReservedString3 {get; set;}
		public System.String ReservedDatetimeColumn {get; set;}
		public System.String ReservedDatetime2Column {get; set;}
		public System.String ReservedDatetime3Column {get; set;}		
		public System.Nullable<System.DateTime> UpdatedDate {get; set;}
		public System.Nullable<System.DateTime> ReservedDatetime2 {get; set;}
		public System.Nullable<System.DateTime> ReservedDatetime3 {get; set;}
		public System.String ReservedFlagColumn {get; set;}
		public System.String ReservedFlag2Column {get; set;}
		public System.String ReservedFlag3Column {get; set;}
		public System.Nullable<System.Boolean> ReservedFlag {get; set;}
		public System.Nullable<System.Boolean> ReservedFlag2 {get; set;}
		public System.Nullable<System.Boolean> ReservedFlag3 {get; set;}
		public System.Nullable<System.Int64> IntegrationKey {get; set;}
    }
}
