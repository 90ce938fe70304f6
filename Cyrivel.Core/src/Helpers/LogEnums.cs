namespace Cyrivel.Core.Helpers
{
    /// <summary>
    /// Titles of API log entries; the name goes into the log's operation column.
    /// </summary>
    public enum LogTitleType
    {
        ApiInbound,
        ApiAccess
    }

    /// <summary>
    /// Kind of information an entry records; the name goes into the log's operation column.
    /// </summary>
    public enum LogInfoType
    {
        Create
    }

    /// <summary>
    /// Kind of message logged; callers pass the value, cast to int, in place of a company id.
    /// </summary>
    public enum LogMessageType
    {
        Error = 1,
        IncomingHttpRequest = 2
    }

    /// <summary>
    /// Application modules; the name goes into the log's operation column.
    /// </summary>
    public enum AppModules
    {
        Data,
        Receiving
    }

    /// <summary>
    /// Stages in the life of a serial; the name goes into a record's Operation.
    /// </summary>
    public enum LifeCycleName
    {
        Disposal
    }
}
