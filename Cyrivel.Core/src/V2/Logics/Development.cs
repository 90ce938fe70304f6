/*
 * Builds one a_picking record with fixed field values and inserts it through a Z.Dapper.Plus
 * BulkInsert on the Entity Framework context's connection, returning nothing.
 */
using Cyrivel.Data.Model;
using Dapper;
using System;
using Z.Dapper.Plus;
using static Dapper.SqlMapper;

namespace Cyrivel.Core.V2.Logics
{
    public static class Development
    {
        public static void LockTest()
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {

                var pick = new Cyrivel.Data.Model.a_picking
                {
                    RefNo = "7000299974",
                    WarehouseId = 1,
                    DocType = "DODN",
                    IsActive = true,
                    IsPicked = true,
                    IsIssuedDO = true,
                    IsIssued = true,
                    IsClosed = false,
                    IsCancelled = false,
                    CreatedBy = 1,
                    CreatedDate = DateTime.Now,
                    PickedBy = 1,
                    PickedDate = DateTime.Now,
                    IssuedBy = 1,
                    IssuedDate = DateTime.Now,
                    OrderId = 1,
                };
                // No DapperPlusContext or entity mapping is set up here, so the insert goes
                // straight through the connection extension method.
                connection.BulkInsert(pick);



            }
        }
    }
}
