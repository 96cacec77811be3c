namespace App.Vaccination.Export
{
    /// <summary>
    /// The vaccine codes and defaults the export window names. The vaccine codes are those the
    /// regional vaccination window (MilleExtractor.TelbeliaImmunizations) lists for the same
    /// vaccines, in the same order. The prefixes and defaults below are named by no other file; their
    /// values are chosen here.
    /// </summary>
    internal static class Constants
    {
        public const string VaccinoInfluenza = "0005";

        public const string VaccinoPnemo = "001Q";
        public const string VaccinoPnemo7 = "001G";
        public const string VaccinoPnemo13 = "000Q";
        public const string VaccinoPnemo23 = "001H";
        public const string VaccinoPnemo15 = "PCV2";
        public const string VaccinoPnemo20 = "PCV";
        public const string VaccinoZosterNew00 = "002S";
        public const string VaccinoPnemo21 = "003S";

        public const string VaccinoCovidComirnaty = "CO01";
        public const string VaccinoCovidVaxzevria = "CO02";
        public const string VaccinoCovidSpikevax = "CO03";
        public const string VaccinoCovidNuvaxovid = "CO04";
        public const string VaccinoCovidVidprevtyn = "CO05";

        public const string VaccinoZoster = "AHZ0";

        /// <summary>Prefix of a risk category's sentinel value that names an influenza associated vaccine.</summary>
        public const string CatRischioInfluenza0 = "INF";

        /// <summary>Prefix of a risk category's sentinel value that names a pneumococcal associated vaccine.</summary>
        public const string CatRischioPnemoAss = "PNE";

        /// <summary>Risk category code used when the dose has none in CAT_RISCHIO.</summary>
        public const string CodCategoriaDefault = "0";

        /// <summary>Associated vaccine used when the sentinel value names none.</summary>
        public const string VaccinoAssociatoDefault = "";

        /// <summary>Id of the patient's JSON attachment that keeps the send history.</summary>
        public const string Vaccinazione = "VACCINAZIONE";
    }
}
