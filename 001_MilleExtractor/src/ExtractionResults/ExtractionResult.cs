/*
 * Holds one extracted record's outcome as a mutable bag of get/set properties over private fields,
 * with no logic tying them together. It carries a status enum with its image and text, identity
 * and contact strings, result text, action icons, send and error flags, an untyped payload and a
 * linked patient object. Whoever fills it must keep related members consistent, since setting one
 * never updates another.
 */
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json;
using ExtractionResults;

namespace ExtractionResults
{
    /// <summary>
    /// No access modifier, so the class is internal to its assembly. A new instance starts with
    /// every reference null, both flags false and Stato at the enum value zero.
    /// </summary>
    class ExtractionResult
    {
        /// <summary>
        /// Stato, StatoImg and StatoDescrizione are stored separately; changing the status leaves
        /// the image and text as they were until a caller replaces them too.
        /// </summary>
        private MilleExtractor.enStati _stato;
        private Image _statoImg;
        private string _statoDescrizione;
        private string _nome;
        private string _data;
        private string _codiceFiscale;
        private string _telefono;
        private string _id;
        private string _idSecondario;
        private string _riferimento;
        private string _risultato;
        private Image _pdf;
        private Image _info;
        private Image _img;
        private bool _daInviare;
        private Image _elimina;
        /// <summary>
        /// InErrore and Errore are independent: a true flag does not require error text, and
        /// setting Errore does not raise the flag.
        /// </summary>
        private bool _inErrore;
        private string _errore;
        /// <summary>
        /// Typed as object, so readers must cast or type-check Dati to whatever concrete type the
        /// writer stored; a wrong cast fails at run time, not at compile time.
        /// </summary>
        private object _dati;
        private string _messaggio;
        private Beans.IPaziente _paziente;

        public MilleExtractor.enStati Stato
        {
            get { return _stato; }
            set { _stato = value; }
        }
        public Image StatoImg
        {
            get { return _statoImg; }
            set { _statoImg = value; }
        }
        public string StatoDescrizione
        {
            get { return _statoDescrizione; }
            set { _statoDescrizione = value; }
        }
        public string Nome
        {
            get { return _nome; }
            set { _nome = value; }
        }
        public string Data
        {
            get { return _data; }
            set { _data = value; }
        }
        public string CodiceFiscale
        {
            get { return _codiceFiscale; }
            set { _codiceFiscale = value; }
        }
        public string Telefono
        {
            get { return _telefono; }
            set { _telefono = value; }
        }
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }
        public string IdSecondario
        {
            get { return _idSecondario; }
            set { _idSecondario = value; }
        }
        public string Riferimento
        {
            get { return _riferimento; }
            set { _riferimento = value; }
        }
        public string Risultato
        {
            get { return _risultato; }
            set { _risultato = value; }
        }
        public Image pdf
        {
            get { return _pdf; }
            set { _pdf = value; }
        }
        public Image info
        {
            get { return _info; }
            set { _info = value; }
        }
        public Image img
        {
            get { return _img; }
            set { _img = value; }
        }
        public bool DaInviare
        {
            get { return _daInviare; }
            set { _daInviare = value; }
        }
        public Image Elimina
        {
            get { return _elimina; }
            set { _elimina = value; }
        }
        public bool InErrore
        {
            get { return _inErrore; }
            set { _inErrore = value; }
        }
        public string Errore
        {
            get { return _errore; }
            set { _errore = value; }
        }
        public object Dati
        {
            get { return _dati; }
            set { _dati = value; }
        }
        public string Messaggio
        {
            get { return _messaggio; }
            set { _messaggio = value; }
        }
        public Beans.IPaziente Paziente
        {
            get { return _paziente; }
            set { _paziente = value; }
        }
    }
}
