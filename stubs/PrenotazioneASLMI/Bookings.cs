// Stand-in for the regional booking clients (PrenotazioneASLMI.dll, Authentication.OnBoarding.dll), shared by
// both stand-in libraries: instead of the booking service, a local store (a JSON file) keeps the bookings
// received, gives each an id and a report (a PDF made from the booking), lists them and applies deletions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Bookings
{
    /// <summary>Answer of the insert.</summary>
    public class InsertResult
    {
        public string Esito { get; set; }
        public string Id { get; set; }
        public string Messaggio { get; set; }
        public byte[] Referto { get; set; }
    }

    /// <summary>Answer of the delete.</summary>
    public class DeleteResult
    {
        public string Esito { get; set; }
        public string Messaggio { get; set; }
    }

    /// <summary>One booking held by the service.</summary>
    public class Booking
    {
        public string Id { get; set; }
        public string Account { get; set; }
        public string Risposta { get; set; }
        public string Telefono { get; set; }
        public string CodiceFiscaleMedico { get; set; }
        public string CodiceFiscalePaziente { get; set; }
        public string Data { get; set; }
        public string DataRegistrazione { get; set; }
        public string Esito { get; set; }
        public string DataOra { get; set; }
        public string Email { get; set; }
        public string CodiceAccertamento { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>
    /// What the clients do against the store (env PRENOTAZIONI_STORE, else a JSON file named after the
    /// library beside it).
    /// </summary>
    public abstract class BookingClientBase
    {
        protected string Username;
        protected string Password;

        private string StoreFile
        {
            get
            {
                return Environment.GetEnvironmentVariable("PRENOTAZIONI_STORE")
                    ?? Path.ChangeExtension(GetType().Assembly.Location, ".json");
            }
        }

        private List<Booking> Load()
        {
            return File.Exists(StoreFile) ? JsonConvert.DeserializeObject<List<Booking>>(File.ReadAllText(StoreFile)) ?? new List<Booking>() : new List<Booking>();
        }

        private void Save(List<Booking> bookings)
        {
            File.WriteAllText(StoreFile, JsonConvert.SerializeObject(bookings, Formatting.Indented));
        }

        /// <summary>Reason the service refuses the calls; null when the client may call.</summary>
        protected virtual string Refusal()
        {
            return string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password) ? "Unauthorized: credenziali mancanti" : null;
        }

        private static DateTime Day(string text, string format)
        {
            DateTime day;
            return DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out day) ? day : DateTime.MinValue;
        }

        /// <summary>The doctor's bookings with a date (dd/MM/yyyy) from dateFrom to dateTo (yyyy-MM-dd), deleted ones left out.</summary>
        public List<Dictionary<string, string>> jNo7Z1sIhC(string dateFrom, string dateTo, string codiceFiscaleUtente, string codiceFiscaleMedico)
        {
            string refusal = Refusal();
            if (refusal != null)
                throw new InvalidOperationException(refusal);
            DateTime from = Day(dateFrom, "yyyy-MM-dd"), to = Day(dateTo, "yyyy-MM-dd");
            return Load()
                .Where(b => !b.Deleted && b.CodiceFiscaleMedico == codiceFiscaleMedico && Day(b.Data, "dd/MM/yyyy") >= from && Day(b.Data, "dd/MM/yyyy") <= to)
                .Select(b => new Dictionary<string, string>
                {
                    { "Id", b.Id },
                    { "DataSomministrazione", b.Data },
                    // The service is sent no names, only the tax code.
                    { "Cognome", "" },
                    { "Nome", "" },
                    { "CodiceFiscale", b.CodiceFiscalePaziente },
                    { "Telefono", b.Telefono },
                    { "NomeCommerciale", b.Risposta },
                })
                .ToList();
        }

        /// <summary>
        /// Books the answer. Refused without login ("401"), with a patient tax code that is not 16
        /// letters and digits ("400"), or when the same exam of the patient is already booked ("409").
        /// </summary>
        public InsertResult CYy7599LTt53jIM0Ik1(string risposta, string telefono, string codiceFiscaleUtente, string codiceFiscaleMedico, string codiceFiscalePaziente,
            string data, string dataRegistrazione, string esito, string dataOra, string email, string codiceAccertamento)
        {
            string refusal = Refusal();
            if (refusal != null)
                return new InsertResult { Esito = "401", Messaggio = refusal };
            if (codiceFiscalePaziente == null || codiceFiscalePaziente.Length != 16 || !codiceFiscalePaziente.All(char.IsLetterOrDigit))
                return new InsertResult { Esito = "400", Messaggio = "Bad Request: codice fiscale non valido " + codiceFiscalePaziente };
            List<Booking> bookings = Load();
            Booking booked = bookings.FirstOrDefault(b => !b.Deleted && b.CodiceFiscaleMedico == codiceFiscaleMedico && b.CodiceFiscalePaziente == codiceFiscalePaziente
                                                          && b.CodiceAccertamento == codiceAccertamento && b.DataRegistrazione == dataRegistrazione);
            if (booked != null)
                return new InsertResult { Esito = "409", Messaggio = "Conflict: già prenotato con " + booked.Id };
            Booking booking = new Booking
            {
                Id = "PR" + (bookings.Count + 1).ToString("D6"),
                Account = Username,
                Risposta = risposta,
                Telefono = telefono,
                CodiceFiscaleMedico = codiceFiscaleMedico,
                CodiceFiscalePaziente = codiceFiscalePaziente,
                Data = data,
                DataRegistrazione = dataRegistrazione,
                Esito = esito,
                DataOra = dataOra,
                Email = email,
                CodiceAccertamento = codiceAccertamento,
            };
            bookings.Add(booking);
            Save(bookings);
            return new InsertResult { Esito = "OK", Id = booking.Id, Messaggio = "", Referto = Report(booking) };
        }

        /// <summary>Cancels the doctor's booking of the patient; "404" when there is none to cancel.</summary>
        public DeleteResult pEU7RPWjPs1i2fLNbbh(string id, string codiceFiscaleUtente, string codiceFiscaleMedico, string codiceFiscalePaziente)
        {
            string refusal = Refusal();
            if (refusal != null)
                return new DeleteResult { Esito = "401", Messaggio = refusal };
            List<Booking> bookings = Load();
            Booking booking = bookings.FirstOrDefault(b => !b.Deleted && b.Id == id && b.CodiceFiscaleMedico == codiceFiscaleMedico && b.CodiceFiscalePaziente == codiceFiscalePaziente);
            if (booking == null)
                return new DeleteResult { Esito = "404", Messaggio = "NOT FOUND" };
            booking.Deleted = true;
            Save(bookings);
            return new DeleteResult { Esito = "OK", Messaggio = "" };
        }

        /// <summary>A one-page PDF with the booking's data.</summary>
        private static byte[] Report(Booking b)
        {
            string[] lines =
            {
                "Prenotazione " + b.Id,
                "Paziente: " + b.CodiceFiscalePaziente,
                "Medico: " + b.CodiceFiscaleMedico,
                "Accertamento: " + b.CodiceAccertamento + " del " + b.DataRegistrazione,
                "Data: " + b.Data + "  " + b.DataOra,
                "Vaccinazione: " + b.Risposta + " - " + b.Esito,
            };
            return StandIns.SimplePdf.FromLines(lines);
        }
    }
}
