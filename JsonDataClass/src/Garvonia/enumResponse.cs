/*
 * Two-value result code in which SUCCESSFUL is 0 and ERROR is 1.
 */
namespace JsonDataClass.Garvonia
{
    public enum enumResponse
    {
        SUCCESSFUL,
        ERROR
    }
}
