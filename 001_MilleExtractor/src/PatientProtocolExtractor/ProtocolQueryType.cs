namespace PatientProtocolExtractor
{
    /// <summary>
    /// Which protocols the service lists: active now, active in the last two weeks, or active in
    /// the chosen date range.
    /// </summary>
    public enum ProtocolQueryType
    {
        Current,
        LastTwoWeeks,
        DateRange
    }
}
