/*
 * Saves one assistant exchange for a user in a warehouse: the question asked and the SQL text
 * returned for it, both stored as strings.
 */
namespace Cyrivel.Data.Model
{
    public class a_assistant_conversation
    {
        public long AssistantConversationId { get; set; }
        public int WarehouseId { get; set; }
        public int UserId { get; set; }
        public string Question { get; set; }
        public string ResponseSql { get; set; }
    
        public virtual a_user a_user { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
