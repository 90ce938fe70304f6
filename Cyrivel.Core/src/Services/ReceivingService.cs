using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
	public class ReceivingService
	{
		private readonly LogHelper _logger;

		public ReceivingService(LogHelper logger)
		{
			_logger = logger;
		}

		#region Queries

		/// <summary>
		/// Retrieves a receiving by its unique identifier asynchronously, with its warehouse and
		/// optionally its lines (only the active ones when includeactivedetailonly), each with its
		/// item and unit, and their serials. With includequeryfilter, only an active receiving is
		/// returned. All is loaded here: the receiving is read no-tracking and its context is gone
		/// once this returns.
		/// </summary>
		/// <returns>A task representing the asynchronous operation, with the receiving if found.</returns>
		public async Task<a_receiving> GetReceivingByIdAsync(long receivingId, bool includeactivedetailonly = true, bool includedetail = true, bool includeserial = false, bool includequeryfilter = true)
		{
			if (receivingId == 0)
			{
				throw new ArgumentNullException(nameof(receivingId), "Invalid receiving Id.");
			}

			using (var db = new CyrivelDataEntities())
			{
				IQueryable<a_receiving> query = db.a_receiving.AsNoTracking().Where(s => s.ReceivingId == receivingId);
				if (includequeryfilter)
					query = query.Where(s => s.IsActive);
				if (includedetail)
					query = (includeserial ? query.Include("a_receiving_detail.a_receiving_serial") : query.Include("a_receiving_detail"))
						.Include("a_receiving_detail.a_item_master").Include("a_receiving_detail.a_item_uom");
				query = query.Include("a_warehouse");

				var receiving = await query.FirstOrDefaultAsync();
				if (receiving != null && includedetail && includeactivedetailonly)
					receiving.a_receiving_detail = receiving.a_receiving_detail.Where(s => s.IsActive).ToList();
				return receiving;
			}
		}

		#endregion

		#region Commands

		/// <summary>
		/// Marks a receiving as cancelled by the given user (by nobody when userId is null).
		/// </summary>
		public async Task CancelReceivingByIdAsync(long receivingId, int? userId)
		{
			if (receivingId == 0)
			{
				throw new ArgumentNullException(nameof(receivingId), "Invalid receiving Id.");
			}

			using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
			{
				int affected = await connection.ExecuteAsync(
					"UPDATE a_receiving SET IsCancelled = 1, CancelledBy = @UserId, CancelledDate = @Now, UpdatedBy = @UserId, UpdatedDate = @Now WHERE ReceivingId = @ReceivingId;",
					new { ReceivingId = receivingId, UserId = userId, Now = DateTime.Now });

				if (_logger != null && affected > 0)
					_logger.Log(0, "CancelReceiving", "Receiving " + receivingId + " is cancelled.");
			}
		}

		#endregion
	}
}
