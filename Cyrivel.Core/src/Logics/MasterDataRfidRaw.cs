/*
 * Hands out buffered RFID raw reads once: Read returns every row in a_rfid_raw with its EPC and
 * creation time, and deletes those same rows in one save. A second call sees only rows added since
 * the first, and gets Success false with "No record found!" if there are none.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Standard;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Core.Logics
{
    public class MasterDataRfidRaw
    {
        #region CYRIVEL C#.NET MasterDataRfidRaw - 22-01-2022 - Read method
        public async static Task<JsonRfidRawListing> Read()
        {
            var db = new CyrivelDataEntities();
            var response = new JsonRfidRawListing();
            try
            {
                List<a_rfid_raw> getdata = new List<a_rfid_raw>();
                getdata = await db.a_rfid_raw.ToListAsync();
                if (getdata.Count > 0 && getdata != null)
                {
                    foreach (var d in getdata)
                    {
                        var setdata = new RfidRawViewFormat()
                        {
                            EPC = d.Epc,
                            CreatedDate = d.CreatedDate.ToString("dd-MM-yyyy HH:mm:ss"),
                        };
                        response.RfidRawListing.Add(setdata);
                        // Each row is marked for removal as it is copied, and nothing is deleted
                        // until SaveChanges below. If that save throws, the rows stay in the table
                        // and the catch sets Success to false even though the listing is already
                        // filled.
                        db.a_rfid_raw.Remove(d);
                    }
                    db.SaveChanges();
                    response.Success = true;
                    response.Message = "Records retrieved successfully!";

                }
                else
                {
                    response.Success = false;
                    response.Message = "No record found!";
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = "Exception error encountered during data retrieval - " + LogHelper.GetExceptionMessage(ex);
            }
            return response;
        }
        #endregion


    }
}
