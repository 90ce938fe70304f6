namespace JsonDataClass
{
    public class TokenResponse
    {
        public string AccessToken { get; set; }
    }
}
