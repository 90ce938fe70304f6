namespace JsonDataClass.Mongo
{
    public class ReaderModel
    {
        public int BufferTime { get; set; }
        public string Model { get; set; }
    }
}
