/*
 * Holds one string property and does no compression or encoding of its own.
 */
namespace Cyrivel.Sync.Model
{
    public class JsonTransmitModel
    {
        public string CompressedBase64Str { get; set; }
    }
}
