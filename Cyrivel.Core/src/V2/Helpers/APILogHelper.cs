using Cyrivel.Data;
using Dapper;
using JsonDataClass;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Writes the outcome of an outside-service call to a_web_api_log: the API code as the
    /// request type, the caller's address and user, the company code as RefNo1, and the whole
    /// entry as Properties. A failed call is logged at Error level, a successful one at
    /// Information.
    /// </summary>
    public static class APILogHelper
    {
        public static async Task Log(JsonAPILogRequest request)
        {
            using (var connection = new MySqlConnection(GlobalVariables.ConnectionStrings))
            {
                await connection.OpenAsync();
                await connection.ExecuteAsync(
                    @"INSERT INTO a_web_api_log (Timestamp, Level, Message, Properties, RequestType, RequestBy, RequestUser, RefNo1)
                      VALUES (@Timestamp, @Level, @Message, @Properties, @RequestType, @RequestBy, @RequestUser, @RefNo1)",
                    new
                    {
                        Timestamp = DateTime.Now,
                        Level = request.IsSuccess ? "Information" : "Error",
                        request.Message,
                        Properties = JsonConvert.SerializeObject(request),
                        RequestType = request.APICode,
                        RequestBy = request.IPAddress,
                        RequestUser = request.Username,
                        RefNo1 = request.CompanyCode
                    });
            }
        }
    }
}
