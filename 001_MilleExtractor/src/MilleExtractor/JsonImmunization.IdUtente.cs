namespace MilleExtractor
{
    public partial class JsonImmunization
    {
        private int idUtente;
        #region "Properties"
        /// <summary>
        /// The host user the entry was sent by; the export window matches its history entries on it.
        /// </summary>
        public int IdUtente { get => idUtente; set => idUtente = value; }
        #endregion
    }
}
