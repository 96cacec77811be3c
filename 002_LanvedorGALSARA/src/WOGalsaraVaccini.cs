namespace WOGalsaraVaccini
{
    /// <summary>
    /// A new vaccination for the regional registry (RegistrazioneVaccinazione/InserisciVaccinazione).
    /// Every value is sent as text, flags as "True"/"False" and dates as yyyy-MM-ddTHH:mm:ss.
    /// </summary>
    public class VaccinazioneInserimento
    {
        public string ADomicilio { get; set; }
        public string CodiceAic { get; set; }
        public string CodiceAssociazione { get; set; }
        public string CodiceCondizioneRischio { get; set; }
        public string CodiceCondizioneSanitaria { get; set; }
        public string CodiceFiscalePaziente { get; set; }
        public string CodiceIstatComuneEffettuazione { get; set; }
        public string CodiceLotto { get; set; }
        public string CodiceNomeCommerciale { get; set; }
        public string CodiceSitoInoculazione { get; set; }
        public string CodiceStruttura { get; set; }
        public string CodiceUnitaErogatrice { get; set; }
        public string CodiceUsl { get; set; }
        public string CodiceViaSomministrazione { get; set; }
        public string DataEffettuazione { get; set; }
        public string DataPrimoTamponePositivoCovid { get; set; }
        public string DataScadenzaLotto { get; set; }
        public string Gravidanza { get; set; }
        public string InfezionePregressaCovid { get; set; }
        public string TipoErogatore { get; set; }
        public string TipoPagamento { get; set; }
        public string Importo { get; set; }
        public string CodiceResponsabile { get; set; }
        public string CodiceVaccinatore { get; set; }
    }

    /// <summary>
    /// A change to a vaccination the registry already holds (RegistrazioneVaccinazione/ModificaVaccinazione);
    /// the date and municipality of the dose cannot be changed.
    /// </summary>
    public class VaccinazioneModifica
    {
        public string IdAssociazione { get; set; }
        public string ADomicilio { get; set; }
        public string CodiceCondizioneRischio { get; set; }
        public string CodiceCondizioneSanitaria { get; set; }
        public string CodiceFiscalePaziente { get; set; }
        public string CodiceLotto { get; set; }
        public string CodiceNomeCommerciale { get; set; }
        public string CodiceSitoInoculazione { get; set; }
        public string CodiceUnitaErogatrice { get; set; }
        public string CodiceViaSomministrazione { get; set; }
        public string DataPrimoTamponePositivoCovid { get; set; }
        public string DataScadenzaLotto { get; set; }
        public string Gravidanza { get; set; }
        public string InfezionePregressaCovid { get; set; }
    }

    /// <summary>The deletion of one registry vaccination (RegistrazioneVaccinazione/EliminaVaccinazione).</summary>
    public class VaccinazioneElimina
    {
        public string CodiceFiscalePaziente { get; set; }
        public string CodiceUnitaErogatrice { get; set; }
        public string IdAssociazione { get; set; }
    }

    /// <summary>
    /// The registry's reply: Success and Message report the outcome, IdAssociazione is the id of an
    /// inserted vaccination and Certificato the COVID certificate (Base64).
    /// </summary>
    public class VaccinazioneResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string IdAssociazione { get; set; }
        public string Certificato { get; set; }
    }
}
