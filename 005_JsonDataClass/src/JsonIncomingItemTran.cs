namespace JsonDataClass
{
    public class JsonIncomingItemTran
    {
        public string ItemTrans { get; set; }
    }
}
