namespace VaccinationExtraction
{
    /// <summary>A screening enrolment of the doctor's patient, as the regional service lists it.</summary>
    public class Scheda
    {
        public string idAssistito { get; set; }

        /// <summary>The patient's name, filled from the host database.</summary>
        public string nome { get; set; }
    }

    /// <summary>Request of an enrolment or refusal receipt.</summary>
    public class RicevutaRequest
    {
        public string idAssistito { get; set; }
        public string idProgramma { get; set; }
        public string cfUtente { get; set; }
        public string idSchedaScreening { get; set; }
        public string ruolo { get; set; }
    }

    /// <summary>The receipt service's answer: the PDF as base64.</summary>
    public class ResponseInvio
    {
        public string pdf { get; set; }
    }
}
