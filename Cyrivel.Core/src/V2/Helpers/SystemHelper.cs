using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Reflection;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Builds the text of system log rows.
    /// </summary>
    public static class SystemHelper
    {
        /// <summary>
        /// The log text of one request: its transaction id, the caller's context (controller,
        /// action, user, client address, company) and the request itself, as JSON. Members of the
        /// request that can't be written as JSON (delegates, loops back to the request) are left out.
        /// </summary>
        public static string constructLog(string transactionId, LogHelper logger, object parameters)
        {
            return JsonConvert.SerializeObject(new
            {
                TransactionId = transactionId,
                logger.Controller,
                logger.Action,
                logger.Username,
                logger.ClientIP,
                logger.CompId,
                Parameters = parameters
            }, new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ContractResolver = new NoDelegatesResolver(),
                Error = (sender, args) => args.ErrorContext.Handled = true
            });
        }

        private class NoDelegatesResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                if (typeof(Delegate).IsAssignableFrom(property.PropertyType))
                    property.ShouldSerialize = _ => false;
                return property;
            }
        }

        /// <summary>A setting's text as a flag: "true" (any case) is true; anything else, or no value, is false.</summary>
        public static bool ToBool(this string value)
        {
            return bool.TryParse(value, out bool result) && result;
        }
    }
}
