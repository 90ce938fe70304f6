/*
 * Reads the rows of one table per method through Dapper and returns them as a list of the matching
 * j_ model type, for a sync step to use. Each method is static, opens its own connection and
 * shares no state, so the methods can be called in any order. FullSync chooses between a query for
 * the whole table and one that keeps only rows whose date column is later than LastSyncDate. The
 * date column differs from table to table. In the _ext methods both branches run the same query,
 * so LastSyncDate has no effect there.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dapper;

using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabaseSync
    {
        /// <summary>
        /// Both branches select every row of a_order_detail_ext, so the result does not depend on
        /// LastSyncDate or FullSync.
        /// </summary>
        public static List<j_order_detail_ext> GetOrderDetailExts(DateTime LastSyncDate, bool FullSync = false)
        {
            // This empty list is always replaced by the ToList result, so callers get a list,
            // possibly empty, and never null.
            List<j_order_detail_ext> temp = new List<j_order_detail_ext>();
            // The connection comes from the entity context and is disposed when the using block
            // ends, including when the query throws. Dapper opens a closed connection for the
            // query and closes it again afterwards.
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // Dapper maps each selected column by name onto a property of
                    // j_order_detail_ext. A column with no matching property is left out.
                    temp = db.Query<j_order_detail_ext>("select * from a_order_detail_ext").ToList();
                }
                else
                {
                    temp = db.Query<j_order_detail_ext>("select * from a_order_detail_ext").ToList();
                }
            }
            // Returned only after the using block has ended, so every row has already been read
            // into memory and the connection is no longer needed.
            return temp;
        }

        /// <summary>
        /// As with the order detail extensions, both branches read the whole of a_order_ext
        /// whatever the arguments.
        /// </summary>
        public static List<j_order_ext> GetOrderExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_order_ext> temp = new List<j_order_ext>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_order_ext>("select * from a_order_ext").ToList();
                }
                else
                {
                    temp = db.Query<j_order_ext>("select * from a_order_ext").ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Incremental reads filter on UpdatedDate, so changed rows come back as well as new ones.
        /// </summary>
        public static List<j_packing> GetPacking(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_packing> temp = new List<j_packing>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // The condition 1 is always true, so this returns every row. It gives the
                    // incremental query a base that its extra condition is joined to with and.
                    temp = db.Query<j_packing>("select * from a_packing where 1").ToList();
                }
                else
                {
                    // The anonymous object binds its LastSyncDate property to @LastSyncDate by
                    // name. The comparison is strict: with LastSyncDate at 10:00:00, a row updated
                    // at exactly 10:00:00 is left out and one at 10:00:01 is returned.
                    temp = db.Query<j_packing>("select * from a_packing where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Both branches read the whole of a_packing_ext.
        /// </summary>
        public static List<j_packing_ext> GetPackingExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_packing_ext> temp = new List<j_packing_ext>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_packing_ext>("select * from a_packing_ext").ToList();
                }
                else
                {
                    temp = db.Query<j_packing_ext>("select * from a_packing_ext").ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Incremental reads filter on CreatedDate, so a serial row changed after it was created is
        /// not returned again by this filter.
        /// </summary>
        public static List<j_packing_serial> GetPackingSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_packing_serial> temp = new List<j_packing_serial>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_packing_serial>("select * from a_packing_serial where 1").ToList();
                }
                else
                {
                    // The same strict greater-than rule applies here, on CreatedDate.
                    temp = db.Query<j_packing_serial>("select * from a_packing_serial where 1 and CreatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Incremental reads keep picking rows whose UpdatedDate is later than LastSyncDate.
        /// </summary>
        public static List<j_picking> GetPicking(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_picking> temp = new List<j_picking>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_picking>("select * from a_picking where 1").ToList();
                }
                else
                {
                    temp = db.Query<j_picking>("select * from a_picking where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Filters on UpdatedDate in the same way as GetPicking, but the two calls run separately,
        /// so they can see the tables at different moments.
        /// </summary>
        public static List<j_picking_detail> GetPickingDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_picking_detail> temp = new List<j_picking_detail>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_picking_detail>("select * from a_picking_detail where 1").ToList();
                }
                else
                {
                    temp = db.Query<j_picking_detail>("select * from a_picking_detail where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Both branches read the whole of a_picking_detail_ext.
        /// </summary>
        public static List<j_picking_detail_ext> GetPickingDetailsExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_picking_detail_ext> temp = new List<j_picking_detail_ext>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_picking_detail_ext>("select * from a_picking_detail_ext").ToList();
                }
                else
                {
                    temp = db.Query<j_picking_detail_ext>("select * from a_picking_detail_ext").ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Both branches read the whole of a_picking_ext.
        /// </summary>
        public static List<j_picking_ext> GetPickingExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_picking_ext> temp = new List<j_picking_ext>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_picking_ext>("select * from a_picking_ext").ToList();
                }
                else
                {
                    temp = db.Query<j_picking_ext>("select * from a_picking_ext").ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// This is the only method here that filters on LastSyncedDate, a column of the serial row
        /// itself, rather than on CreatedDate or UpdatedDate.
        /// </summary>
        public static List<j_picking_serial> GetPickingSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_picking_serial> temp = new List<j_picking_serial>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_picking_serial>("select * from a_picking_serial where 1").ToList();
                }
                else
                {
                    // A row whose LastSyncedDate is null fails the comparison, so it is not
                    // returned by the incremental query.
                    temp = db.Query<j_picking_serial>("select * from a_picking_serial where 1 and LastSyncedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Incremental reads keep price types whose UpdatedDate is later than LastSyncDate.
        /// </summary>
        public static List<j_price_type> GetPriceTypes(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_price_type> temp = new List<j_price_type>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_price_type>("select * from a_price_type where 1").ToList();
                }
                else
                {
                    temp = db.Query<j_price_type>("select * from a_price_type where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Incremental reads keep printers whose UpdatedDate is later than LastSyncDate.
        /// </summary>
        public static List<j_printer> GetPrinters(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_printer> temp = new List<j_printer>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_printer>("select * from a_printer where 1").ToList();
                }
                else
                {
                    temp = db.Query<j_printer>("select * from a_printer where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Both branches keep only rows with IsPrinted = 0. A full sync returns every unprinted
        /// job, and an incremental one returns unprinted jobs created after LastSyncDate.
        /// </summary>
        public static List<j_printing_queue> GetPrinterQueues(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_printing_queue> temp = new List<j_printing_queue>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_printing_queue>("select * from a_printing_queue where IsPrinted = 0").ToList();
                }
                else
                {
                    // A job created before LastSyncDate that is still unprinted is not returned by
                    // this branch; only the full sync returns it.
                    temp = db.Query<j_printing_queue>("select * from a_printing_queue where IsPrinted = 0 and CreatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Incremental reads keep printing templates whose UpdatedDate is later than LastSyncDate.
        /// </summary>
        public static List<j_printing_template> GetPrinterTemplates(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_printing_template> temp = new List<j_printing_template>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_printing_template>("select * from a_printing_template where 1").ToList();
                }
                else
                {
                    temp = db.Query<j_printing_template>("select * from a_printing_template where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Incremental reads filter on CreatedDate, so a QC order changed after it was created is
        /// not returned again.
        /// </summary>
        public static List<j_qc_order> GetQcOrders(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_qc_order> temp = new List<j_qc_order>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_qc_order>("select * from a_qc_order where 1").ToList();
                }
                else
                {
                    temp = db.Query<j_qc_order>("select * from a_qc_order where 1 and CreatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// QC order serials also filter on CreatedDate, so only rows added after LastSyncDate are
        /// returned.
        /// </summary>
        public static List<j_qc_order_serial> GetQcOrderSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_qc_order_serial> temp = new List<j_qc_order_serial>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_qc_order_serial>("select * from a_qc_order_serial where 1").ToList();
                }
                else
                {
                    temp = db.Query<j_qc_order_serial>("select * from a_qc_order_serial where 1 and CreatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Incremental reads keep QC reasons whose UpdatedDate is later than LastSyncDate.
        /// </summary>
        public static List<j_qc_reason> GetQcReasons(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_qc_reason> temp = new List<j_qc_reason>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_qc_reason>("select * from a_qc_reason where 1").ToList();
                }
                else
                {
                    temp = db.Query<j_qc_reason>("select * from a_qc_reason where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Unlike the QC order serials, serial results filter on UpdatedDate, so edited results are
        /// returned as well as new ones.
        /// </summary>
        public static List<j_qc_serial_result> GetQcSerialResults(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_qc_serial_result> temp = new List<j_qc_serial_result>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_qc_serial_result>("select * from a_qc_serial_result where 1").ToList();
                }
                else
                {
                    temp = db.Query<j_qc_serial_result>("select * from a_qc_serial_result where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate}).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Incremental reads keep receiving rows whose UpdatedDate is later than LastSyncDate.
        /// </summary>
        public static List<j_receiving> GetReceiving(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_receiving> temp = new List<j_receiving>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_receiving>("select * from a_receiving where 1").ToList();
                }
                else
                {
                    temp = db.Query<j_receiving>("select * from a_receiving where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Receiving details filter on UpdatedDate in the same way as GetReceiving.
        /// </summary>
        public static List<j_receiving_detail> GetReceivingDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_receiving_detail> temp = new List<j_receiving_detail>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_receiving_detail>("select * from a_receiving_detail where 1").ToList();
                }
                else
                {
                    temp = db.Query<j_receiving_detail>("select * from a_receiving_detail where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate }).ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Both branches read the whole of a_receiving_detail_ext.
        /// </summary>
        public static List<j_receiving_detail_ext> GetReceivingDetailExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_receiving_detail_ext> temp = new List<j_receiving_detail_ext>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_receiving_detail_ext>("select * from a_receiving_detail_ext").ToList();
                }
                else
                {
                    temp = db.Query<j_receiving_detail_ext>("select * from a_receiving_detail_ext").ToList();
                }
            }
            return temp;
        }

        /// <summary>
        /// Both branches read the whole of a_receiving_ext, so every call returns the full table.
        /// </summary>
        public static List<j_receiving_ext> GetReceivingExts(DateTime LastSyncDate, bool FullSync = false)
        {
            List<j_receiving_ext> temp = new List<j_receiving_ext>();
            using (var db = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    temp = db.Query<j_receiving_ext>("select * from a_receiving_ext").ToList();
                }
                else
                {
                    temp = db.Query<j_receiving_ext>("select * from a_receiving_ext").ToList();
                }
            }
            return temp;
        }
    }
}
