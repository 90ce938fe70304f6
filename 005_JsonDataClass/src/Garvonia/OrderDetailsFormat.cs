namespace JsonDataClass.Garvonia
{
    public class OrderDetailsFormat
    {
        public string name { get; set; }
        public long ns_line_id { get; set; }
        public int qty { get; set; }
    }
}
