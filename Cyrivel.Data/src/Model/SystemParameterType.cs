namespace Cyrivel.Data.Model
{
    /// <summary>
    /// Value type of an a_system_parameter row (its Type column): which value column holds the setting.
    /// </summary>
    public enum SystemParameterType
    {
        StringType = 2,
        BooleanType = 3,
        DateTimeType = 4
    }
}
