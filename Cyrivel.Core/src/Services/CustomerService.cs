using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data;
using MongoDB.Driver;
using MySql.Data.MySqlClient;
using Z.Dapper.Plus;

namespace Cyrivel.Core.Services
{
	public class CustomerService
	{
		#region Queries

		/// <summary>
		/// Retrieves a customer by its unique identifier asynchronously.
		/// </summary>
		/// <param name="customerId">The unique customer identifier to search for.</param>
		/// <returns>A task representing the asynchronous operation, with a customer entity if found.</returns>
		public static async Task<a_customer> GetCustomerByIdAsync(int customerId)
		{
			// Only zero is rejected here; negative identifiers pass through and simply match no
			// row.
			if (customerId == 0)
			{
				throw new ArgumentNullException(nameof(customerId), "Invalid customer Id.");
			}

			// The list query is reused for a single lookup; FirstOrDefault returns null when no
			// row matches.
			return (await GetCustomerListByIdsAsync(new int[] { customerId })).FirstOrDefault(s => s.CustomerId == customerId);
		}

		/// <summary>
		/// Retrieves a list of customers utilizing provided IDs.
		/// </summary>
		/// <param name="customerIds">An array of unique customer ids to search for.</param>
		/// <returns>A task representing the asynchronous operation, with a list of customer entities if found.</returns>
		public static async Task<IList<a_customer>> GetCustomerListByIdsAsync(int[] customerIds)
		{
			// An empty array is rejected before connecting; a null array throws
			// NullReferenceException on Length.
			if (customerIds.Length == 0)
			{
				throw new ArgumentException("Invalid customer Ids", nameof(customerIds));
			}

			// Disposing the connection obtained from the context closes it after the query.
			using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
			{
				// Dapper expands the IN @Ids parameter into one parameter per array element, so
				// the query text never embeds the identifiers directly.
				return (await connection.QueryAsync<a_customer>("SELECT * FROM a_customer WHERE CustomerId IN @Ids;", new { Ids = customerIds })).AsList();
			}
		}
		#endregion
	}
}
