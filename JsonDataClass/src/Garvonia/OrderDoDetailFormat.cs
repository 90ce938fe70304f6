namespace JsonDataClass.Garvonia
{
    /// <summary>
    /// Carries the same get, name and value trio as OrderDetailsFormat.
    /// </summary>
    public class OrderDoDetailFormat
    {
        public string get { get; set; }
        public string name { get; set; }
        public string value { get; set; }
    }
}
