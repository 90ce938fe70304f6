namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Envelope that an edge site uploads for its Mongo item serials. The upload endpoint only
    /// decodes it and reads none of its contents, so it carries the envelope fields alone.
    /// </summary>
    public class JsonSyncItemSerialMongo
    {
        public JsonSyncItemSerialMongo()
        {
        }

        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
