/*
 * Reads rows from a set of tables for synchronisation, with one static method per table, each
 * returning the rows mapped by Dapper onto a matching class. Every method takes the connection of
 * a new CyrivelDataEntities context and picks one of two SQL statements based on FullSync. It then
 * awaits QueryAsync and returns the rows before the using block disposes the connection. With
 * FullSync true the whole table is read; otherwise most methods keep only rows whose creation,
 * update or last-synced timestamp is later than LastSyncDate. The methods share no state, so
 * callers may invoke them in any order.
 */
using Cyrivel.Data.Model;
using Cyrivel.Sync.Model;
using System;
using Dapper;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace Cyrivel.Core.V2.Logics
{
    public partial class SyncDatabase
    {
        #region packing

        /// <summary>
        /// Both branches run the same unfiltered statement, so neither LastSyncDate nor FullSync
        /// changes the outcome: every call returns all rows of a_packing_ext.
        /// </summary>
        public static async Task<IEnumerable<j_packing_ext>> GetPackingExts(DateTime LastSyncDate, bool FullSync = false)
        {
            // The empty list only gives the variable a typed starting value; both branches below
            // overwrite it, so it is never what the method returns.
            IEnumerable<j_packing_ext> result = new List<j_packing_ext>();

            // Only the connection sits in the using block. Dapper opens a closed connection for
            // the query and closes it afterwards, and the using disposes it when the method
            // returns.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_packing_ext>("select * from a_packing_ext");
                } else
                {
                    result = await connection.QueryAsync<j_packing_ext>("select * from a_packing_ext");
                }

                // QueryAsync buffers by default, so every row is already read into memory at this
                // point. The caller can still enumerate the result after the using block has
                // disposed the connection.
                return result;
            }
        }
        #endregion

        #region packing_serial
        /// <summary>
        /// The incremental branch filters on CreatedDate, so it only picks up rows inserted after
        /// LastSyncDate; a later change to an existing row does not bring that row back.
        /// </summary>
        public static async Task<IEnumerable<j_packing_serial>> GetPackingSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_packing_serial> result = new List<j_packing_serial>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    // "where 1" is a condition that holds for every row. It gives the full and
                    // incremental statements the same shape, and the incremental one appends its
                    // filter with "and".
                    result = await connection.QueryAsync<j_packing_serial>("select * from a_packing_serial where 1");
                }
                else
                {
                    // The anonymous object binds by property name, so its LastSyncDate member
                    // fills @LastSyncDate. Renaming the method parameter would break the binding
                    // unless the member is named explicitly. The comparison is strict: with
                    // LastSyncDate at 12:00:00, a row stamped 12:00:00 is skipped and one stamped
                    // 12:00:01 is returned.
                    result = await connection.QueryAsync<j_packing_serial>("select * from a_packing_serial where 1 and CreatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region picking
        /// <summary>
        /// Incremental pulls filter on UpdatedDate, so both new rows and edited rows come back as
        /// long as the update stamp has moved past LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_picking>> GetPicking(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_picking> result = new List<j_picking>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_picking>("select * from a_picking where 1");
                } else
                {
                    // A row whose UpdatedDate is NULL makes the comparison unknown in SQL and is
                    // never returned here; only the FullSync branch includes such rows.
                    result = await connection.QueryAsync<j_picking>("select * from a_picking where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region picking_detail
        /// <summary>
        /// Follows the same UpdatedDate rule as GetPicking, so header and detail rows with the same
        /// update time fall on the same side of LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_picking_detail>> GetPickingDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_picking_detail> result = new List<j_picking_detail>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_picking_detail>("select * from a_picking_detail where 1");
                }
                else
                {
                    // Strictly later than LastSyncDate, as in the other incremental queries; a
                    // detail row stamped exactly at the cut-off waits for a full sync or a later
                    // update.
                    result = await connection.QueryAsync<j_picking_detail>("select * from a_picking_detail where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region picking_detail_ext
        /// <summary>
        /// Like GetPackingExts, both branches read the whole a_picking_detail_ext table, so its
        /// size, not LastSyncDate, decides how many rows come back.
        /// </summary>
        public static async Task<IEnumerable<j_picking_detail_ext>> GetPickingDetailsExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_picking_detail_ext> result = new List<j_picking_detail_ext>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_picking_detail_ext>("select * from a_picking_detail_ext");
                } else
                {
                    result = await connection.QueryAsync<j_picking_detail_ext>("select * from a_picking_detail_ext");
                }

                return result;
            }
        }
        #endregion

        #region picking_ext
        /// <summary>
        /// Both branches are identical and unfiltered, so every call returns the full a_picking_ext
        /// table regardless of the arguments.
        /// </summary>
        public static async Task<IEnumerable<j_picking_ext>> GetPickingExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_picking_ext> result = new List<j_picking_ext>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_picking_ext>("select * from a_picking_ext");
                }
                else
                {
                    result = await connection.QueryAsync<j_picking_ext>("select * from a_picking_ext");
                }

                return result;
            }
        }
        #endregion

        #region picking_serial
        /// <summary>
        /// Filters on LastSyncedDate rather than UpdatedDate, so whether a row comes back depends
        /// on the value kept in that column, not on when the row was created or edited.
        /// </summary>
        public static async Task<IEnumerable<j_picking_serial>> GetPickingSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_picking_serial> result = new List<j_picking_serial>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_picking_serial>("select * from a_picking_serial where 1");
                } else
                {
                    // With LastSyncDate at 08:30:00, a serial whose LastSyncedDate is 08:29:59 or
                    // NULL is left out and one at 08:30:01 is returned.
                    result = await connection.QueryAsync<j_picking_serial>("select * from a_picking_serial where 1 and LastSyncedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region price_type
        /// <summary>
        /// Price types follow the UpdatedDate rule: FullSync returns every row, otherwise only rows
        /// updated strictly after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_price_type>> GetPriceTypes(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_price_type> result = new List<j_price_type>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_price_type>("select * from a_price_type where 1");
                }
                else
                {
                    // Rows with a NULL UpdatedDate are excluded by this comparison and reach the
                    // caller only through a full sync.
                    result = await connection.QueryAsync<j_price_type>("select * from a_price_type where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region printer
        /// <summary>
        /// Printers use the same UpdatedDate filter as price types and regions.
        /// </summary>
        public static async Task<IEnumerable<j_printer>> GetPrinters(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_printer> result = new List<j_printer>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_printer>("select * from a_printer where 1");
                }
                else
                {
                    result = await connection.QueryAsync<j_printer>("select * from a_printer where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region printer_queue
        /// <summary>
        /// The IsPrinted = 0 condition appears in both branches, so even a full sync returns only
        /// queue entries not yet marked printed. Once an entry is marked printed, neither branch
        /// returns it.
        /// </summary>
        public static async Task<IEnumerable<j_printing_queue>> GetPrinterQueues(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_printing_queue> result = new List<j_printing_queue>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_printing_queue>("select * from a_printing_queue where IsPrinted = 0");
                }
                else
                {
                    // The incremental branch adds a CreatedDate cut-off, so it returns unprinted
                    // entries created after LastSyncDate. Older unprinted entries appear only in a
                    // full sync.
                    result = await connection.QueryAsync<j_printing_queue>("select * from a_printing_queue where IsPrinted = 0 and CreatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region printer_template
        /// <summary>
        /// Printing templates follow the UpdatedDate rule, so an edited template comes back once
        /// its update stamp is later than LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_printing_template>> GetPrinterTemplates(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_printing_template> result = new List<j_printing_template>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_printing_template>("select * from a_printing_template where 1");
                }
                else
                {
                    result = await connection.QueryAsync<j_printing_template>("select * from a_printing_template where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region qc_order
        /// <summary>
        /// QC orders filter on CreatedDate, so only orders inserted after LastSyncDate come back;
        /// later edits to an existing order are not picked up incrementally.
        /// </summary>
        public static async Task<IEnumerable<j_qc_order>> GetQcOrders(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_qc_order> result = new List<j_qc_order>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_qc_order>("select * from a_qc_order where 1");
                }
                else
                {
                    result = await connection.QueryAsync<j_qc_order>("select * from a_qc_order where 1 and CreatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region qc_order_serial
        /// <summary>
        /// QC order serials also use CreatedDate, the same column as GetQcOrders, so new orders and
        /// their new serials fall on the same side of the cut-off when they share a creation time.
        /// </summary>
        public static async Task<IEnumerable<j_qc_order_serial>> GetQcOrderSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_qc_order_serial> result = new List<j_qc_order_serial>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_qc_order_serial>("select * from a_qc_order_serial where 1");
                }
                else
                {
                    result = await connection.QueryAsync<j_qc_order_serial>("select * from a_qc_order_serial where 1 and CreatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region qc_reason
        /// <summary>
        /// QC reasons use UpdatedDate, unlike QC orders and serials, so an edited reason is
        /// returned again once its UpdatedDate passes LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_qc_reason>> GetQcReasons(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_qc_reason> result = new List<j_qc_reason>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_qc_reason>("select * from a_qc_reason where 1");
                }
                else
                {
                    result = await connection.QueryAsync<j_qc_reason>("select * from a_qc_reason where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region qc_serial_result
        /// <summary>
        /// QC serial results filter on UpdatedDate. A result changed after LastSyncDate is returned
        /// even though the QC order serial it belongs to is filtered on CreatedDate.
        /// </summary>
        public static async Task<IEnumerable<j_qc_serial_result>> GetQcSerialResults(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_qc_serial_result> result = new List<j_qc_serial_result>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_qc_serial_result>("select * from a_qc_serial_result where 1");
                }
                else
                {
                    result = await connection.QueryAsync<j_qc_serial_result>("select * from a_qc_serial_result where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion


        #region receiving
        /// <summary>
        /// Receiving headers use the UpdatedDate rule: FullSync returns everything, otherwise only
        /// rows updated strictly after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_receiving>> GetReceiving(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_receiving> result = new List<j_receiving>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_receiving>("select * from a_receiving where 1");
                }
                else
                {
                    result = await connection.QueryAsync<j_receiving>("select * from a_receiving where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                // The rows are buffered by this point, so returning inside the using block hands
                // back a complete in-memory sequence.
                return result;
            }

        }
        #endregion

        #region receiving_detail
        /// <summary>
        /// Receiving details use UpdatedDate, the same column as GetReceiving.
        /// </summary>
        public static async Task<IEnumerable<j_receiving_detail>> GetReceivingDetails(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_receiving_detail> result = new List<j_receiving_detail>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_receiving_detail>("select * from a_receiving_detail where 1");
                }
                else
                {
                    result = await connection.QueryAsync<j_receiving_detail>("select * from a_receiving_detail where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region receiving_detail_ext
        /// <summary>
        /// Both branches read the whole a_receiving_detail_ext table, so the arguments have no
        /// effect on the rows returned.
        /// </summary>
        public static async Task<IEnumerable<j_receiving_detail_ext>> GetReceivingDetailExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_receiving_detail_ext> result = new List<j_receiving_detail_ext>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_receiving_detail_ext>("select * from a_receiving_detail_ext");
                } else
                {
                    result = await connection.QueryAsync<j_receiving_detail_ext>("select * from a_receiving_detail_ext");
                }

                return result;
            }
        }
        #endregion

        #region receiving_ext
        /// <summary>
        /// Both branches are the same unfiltered statement, so every call returns all of
        /// a_receiving_ext.
        /// </summary>
        public static async Task<IEnumerable<j_receiving_ext>> GetReceivingExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_receiving_ext> result = new List<j_receiving_ext>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_receiving_ext>("select * from a_receiving_ext");
                } else
                {
                    result = await connection.QueryAsync<j_receiving_ext>("select * from a_receiving_ext");
                }

                return result;
            }
        }
        #endregion

        #region receiving_serial
        /// <summary>
        /// Like GetPickingSerials, this filters on LastSyncedDate, so a serial is returned only
        /// when that column holds a time strictly later than LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_receiving_serial>> GetReceivingSerials(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_receiving_serial> result = new List<j_receiving_serial>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_receiving_serial>("select * from a_receiving_serial where 1");
                }
                else
                {
                    result = await connection.QueryAsync<j_receiving_serial>("select * from a_receiving_serial where 1 and LastSyncedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region region
        /// <summary>
        /// Regions use the UpdatedDate rule; rows with a NULL UpdatedDate appear only when FullSync
        /// is true.
        /// </summary>
        public static async Task<IEnumerable<j_region>> GetRegions(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_region> result = new List<j_region>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_region>("select * from a_region where 1");
                }
                else
                {
                    result = await connection.QueryAsync<j_region>("select * from a_region where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region region_ext
        /// <summary>
        /// Both branches read all of a_region_ext, so LastSyncDate and FullSync do not narrow the
        /// result.
        /// </summary>
        public static async Task<IEnumerable<j_region_ext>> GetRegionExts(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_region_ext> result = new List<j_region_ext>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_region_ext>("select * from a_region_ext");
                } else
                {
                    result = await connection.QueryAsync<j_region_ext>("select * from a_region_ext");
                }

                return result;
            }
        }
        #endregion

        #region rfid_raw
        /// <summary>
        /// Raw RFID rows filter on UpdatedDate, so a row that is only inserted and never given an
        /// UpdatedDate is returned only by a full sync.
        /// </summary>
        public static async Task<IEnumerable<j_rfid_raw>> GetRfidRaws(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_rfid_raw> result = new List<j_rfid_raw>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_rfid_raw>("select * from a_rfid_raw where 1");
                }
                else
                {
                    result = await connection.QueryAsync<j_rfid_raw>("select * from a_rfid_raw where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion

        #region rfid_reader
        /// <summary>
        /// RFID readers use the UpdatedDate rule: the whole table on FullSync, otherwise readers
        /// updated strictly after LastSyncDate.
        /// </summary>
        public static async Task<IEnumerable<j_rfid_reader>> GetRfidReaders(DateTime LastSyncDate, bool FullSync = false)
        {
            IEnumerable<j_rfid_reader> result = new List<j_rfid_reader>();

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (FullSync)
                {
                    result = await connection.QueryAsync<j_rfid_reader>("select * from a_rfid_reader where 1");
                }
                else
                {
                    // As in the other incremental queries, the LastSyncDate member of the
                    // anonymous object fills @LastSyncDate by name.
                    result = await connection.QueryAsync<j_rfid_reader>("select * from a_rfid_reader where 1 and UpdatedDate > @LastSyncDate", new { LastSyncDate });
                }

                return result;
            }
        }
        #endregion


    }
}
