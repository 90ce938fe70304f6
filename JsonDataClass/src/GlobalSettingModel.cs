namespace JsonDataClass
{
    public static class GlobalSettingModel
    {
        /// <summary>
        /// Reply texts shared by the receiving and user screens.
        /// </summary>
        public static class Message
        {
            public const string EMPTY_LIST = "The list is empty.";
            public const string RCV_SUCCESS = "Received successfully.";
            public const string USER_UPDATED = "User updated successfully.";
        }
    }
}
