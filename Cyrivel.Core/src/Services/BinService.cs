using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
	public class BinService
	{
		#region Queries

		/// <summary>
		/// Retrieves a list of bins utilizing provided IDs.
		/// </summary>
		/// <param name="binIds">An array of unique bin ids to search for.</param>
		/// <returns>A task representing the asynchronous operation, with a list of bin entities if found.</returns>
		public async Task<IList<a_bin>> GetBinListByIdsAsync(int[] binIds)
		{
			if (binIds.Length == 0)
			{
				throw new ArgumentException("Invalid bin Ids", nameof(binIds));
			}

			using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
			{
				return (await connection.QueryAsync<a_bin>("SELECT * FROM a_bin WHERE BinId IN @Ids;", new { Ids = binIds })).AsList();
			}
		}
		#endregion
	}
}
