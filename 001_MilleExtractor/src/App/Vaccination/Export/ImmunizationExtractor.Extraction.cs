using System;
using System.Linq;
using MilleExtractor;
using MilleExtractor.DataExtractors;

namespace App.Vaccination.Export
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Loads the doses given between the two days (both needed; only the day counts) of the
        /// selected patient, or with none the user's, lists them and shows their totals.
        /// </summary>
        public void ExtractAndShowData(DateTime? dataDa, DateTime? dataA)
        {
            dataContext = new VacciniExtractor();
            dataContext.FindIdentities(extractorForm.SelectedPatient, currentUser, dataDa.Value.Date, dataA.Value.Date);
            LoadImmunizations(dataContext);
            extractorForm.ResultsBindingSource.DataSource = immunizationViews;
            extractorForm.ResultsBindingSource.ResetBindings(false);
            extractorForm.lblTotali.Text = string.Format("Totali: {0} - Da inviare: {1} - Inviati: {2}", immunizationViews.Count, immunizationViews.Count(x => x.DaInviare), immunizationViews.Count(x => !x.DaInviare));
        }
    }
}
