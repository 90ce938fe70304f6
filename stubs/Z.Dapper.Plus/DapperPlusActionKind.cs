// Stand-in for the Z.Dapper.Plus package, written for this project: only what the project's code calls.
namespace Z.Dapper.Plus
{
    /// <summary>
    /// The kind of action an AfterAction callback is told about. Insert, Update, Merge and Delete are the
    /// kinds the actions report; the other names are the spellings some callers compare with, each equal
    /// to the kind its name means (an insert, or a merge that inserts or updates).
    /// </summary>
    public enum DapperPlusActionKind
    {
        Insert = 1,
        Update = 2,
        Delete = 3,
        Merge = 4,

        BulkInsert = Insert,
        BulkInserted = Insert,
        Create = Insert,
        BulkMerge = Merge,
        Upsert = Merge,
        InsertOrUpdate = Merge,
        InsertOrIgnored = Merge,
    }
}
