/*
 * Success flag and message together with a UserList of JsonUser entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Obrinor
{
    public class JsonUserListResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<JsonUser> UserList { get; set; }
    }
}
