/*
 * Holds one patient's contact data for display and sending: identity, email and mobile with their
 * owners, birth date, status in both enum and text form, row icons, send and error flags, the
 * patient object and up to five related people. It is a plain property bag with an empty
 * constructor, so every value comes from whoever fills it and nothing is checked or derived.
 */
using System;
using System.Drawing;

namespace MilleExtractor
{
    public class ContactsView
    {
        /// <summary>
        /// Padre, Madre, Tutore, Tutore2 and CareGiver are separate references that stay null
        /// unless assigned, so readers must handle any of them being missing.
        /// </summary>
        private Beans.IdMwPatient _padre;
        private Beans.IdMwPatient _madre;
        private Beans.IdMwPatient _tutore;
        private Beans.IdMwPatient _tutore2;
        private Beans.IdMwPatient _caregiver;
        /// <summary>
        /// Backs StatoContatto, while the property named Stato reads _statoString; the enum and the
        /// string are unrelated fields, so updating one leaves the other stale unless both are set.
        /// </summary>
        private enStati _stato;
        private Image _statoImg;
        private Image _dettaglio;
        private string _nome;
        private string _codiceFiscale;
        /// <summary>
        /// Each contact value has a paired owner string: ProprietarioEmail and
        /// ProprietarioCellulare are set separately from Email and Cellulare, and nothing keeps
        /// them in step.
        /// </summary>
        private string _email;
        private string _proprietarioEmail;
        private string _cellulare;
        private string _proprietarioCellulare;
        /// <summary>
        /// A non-nullable DateTime: until assigned it reads DateTime.MinValue, which callers cannot
        /// tell apart from a real date with that value.
        /// </summary>
        private DateTime _dataNascita;
        private string _id;
        private string _statoString;
        private string _patientId;
        /// <summary>
        /// Exposed as PdfImage, InfoImage and XmlImage; the property names differ from the field
        /// names, so code elsewhere refers to the property names.
        /// </summary>
        private Image _pdf;
        private Image _info;
        private Image _xml;
        private bool _daInviare;
        private Image _elimina;
        private bool _inErrore;
        private string _errore;
        private Beans.IPaziente _paziente;
        /// <summary>
        /// Sets nothing, so every field keeps its type default: Id, PatientId and Nome are null and
        /// both flags are false until filled.
        /// </summary>
        public ContactsView()
        {
        }
        public enStati StatoContatto
        {
            get { return _stato; }
            set { _stato = value; }
        }
        public Image StatoImg
        {
            get { return _statoImg; }
            set { _statoImg = value; }
        }
        public Image Dettaglio
        {
            get { return _dettaglio; }
            set { _dettaglio = value; }
        }
        public string Nome
        {
            get { return _nome; }
            set { _nome = value; }
        }
        public string CodiceFiscale
        {
            get { return _codiceFiscale; }
            set { _codiceFiscale = value; }
        }
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }
        public string ProprietarioEmail
        {
            get { return _proprietarioEmail; }
            set { _proprietarioEmail = value; }
        }
        public string Cellulare
        {
            get { return _cellulare; }
            set { _cellulare = value; }
        }
        public string ProprietarioCellulare
        {
            get { return _proprietarioCellulare; }
            set { _proprietarioCellulare = value; }
        }
        public DateTime DataNascita
        {
            get { return _dataNascita; }
            set { _dataNascita = value; }
        }
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }
        public string Stato
        {
            get { return _statoString; }
            set { _statoString = value; }
        }
        public string PatientId
        {
            get { return _patientId; }
            set { _patientId = value; }
        }
        public Image PdfImage
        {
            get { return _pdf; }
            set { _pdf = value; }
        }
        public Image InfoImage
        {
            get { return _info; }
            set { _info = value; }
        }
        public Image XmlImage
        {
            get { return _xml; }
            set { _xml = value; }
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

        public Beans.IPaziente Paziente
        {
            get { return _paziente; }
            set { _paziente = value; }
        }

        public Beans.IdMwPatient Padre
        {
            get { return _padre; }
            set { _padre = value; }
        }

        public Beans.IdMwPatient Madre
        {
            get { return _madre; }
            set { _madre = value; }
        }

        public Beans.IdMwPatient Tutore
        {
            get { return _tutore; }
            set { _tutore = value; }
        }

        public Beans.IdMwPatient Tutore2
        {
            get { return _tutore2; }
            set { _tutore2 = value; }
        }

        public Beans.IdMwPatient CareGiver
        {
            get { return _caregiver; }
            set { _caregiver = value; }
        }

    }
}
