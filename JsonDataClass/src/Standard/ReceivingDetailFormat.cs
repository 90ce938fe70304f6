/*
 * Declares a class with no members, so an instance carries no data.
 */
namespace JsonDataClass.Standard
{
    public class ReceivingDetailFormat
    {
    }
}
