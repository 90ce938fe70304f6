namespace Cyrivel.Core.Development
{
    /// <summary>
    /// A space of the label-printing cloud: a named area of documents with its own policies
    /// (the policy classes sit next to BartenderCloud).
    /// </summary>
    public class Space
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public VersionContentSpacePolicy VersionContentPolicy { get; set; }
        public DeleteFilesOlderThanDaysCountSpacePolicy DeleteFilesOlderThanDaysCountPolicy { get; set; }

        public Space()
        {
        }

        /// <summary>A copy of another space; the policies are copied too, not shared.</summary>
        public Space(Space other)
        {
            Id = other.Id;
            Name = other.Name;
            if (other.VersionContentPolicy != null)
                VersionContentPolicy = new VersionContentSpacePolicy { EnabledForSpace = other.VersionContentPolicy.EnabledForSpace, Readonly = other.VersionContentPolicy.Readonly };
            if (other.DeleteFilesOlderThanDaysCountPolicy != null)
                DeleteFilesOlderThanDaysCountPolicy = new DeleteFilesOlderThanDaysCountSpacePolicy { EnabledForSpace = other.DeleteFilesOlderThanDaysCountPolicy.EnabledForSpace, Readonly = other.DeleteFilesOlderThanDaysCountPolicy.Readonly, DaysCount = other.DeleteFilesOlderThanDaysCountPolicy.DaysCount };
        }
    }
}
