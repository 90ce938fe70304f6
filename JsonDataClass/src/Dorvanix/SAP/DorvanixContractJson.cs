/*
 * Contract header with company, store, vendor and supplier fields, status, reference number and
 * order id, plus its detail lines.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixContractJson
    {
        public string CompanyCode { get; set; }
        public string ContractReferenceNumber { get; set; }
        public string ContractStatus { get; set; }
        /// <summary>
        /// Null until assigned, because it has no empty-list default like the scanning payloads
        /// have.
        /// </summary>
        public List<DorvanixContractDetailJson> Details { get; set; }
        /// <summary>
        /// Nullable, so a contract without an order date keeps null instead of DateTime.MinValue.
        /// </summary>
        public DateTime? OrderDate { get; set; }
        public string OrderId { get; set; }
        public string StoreCode { get; set; }
        public string SupplierDescription { get; set; }
        public string VendorDescription { get; set; }
        public string VendorId { get; set; }
    }
}
