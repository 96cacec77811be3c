namespace MilleExtractor
{
    /// <summary>
    /// Texts of the windows' dialogs.
    /// </summary>
    public static class ConfigurationManager
    {
        /// <summary>
        /// Deleting a protocol: the reason prompt, its caption, the message after the delete and
        /// the confirmation ({0} protocol, {1} authorization, {2} reason).
        /// </summary>
        public static readonly string[] messageErrorsDelete =
        {
            "Inserire il motivo dell'eliminazione",
            "Elimina protocollo",
            "Il protocollo è stato eliminato",
            "Sei sicuro di eliminare il protocollo: {0} ({1}) con il motivo: {2}?"
        };
    }
}
