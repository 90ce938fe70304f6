namespace JsonDataClass.Standard
{
    public class JsonReservationListing
    {
        public string Message { get; set; }
        public string ReservationListing { get; set; }
        public bool Success { get; set; }
    }
}
