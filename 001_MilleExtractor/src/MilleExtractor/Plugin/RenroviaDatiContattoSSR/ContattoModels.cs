/*
 * Defines the bodies exchanged with a contact-data service: ContattoRequest carries
 * codice_fiscale, tessera_sanitaria, mobile, email, validato, the two owner objects and
 * codice_fiscale_medico; ContattoResponse returns an id and esito; ContattoError describes a
 * failure. Newtonsoft.Json maps properties by their exact names by default, so these lower-case
 * snake_case names are the JSON keys, and renaming one changes the payload.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using RestSharp;
using Newtonsoft.Json;
using RestSharp.Authenticators;
namespace MilleExtractor.Plugin.RenroviaDatiContattoSSR
{
    /// <summary>
    /// Wraps a single id so that, nested in a request, it serializes as an object with one id
    /// member instead of a bare string; ProprietarioEmail has the same shape.
    /// </summary>
    public class ProprietarioCellulare
    {
        private string _id;
        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

    }
    public class ProprietarioEmail
    {
        private string _id;
        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

    }
    public class ContattoRequest
    {
        private string _codice_fiscale;
        private string _tessera_sanitaria;
        private string _mobile;
        private string _email;
        /// <summary>
        /// validato is a string, not a bool, so whatever text the caller puts here goes out
        /// unchanged; under Newtonsoft's default settings a null value is still written as a JSON
        /// null.
        /// </summary>
        private string _validato;
        private ProprietarioCellulare _proprietario_cellulare;
        private ProprietarioEmail _proprietario_email;
        private string _codice_fiscale_medico;

        public string codice_fiscale
        {
            get { return _codice_fiscale; }
            set { _codice_fiscale = value; }
        }
        public string tessera_sanitaria
        {
            get { return _tessera_sanitaria; }
            set { _tessera_sanitaria = value; }
        }
        public string mobile
        {
            get { return _mobile; }
            set { _mobile = value; }
        }
        public string email
        {
            get { return _email; }
            set { _email = value; }
        }
        public string validato
        {
            get { return _validato; }
            set { _validato = value; }
        }
        public ProprietarioCellulare proprietario_cellulare
        {
            get { return _proprietario_cellulare; }
            set { _proprietario_cellulare = value; }
        }
        public ProprietarioEmail proprietario_email
        {
            get { return _proprietario_email; }
            set { _proprietario_email = value; }
        }
        public string codice_fiscale_medico
        {
            get { return _codice_fiscale_medico; }
            set { _codice_fiscale_medico = value; }
        }

    }
    /// <summary>
    /// Both members are strings; a key missing from the reply leaves its property null after
    /// deserialization.
    /// </summary>
    public class ContattoResponse
    {
        private string _id;
        private string _esito;
        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string esito
        {
            get { return _esito; }
            set { _esito = value; }
        }

    }
    /// <summary>
    /// Shaped like a problem-details body; status is an int, so if the reply omits it
    /// deserialization leaves 0, which readers should not take as a real HTTP status.
    /// </summary>
    public class ContattoError
    {
        private string _type;
        private string _title;
        private int _status;
        private string _detail;
        private string _instance;

        public string type
        {
            get { return _type; }
            set { _type = value; }
        }
        public string title
        {
            get { return _title; }
            set { _title = value; }
        }
        public int status
        {
            get { return _status; }
            set { _status = value; }
        }
        public string detail
        {
            get { return _detail; }
            set { _detail = value; }
        }
        public string instance
        {
            get { return _instance; }
            set { _instance = value; }
        }
    }
}
