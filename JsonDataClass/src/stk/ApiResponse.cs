namespace JsonDataClass.stk
{
    /// <summary>
    /// Envelope of the retail platform's answers: the payload sits under "data".
    /// </summary>
    public class ApiResponse<T>
    {
        public bool Ok { get; set; }
        public string Status { get; set; }
        public T Data { get; set; }
    }
}
