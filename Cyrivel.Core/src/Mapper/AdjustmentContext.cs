using Cyrivel.Data.Model;
using Z.Dapper.Plus;

namespace Cyrivel.Core.Mapper
{
    /// <summary>
    /// Maps adjustments and their serials for Dapper Plus bulk saves, using the connection of a new
    /// CyrivelDataEntities instance.
    /// </summary>
    public class AdjustmentContext : DapperPlusContext
    {
        public AdjustmentContext() : base(new CyrivelDataEntities().Database.Connection)
        {
            // AdjustmentId is the key, and the navigation collection is ignored so only scalar
            // columns are written.
            base.Entity<Cyrivel.Data.Model.a_adjustment>().Table("a_adjustment").Key(x => x.AdjustmentId) // PK
                .Ignore(x => x.a_adjustment_serial);         // Ignore collections/objects
            // The table name "a_adjusment_serial" is used as spelled; the serial id is an identity
            // column filled by the database on insert.
            base.Entity<Cyrivel.Data.Model.a_adjustment_serial>().Table("a_adjusment_serial").Identity(x => x.AdjustmentSerialId) // PK
                .Ignore(x => x.a_adjustment_serial_image);         // Ignore collections/objects
        }
    }
}
