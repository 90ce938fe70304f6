/*
 * Carries a new reservation order: customer, entity, source and destination warehouse codes, a
 * document type enum, remarks and its requested lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class ReservationOrderFormat
    {
        public string Customer { get; set; }
        public string DestinationWarehouse { get; set; }
        public ReservationOrderType DocType { get; set; }
        public string Entity { get; set; }
        /// <summary>
        /// Each detail line also has its own IntegrationKey; both are plain ints that default to 0.
        /// </summary>
        public int IntegrationKey { get; set; }
        public string RefNo { get; set; }
        public string Remarks { get; set; }
        public List<ReservationOrderReservationDetailFormat> ReservationDetails { get; set; }
        public string ShipRemark { get; set; }
        public string Warehouse { get; set; }
    }
}
