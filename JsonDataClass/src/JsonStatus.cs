/*
 * Holds a message string and an int status, which is zero when unset.
 */
namespace JsonDataClass
{
    public class JsonStatus<T>
    {
        public string message { get; set; }
        public int status { get; set; }
    }
}
