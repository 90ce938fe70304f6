namespace Cyrivel.Data.Model
{
    /// <summary>
    /// Field type of an a_custom_field_detail row (its FieldType column).
    /// </summary>
    public enum CustomFieldDetailType
    {
        TextField = 1
    }
}
