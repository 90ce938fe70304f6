namespace JsonDataClass
{
    public class JsonIncomingItemTran
    {
        public object ItemTrans { get; set; }
    }
}
