/*
 * Holder for ten untyped object fields covering modules, actions, price types, printers,
 * templates, sync, admins and user data, so their shape is not fixed by this type.
 */
namespace JsonDataClass
{
    public class JsonIncomingModule
    {
        public object Actions { get; set; }
        public object Modules { get; set; }
        public object PriceTypes { get; set; }
        public object Printers { get; set; }
        public object PrintTemplates { get; set; }
        public object Sync { get; set; }
        public object SystemAdmins { get; set; }
        public object UserActions { get; set; }
        public object UserExts { get; set; }
        public object UserGroups { get; set; }
    }
}
