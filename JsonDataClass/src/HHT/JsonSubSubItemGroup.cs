namespace JsonDataClass.HHT
{
    /// <summary>
    /// Empty class declaring no members, so it carries no data of its own.
    /// </summary>
    public class JsonSubSubItemGroup
    {
    }
}
