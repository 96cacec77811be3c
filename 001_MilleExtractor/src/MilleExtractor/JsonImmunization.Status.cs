namespace MilleExtractor
{
    public partial class JsonImmunization
    {
        private string status;
        #region "Properties"
        /// <summary>
        /// The registry's state of the entry; the COVID-19 window leaves out of its deletions the
        /// entries in state "magazine_order".
        /// </summary>
        public string Status { get => status; set => status = value; }
        #endregion
    }
}
