using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace Cyrivel.Sync.Helpers
{
    /// <summary>
    /// Packs a sync reply as gzip-compressed JSON text, and unpacks it on the other side. Both the
    /// remote and the local (edge) site use it, so the two sides read each other's payloads.
    /// </summary>
    public static class CompressionHelper
    {
        public static byte[] CompressJson(object obj)
        {
            string json = JsonConvert.SerializeObject(obj);
            byte[] raw = Encoding.UTF8.GetBytes(json);

            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                {
                    gzip.Write(raw, 0, raw.Length);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Same packing as CompressJson, written so it can also be called on the reply itself
        /// (reply.GzipCompress()).
        /// </summary>
        public static byte[] GzipCompress(this object obj)
        {
            return CompressJson(obj);
        }

        public static T DecompressJson<T>(byte[] data)
        {
            using (MemoryStream input = new MemoryStream(data))
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
            {
                string json = reader.ReadToEnd();
                return JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}
