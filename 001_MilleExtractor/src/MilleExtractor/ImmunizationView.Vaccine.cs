namespace MilleExtractor
{
    public partial class ImmunizationView
    {
        private string idVaccino;
        #region "Properties"
        /// <summary>
        /// The host's id of the dose the row stands for, used to find the dose again when the row
        /// carries no Vaccino.
        /// </summary>
        public string IdVaccino { get => idVaccino; set => idVaccino = value; }
        #endregion

        private string codiceVaccino;
        #region "Properties"
        /// <summary>
        /// The code of the vaccine of the dose, used with IdVaccino to find the dose again.
        /// </summary>
        public string CodiceVaccino { get => codiceVaccino; set => codiceVaccino = value; }
        #endregion
    }
}
