namespace ProtocolModels
{
    /// <summary>
    /// Which of a patient's diabetic-aid plans the service lists: all, the active ones or the
    /// expired ones.
    /// </summary>
    public enum ProtocolFilter
    {
        ATTIVI,
        TUTTI,
        SCADUTI
    }
}
