// Stand-in for the patients' portal client library (PortalePazientiArmadioWeb.dll): the two client types
// ResultExtractor invokes, working on a local store (a JSON file) instead of the portal. It keeps the
// reviews it receives, gives each a request id and a PDF made from the exam it was sent, lists them and
// applies deletions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Eu.Dedalus.MilleCommons.Utility;
using Newtonsoft.Json;

namespace SYyoCHMF69JC4V5zqDC
{
    /// <summary>Answer of DoReviewInsert.</summary>
    public class ReviewInsertResult
    {
        public string Status { get; set; }
        public string REQUEST_ID { get; set; }
        public byte[] Document { get; set; }
        public string Error { get; set; }
    }

    /// <summary>Answer of DeleteReview.</summary>
    public class ReviewDeleteResult
    {
        public string Status { get; set; }
        public string Error { get; set; }
    }

    /// <summary>One review held by the portal.</summary>
    public class Review
    {
        public string RequestId { get; set; }
        public string Account { get; set; }
        public string Esito { get; set; }
        public string NRequest { get; set; }
        public string CodiceFiscaleMedico { get; set; }
        public string CodiceFiscalePaziente { get; set; }
        public string Data { get; set; }
        public string DataRegistrazione { get; set; }
        public string Contatto { get; set; }
        public string DataOra { get; set; }
        public string Email { get; set; }
        public string CodiceAccertamento { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>The portal's store: a JSON file (env ARMADIOWEB_STORE, else beside this library).</summary>
    public static class PortalStore
    {
        public static string FileName
        {
            get
            {
                return Environment.GetEnvironmentVariable("ARMADIOWEB_STORE")
                    ?? Path.Combine(Path.GetDirectoryName(typeof(PortalStore).Assembly.Location), "PortalePazientiArmadioWeb.json");
            }
        }

        public static List<Review> Load()
        {
            return File.Exists(FileName) ? JsonConvert.DeserializeObject<List<Review>>(File.ReadAllText(FileName)) ?? new List<Review>() : new List<Review>();
        }

        public static void Save(List<Review> reviews)
        {
            File.WriteAllText(FileName, JsonConvert.SerializeObject(reviews, Formatting.Indented));
        }
    }

    /// <summary>What both client types do once logged in.</summary>
    public abstract partial class PortalClientBase
    {
        protected string Username;
        protected string Password;

        /// <summary>Reason the portal refuses the calls; null when the client may call.</summary>
        protected virtual string Refusal()
        {
            return string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password) ? "Login non eseguito: utente o password mancanti" : null;
        }

        /// <summary>The doctor's reviews with an exam date (yyyyMMdd) from dateFrom to dateTo, deleted ones left out.</summary>
        public List<Dictionary<string, string>> DoPatientListFromToWithData(string dateFrom, string dateTo, string codiceFiscaleUtente, string codiceFiscaleMedico)
        {
            string refusal = Refusal();
            if (refusal != null)
                throw new InvalidOperationException(refusal);
            return PortalStore.Load()
                .Where(r => !r.Deleted && r.CodiceFiscaleMedico == codiceFiscaleMedico
                            && string.CompareOrdinal(r.Data, dateFrom) >= 0 && string.CompareOrdinal(r.Data, dateTo) <= 0)
                .Select(r => new Dictionary<string, string>
                {
                    { "DATA", r.Data },
                    // The portal is sent no names, only the tax code.
                    { "COGNOME", "" },
                    { "NOME", "" },
                    { "CODICE_FISCALE", r.CodiceFiscalePaziente },
                    { "NREQUEST", r.NRequest },
                    { "RISULTATO_MW", r.Esito },
                    { "REQUEST_ID", r.RequestId },
                })
                .ToList();
        }

        /// <summary>
        /// Publishes a review. Refused (Status KO) without login or with a patient tax code that is not
        /// 16 letters and digits; an exam of the patient already published is answered with that status.
        /// </summary>
        public ReviewInsertResult DoReviewInsert(string esito, string nRequest, string codiceFiscaleUtente, string codiceFiscaleMedico,
            string codiceFiscalePaziente, string data, string dataRegistrazione, string contatto, string dataOra, string email, string codiceAccertamento)
        {
            string refusal = Refusal();
            if (refusal != null)
                return new ReviewInsertResult { Status = "KO", Error = refusal };
            if (codiceFiscalePaziente == null || codiceFiscalePaziente.Length != 16 || !codiceFiscalePaziente.All(char.IsLetterOrDigit))
                return new ReviewInsertResult { Status = "KO", Error = "Codice fiscale paziente non valido: " + codiceFiscalePaziente };
            List<Review> reviews = PortalStore.Load();
            Review active = reviews.FirstOrDefault(r => !r.Deleted && r.CodiceFiscaleMedico == codiceFiscaleMedico && r.CodiceFiscalePaziente == codiceFiscalePaziente
                                                        && r.CodiceAccertamento == codiceAccertamento && r.DataRegistrazione == dataRegistrazione);
            if (active != null)
                return new ReviewInsertResult { Status = "Review Active and Published", Error = active.RequestId };
            Review review = new Review
            {
                RequestId = "AW" + (reviews.Count + 1).ToString("D6"),
                Account = Username,
                Esito = esito,
                NRequest = nRequest,
                CodiceFiscaleMedico = codiceFiscaleMedico,
                CodiceFiscalePaziente = codiceFiscalePaziente,
                Data = data,
                DataRegistrazione = dataRegistrazione,
                Contatto = contatto,
                DataOra = dataOra,
                Email = email,
                CodiceAccertamento = codiceAccertamento,
            };
            reviews.Add(review);
            PortalStore.Save(reviews);
            return new ReviewInsertResult { Status = "OK", REQUEST_ID = review.RequestId, Document = Pdf.Make(review) };
        }

        /// <summary>Withdraws the doctor's review of the patient.</summary>
        public ReviewDeleteResult DeleteReview(string requestId, string codiceFiscaleUtente, string codiceFiscaleMedico, string codiceFiscalePaziente)
        {
            string refusal = Refusal();
            if (refusal != null)
                return new ReviewDeleteResult { Status = "KO", Error = refusal };
            List<Review> reviews = PortalStore.Load();
            Review review = reviews.FirstOrDefault(r => r.RequestId == requestId && r.CodiceFiscaleMedico == codiceFiscaleMedico && r.CodiceFiscalePaziente == codiceFiscalePaziente);
            if (review == null)
                return new ReviewDeleteResult { Status = "NOT_FOUND", Error = "Review " + requestId + " not found" };
            if (review.Deleted)
                return new ReviewDeleteResult { Status = "ALREADY_DELETED", Error = "Review " + requestId + " already deleted" };
            review.Deleted = true;
            PortalStore.Save(reviews);
            return new ReviewDeleteResult { Status = "OK", Error = "" };
        }
    }

