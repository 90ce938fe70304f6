using Cyrivel.Data.Model;

namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Stores requests taken by an edge (non-master) server in a_local_pending_data, so the sync can
    /// replay them on the master later (SyncSuccess stays false until then).
    /// </summary>
    public class LocalDataHelper
    {
        public static void SaveLocalData(a_local_pending_data data)
        {
            // The sync dates are not null in the table; a row not synced yet carries its submit date.
            if (data.FirstSyncDate == default)
                data.FirstSyncDate = data.SubmitDate;
            if (data.LastSyncDate == default)
                data.LastSyncDate = data.SubmitDate;

            using (var db = new CyrivelDataEntities())
            {
                db.a_local_pending_data.Add(data);
                db.SaveChanges();
            }
        }
    }
}
