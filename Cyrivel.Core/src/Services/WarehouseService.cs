using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
	public class WarehouseService
	{
		#region Queries

		/// <summary>
		/// Retrieves a warehouse by its unique identifier asynchronously.
		/// </summary>
		/// <param name="warehouseId">The unique warehouse identifier to search for.</param>
		/// <returns>A task representing the asynchronous operation, with a warehouse entity if found.</returns>
		public static async Task<a_warehouse> GetWarehouseByIdAsync(int warehouseId)
		{
			if (warehouseId == 0)
			{
				throw new ArgumentNullException(nameof(warehouseId), "Invalid warehouse Id.");
			}

			return (await GetWarehouseListByIdsAsync(new int[] { warehouseId })).FirstOrDefault(s => s.WarehouseId == warehouseId);
		}

		/// <summary>
		/// Retrieves a list of warehouses utilizing provided IDs.
		/// </summary>
		/// <param name="warehouseIds">An array of unique warehouse ids to search for.</param>
		/// <returns>A task representing the asynchronous operation, with a list of warehouse entities if found.</returns>
		public static async Task<IList<a_warehouse>> GetWarehouseListByIdsAsync(int[] warehouseIds)
		{
			if (warehouseIds.Length == 0)
			{
				throw new ArgumentException("Invalid warehouse Ids", nameof(warehouseIds));
			}

			using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
			{
				return (await connection.QueryAsync<a_warehouse>("SELECT * FROM a_warehouse WHERE WarehouseId IN @Ids;", new { Ids = warehouseIds })).AsList();
			}
		}
		#endregion
	}
}
