/*
 * Holds a deserialized JSON response for a list of protocols: ElencoResponse carries a transaction
 * identifier, a timestamp and a list of ListaProtocolli entries, each a flat set of string
 * properties over private backing fields. Every setter stores its value unchanged, and most
 * getters return it as is; only the two validity-date getters transform on read, parsing the
 * stored text and returning a short date whose layout depends on the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MilleExtractor
{
    // Definizione delle classi per mappare la risposta JSON
    public class ListaProtocolli
    {
        private string _numProtocollo;

        public string numProtocollo
        {
            get { return _numProtocollo; }
            set { _numProtocollo = value; }
        }

        /// <summary>
        /// Keeps the raw text exactly as assigned, because the setter does no validation; a
        /// malformed value is only detected when the getter runs.
        /// </summary>
        private string _dataInizioValidita;

        public string dataInizioValidita
        {
            // Parses the stored text on every read with the invariant culture, expecting
            // year-month-day, a 24-hour time and up to six optional fraction digits, then formats
            // only the date part with the current culture's short pattern. The time is dropped. A
            // null field throws ArgumentNullException and any other layout throws FormatException.
            // Assigning the returned short date back to the property makes the next read throw, so
            // only the raw form may be set.
            get { return DateTime.ParseExact(_dataInizioValidita, "yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture).ToShortDateString(); }
            set { _dataInizioValidita = value; }
        }

        private string _dataFineValidita;

        public string dataFineValidita
        {
            // Applies the same parse-and-shorten rule as dataInizioValidita, with the same
            // exceptions for null or differently laid out text.
            get { return DateTime.ParseExact(_dataFineValidita, "yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture).ToShortDateString(); }
            set { _dataFineValidita = value; }
        }

        private string _argomento;

        public string argomento
        {
            get { return _argomento; }
            set { _argomento = value; }
        }

        private string _stato;

        public string stato
        {
            get { return _stato; }
            set { _stato = value; }
        }

        private string _nomeProtocollo;

        public string nomeProtocollo
        {
            get { return _nomeProtocollo; }
            set { _nomeProtocollo = value; }
        }

        private string _numeroProtocollo;

        public string numeroProtocollo
        {
            get { return _numeroProtocollo; }
            set { _numeroProtocollo = value; }
        }

        private string _iccpInterno;

        public string iccpInterno
        {
            get { return _iccpInterno; }
            set { _iccpInterno = value; }
        }

        private string _rsArzCausale;

        public string rsArzCausale
        {
            get { return _rsArzCausale; }
            set { _rsArzCausale = value; }
        }

        private string _codiceAziendaAppartenenza;

        public string codiceAziendaAppartenenza
        {
            get { return _codiceAziendaAppartenenza; }
            set { _codiceAziendaAppartenenza = value; }
        }

        private string _tipologiaAusilioPaziente;

        public string tipologiaAusilioPaziente
        {
            get { return _tipologiaAusilioPaziente; }
            set { _tipologiaAusilioPaziente = value; }
        }

        private string _autorizzatoDa;

        public string autorizzatoDa
        {
            get { return _autorizzatoDa; }
            set { _autorizzatoDa = value; }
        }

        private string _autorizzatoCon;

        public string autorizzatoCon
        {
            get { return _autorizzatoCon; }
            set { _autorizzatoCon = value; }
        }

        private string _testo;

        public string testo
        {
            get { return _testo; }
            set { _testo = value; }
        }

        private string _numeroPerPaziente;

        public string numeroPerPaziente
        {
            get { return _numeroPerPaziente; }
            set { _numeroPerPaziente = value; }
        }

        private string _protocolloAIC;

        public string protocolloAIC
        {
            get { return _protocolloAIC; }
            set { _protocolloAIC = value; }
        }

        private string _codiceFiscaleReferente;

        public string codiceFiscaleReferente
        {
            get { return _codiceFiscaleReferente; }
            set { _codiceFiscaleReferente = value; }
        }
    }

    /// <summary>
    /// Root object of the response; it exposes its values without any conversion.
    /// </summary>
    public class ElencoResponse
    {
        private string _protocolloTransazione;

        public string protocolloTransazione
        {
            get { return _protocolloTransazione; }
            set { _protocolloTransazione = value; }
        }

        private string _timestamp;

        /// <summary>
        /// Returned as the raw string, unlike the validity dates of each entry, which are
        /// reformatted when read.
        /// </summary>
        public string timestamp
        {
            get { return _timestamp; }
            set { _timestamp = value; }
        }

        private List<ListaProtocolli> _listaProtocolli;

        /// <summary>
        /// Stays null until a list is assigned, so callers must check it before iterating.
        /// </summary>
        public List<ListaProtocolli> listaProtocolli
        {
            get { return _listaProtocolli; }
            set { _listaProtocolli = value; }
        }
    }
}
