namespace RanolazinaExtractor
{
    /// <summary>What the service lists: services, therapy plans or protocols.</summary>
    public enum ProtocolFilter
    {
        prestazioni,
        piani_terapeutici,
        protocolli
    }
}
