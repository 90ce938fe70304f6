namespace JsonDataClass.stk.JsonBody
{
    public class TransferNoteData
    {
    }
}
