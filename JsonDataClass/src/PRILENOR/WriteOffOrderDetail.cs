/*
 * EPC and serial pair naming one written-off item.
 */
namespace JsonDataClass.PRILENOR
{
    public class WriteOffOrderDetail
    {
        public string EPC { get; set; }
        public string Serial { get; set; }
    }
}
