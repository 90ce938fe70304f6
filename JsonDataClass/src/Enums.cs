/*
 * Two nested enums under Enums.Transactions, each with a single member, so PickedToStaging and
 * Post both have the value 0.
 */
namespace JsonDataClass
{
    public static class Enums
    {
        public static class Transactions
        {
            public enum PickingAndPackingStatus
            {
                PickedToStaging
            }

            public enum UpdateStep
            {
                Post
            }
        }
    }
}