    /// <summary>The client that logs in with user and password.</summary>
    public class q7toxadtjAiOfs72oqq : PortalClientBase
    {
        public void do7UZzgFfr(string username, string password)
        {
            Username = username;
            Password = password;
        }
    }

    /// <summary>
    /// The REST client: user and password with the signing PIN and the proxy. Without a PIN the calls
    /// fail with the host's invalid-PIN error.
    /// </summary>
    public class puiEyHfPCSIU5P5fivW : PortalClientBase
    {
        public string Pincode { get; set; }
        public WebProxy Proxy { get; set; }

        public void do7UZzgFfr(string username, string password, string pincode, WebProxy proxy)
        {
            Username = username;
            Password = password;
            Pincode = pincode;
            Proxy = proxy;
        }

        protected override string Refusal()
        {
            if (string.IsNullOrEmpty(Pincode))
                throw new MefException(MefErrorType.HsmPinCodeNotValid_15A, "PIN non valido");
            return base.Refusal();
        }
    }

    /// <summary>A one-page PDF with the review's data.</summary>
    internal static class Pdf
    {
        public static byte[] Make(Review r)
        {
            string[] lines =
            {
                "Esito accertamento " + r.RequestId,
                "Paziente: " + r.CodiceFiscalePaziente,
                "Medico: " + r.CodiceFiscaleMedico,
                "Accertamento: " + r.CodiceAccertamento + " del " + r.DataRegistrazione,
                "Data: " + r.Data + "  " + r.DataOra,
                "Risultato: " + (r.Esito == "0" ? "fuori norma" : "nei limiti"),
            };
            return StandIns.SimplePdf.FromLines(lines);
        }
    }
}
