/*
 * Both enums are numbered by position from zero, so Daily=0 and Year=5.
 */
namespace JsonDataClass.Standard
{
    public enum AnalyticProcessType
    {
        Daily,Monthly,Yearly,
        Day,
        Month,
        Year
    }

    public enum StagingType
    {
        Default,Receiving, Issuance,Picking
    }
}
