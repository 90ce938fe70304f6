/*
 * Generic envelope that puts a payload of any type T under a single Response property.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixResponseJson<T>
    {
        public T Response { get; set; }
    }
}
