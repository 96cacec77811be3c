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

        private string _dataInizioValidita;

        public string dataInizioValidita
        {
            // The getter parses the stored text on every read, so a null value throws
            // ArgumentNullException and any text not matching the pattern throws FormatException.
            // The reformat only happens on get; the setter keeps the raw timestamp. FFFFFF accepts
            // zero to six fraction digits, so "2024-03-05 14:30:00" and "2024-03-05
            // 14:30:00.123456" both parse.
            get { return DateTime.ParseExact(_dataInizioValidita, "yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture).ToShortDateString(); }
            // A serializer that reads properties back gets the short date, not the value it set.
            set { _dataInizioValidita = value; }
        }

        private string _dataFineValidita;

        public string dataFineValidita
        {
            // Same rules as the start date. The output follows the current culture's short date
            // pattern, so it differs between machines.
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
    }

    public class ElencoResponse
    {
        private string _protocolloTransazione;

        public string protocolloTransazione
        {
            get { return _protocolloTransazione; }
            set { _protocolloTransazione = value; }
        }

        private string _timestamp;

        public string timestamp
        {
            get { return _timestamp; }
            set { _timestamp = value; }
        }

        private List<ListaProtocolli> _listaProtocolli;

        public List<ListaProtocolli> listaProtocolli
        {
            get { return _listaProtocolli; }
            set { _listaProtocolli = value; }
        }
    }
}
