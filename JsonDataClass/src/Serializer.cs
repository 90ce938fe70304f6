using System;
using System.Text;
using Newtonsoft.Json;

namespace JsonDataClass
{
    /// <summary>
    /// Turns a received byte payload back into an object of the given type. The payload is read
    /// as UTF-8 JSON text.
    /// </summary>
    public static class Serializer
    {
        public static object ByteArrayToObject(byte[] data, Type type)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(data), type);
        }
    }
}
