namespace jmoXJob4A95FoCGCebw
{
    /// <summary>Which therapy plans the service lists: not expired, expired, or those of a period.</summary>
    public enum ProtocolQueryType
    {
        NonScaduti,
        Scaduti,
        Periodo
    }
}
