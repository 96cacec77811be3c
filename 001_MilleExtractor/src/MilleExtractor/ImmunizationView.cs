/*
 * Holds the values for one immunization row as a plain mutable object: display images, text
 * fields, two flags and references to a Vaccino and an IPaziente. Every property is a bare get/set
 * over its backing field, with no validation, defaults or change notification. Any value, null
 * included, is accepted and kept until it is overwritten.
 */
using Beans;
using System.Drawing;

namespace MilleExtractor
{
    public partial class ImmunizationView
    {
        /// <summary>
        /// StatoVaccino (an enStati) and the string Stato are stored separately, so setting one
        /// leaves the other unchanged.
        /// </summary>
        private enStati statoVaccino;
        #region "Properties"
        public enStati StatoVaccino { get => statoVaccino; set => statoVaccino = value; }
        #endregion

        /// <summary>
        /// The Image properties keep the reference they are given, and this class neither copies
        /// nor disposes the images.
        /// </summary>
        private Image statoImg;
        #region "Properties"
        public Image StatoImg { get => statoImg; set => statoImg = value; }
        #endregion

        private Image dettaglio;
        #region "Properties"
        public Image Dettaglio { get => dettaglio; set => dettaglio = value; }
        #endregion

        private string nome;
        #region "Properties"
        public string Nome { get => nome; set => nome = value; }
        #endregion

        /// <summary>
        /// DataVaccino is kept as text, so no date parsing or formatting happens here and the
        /// caller decides the format.
        /// </summary>
        private string dataVaccino;
        #region "Properties"
        public string DataVaccino { get => dataVaccino; set => dataVaccino = value; }
        #endregion

        private string codiceFiscale;
        #region "Properties"
        public string CodiceFiscale { get => codiceFiscale; set => codiceFiscale = value; }
        #endregion

        private string nomeVaccino;
        #region "Properties"
        public string NomeVaccino { get => nomeVaccino; set => nomeVaccino = value; }
        #endregion

        private string dato;
        #region "Properties"
        public string Dato { get => dato; set => dato = value; }
        #endregion

        private Image pdfImage;
        #region "Properties"
        public Image PdfImage { get => pdfImage; set => pdfImage = value; }
        #endregion

        private Image infoImage;
        #region "Properties"
        public Image InfoImage { get => infoImage; set => infoImage = value; }
        #endregion

        private Image xmlImage;
        #region "Properties"
        public Image XmlImage { get => xmlImage; set => xmlImage = value; }
        #endregion

        /// <summary>
        /// Id and PatientId are plain strings with no link to Paziente, and nothing here keeps them
        /// consistent.
        /// </summary>
        private string id;
        #region "Properties"
        public string Id { get => id; set => id = value; }
        #endregion

        private string stato;
        #region "Properties"
        public string Stato { get => stato; set => stato = value; }
        #endregion

        private string patientId;
        #region "Properties"
        public string PatientId { get => patientId; set => patientId = value; }
        #endregion

        /// <summary>
        /// DaInviare and InErrore default to false on a new instance.
        /// </summary>
        private bool daInviare;
        #region "Properties"
        public bool DaInviare { get => daInviare; set => daInviare = value; }
        #endregion

        private string bundleUrl;
        #region "Properties"
        public string BundleUrl { get => bundleUrl; set => bundleUrl = value; }
        #endregion

        private Image elimina;
        #region "Properties"
        public Image Elimina { get => elimina; set => elimina = value; }
        #endregion

        /// <summary>
        /// InErrore and Errore are independent: setting Errore does not set InErrore, and clearing
        /// one does not clear the other.
        /// </summary>
        private bool inErrore;
        #region "Properties"
        public bool InErrore { get => inErrore; set => inErrore = value; }
        #endregion

        private string errore;
        #region "Properties"
        public string Errore { get => errore; set => errore = value; }
        #endregion

        private Vaccino vaccino;
        #region "Properties"
        public Vaccino Vaccino { get => vaccino; set => vaccino = value; }
        #endregion

        private IPaziente paziente;
        #region "Properties"
        public IPaziente Paziente { get => paziente; set => paziente = value; }
        #endregion
    }
}
