using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Services
{
	public class ZoneService
	{
		#region Queries

		/// <summary>
		/// Retrieves a list of zones utilizing provided IDs.
		/// </summary>
		/// <param name="zoneIds">An array of unique zone ids to search for.</param>
		/// <returns>A task representing the asynchronous operation, with a list of zone entities if found.</returns>
		public async Task<IList<a_zone>> GetZoneListByIdsAsync(int[] zoneIds)
		{
			if (zoneIds.Length == 0)
			{
				throw new ArgumentException("Invalid zone Ids", nameof(zoneIds));
			}

			using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
			{
				return (await connection.QueryAsync<a_zone>("SELECT * FROM a_zone WHERE ZoneId IN @Ids;", new { Ids = zoneIds })).AsList();
			}
		}
		#endregion
	}
}
