/*
 * EPC and serial pair, the same two fields as WriteOffOrderDetail.
 */
namespace JsonDataClass.PRILENOR
{
    public class DisposalOrderDetail
    {
        public string EPC { get; set; }
        public string Serial { get; set; }
    }
}
