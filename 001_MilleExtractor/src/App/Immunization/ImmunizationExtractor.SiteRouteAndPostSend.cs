/*
 * Lets the user confirm one patient from the results grid and start extraction for that patient
 * alone. Maps a vaccine's administration route and inoculation site to pairs of strings through
 * chains of exact string comparisons. Reports that only single-patient retrieval is supported.
 * After a send, asks the user for a default injection site if unsent immunizations remain and none
 * is set, then re-runs the OK handler with that default.
 */
using System;
using System.Windows.Forms;
using Utility;
using Beans;
using MilleBridge;
using App.Immunization;

using Newtonsoft.Json;
using RestSharp;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Linq;

namespace App.Immunization
{
    internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {


        /// <summary>
        /// 
        /// qui viene chiamato il caso di recupero per idmw singolo
        /// 
        /// </summary>
        
        void ExtractSelectedPatient()
        {
            // Uses the row of the first selected cell, so at least one cell must be selected or
            // the indexer throws.
            int rowIndex = extractorForm.resultsGrid.SelectedCells[0].RowIndex;
            // The row must be bound to an ImmunizationView, otherwise the cast throws
            // InvalidCastException.
            MilleExtractor.ImmunizationView view = (MilleExtractor.ImmunizationView)extractorForm.resultsGrid.Rows[rowIndex].DataBoundItem;
            // The prompt is built from the patient's surname and name between decoded text
            // fragments, and the code below runs only if the user answers Yes.
            if (TopMostMessageBox.Show(StringResources.StringDecoder.GetText(733476156 + -811958510 ^ -78488740) + (view.Paziente).Cognome + StringResources.StringDecoder.GetText(-449916207 ^ -645818748 ^ 1018123749) + (view.Paziente).Nome + StringResources.StringDecoder.GetText(-1603184488 ^ -1603176512), StringResources.StringDecoder.GetText(1874045711 - 1509116340 ^ 364924421), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                // Records the patient's IdMw as the selected patient before the extraction handler
                // runs, so extraction is limited to this patient.
                extractorForm.SelectedPatient = (view.Paziente).IdMw;
                extractorForm.radioButton2.Checked = true;
                // Labels the single-patient radio button with the surname, a separator and the
                // name.
                extractorForm.radioButton2.Text = (view.Paziente).Cognome + StringResources.StringDecoder.GetText(-566839692 ^ -566843452) + (view.Paziente).Nome;
                // Calls the extraction button handler directly with null sender and event args
                // instead of raising a click event.
                extractorForm.btnEstrai_Click(null, null);
            }
        }

        /// <summary>
        /// Compares ViaDiSomministrazione against each decoded value with case-sensitive string
        /// equality and returns the two strings of the first match. The fifth branch accepts either
        /// of two inputs. Any other value, including null, returns the default pair from the final
        /// branch rather than empty strings.
        /// </summary>
        private static Tuple<string, string> GetAdministrationRoute(Beans.Vaccino vaccine)
        {
            string route = vaccine.ViaDiSomministrazione;
            if (route == StringResources.StringDecoder.GetText(-696657086 ^ -696650708))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(580331266 << 6 ^ -1513492690), StringResources.StringDecoder.GetText(916371590 ^ 916363056));
            }
            else if (route == StringResources.StringDecoder.GetText(unchecked(563496963 + 1941682983) ^ -1789776804))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(16505531 - 1481217963) ^ -1464701754), StringResources.StringDecoder.GetText(~2011954514 ^ -2011943565));
            }
            else if (route == StringResources.StringDecoder.GetText(unchecked(1798684269 - 1290779822) ^ 507915969))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(1417232629 ^ 1417244431), StringResources.StringDecoder.GetText(181108754 ^ 181121040));
            }
            else if (route == StringResources.StringDecoder.GetText(unchecked(1359944587 - 1537204376) ^ -177269387))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(~203105575 ^ -203101498), StringResources.StringDecoder.GetText(-2008100727 ^ -2008096593));
            }
            else if (route == StringResources.StringDecoder.GetText(unchecked(-(135048538)) ^ -135037656) || route == StringResources.StringDecoder.GetText(1281937071 ^ 1281941775))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-2039775095 ^ -2039762755), StringResources.StringDecoder.GetText(unchecked(-(-1431574082)) ^ 1431578238));
            }
            else
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-2012770518 ^ -2012766076), StringResources.StringDecoder.GetText(458708231 >> 2 ^ 114686711));
            }
        }
     

        /// <summary>
        /// Checks SitoInoculo against seven site values first, so a matching site always wins over
        /// the vaccine code. If no site matches, it tries three vaccine codes. If nothing matches,
        /// it returns a pair of empty strings.
        /// </summary>
        private static Tuple<string, string> GetInoculationSiteInfo(Beans.Vaccino vaccine)
        {
            String site = vaccine.SitoInoculo;
            
            if (site == StringResources.StringDecoder.GetText(-2081370564 ^ -2081358226))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-1243387684 ^ 1752658274 ^ -577489392), StringResources.StringDecoder.GetText(108194514 ^ 108190288));

            }
            else if (site == StringResources.StringDecoder.GetText(unchecked(-(1784481665)) ^ -1784494043))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-950076429 ^ -950086647), StringResources.StringDecoder.GetText(unchecked(1359944587 - 1537204376) ^ -177272229));

            }
            else if (site == StringResources.StringDecoder.GetText(679675482 ^ 679687736))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(1550022866 ^ 1550014212), StringResources.StringDecoder.GetText(-294024932 ^ -294012458));

            }
            else if (site == StringResources.StringDecoder.GetText(108194514 ^ 108190392))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(1103725019 ^ 1103737285), StringResources.StringDecoder.GetText(-225839388 ^ -225851402));

            }
            else if (site == StringResources.StringDecoder.GetText(-759667596 ^ -759671802))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-903325803 ^ -903321695), StringResources.StringDecoder.GetText(unchecked(-(-1690996967)) ^ 1691001265));

            }
            else if (site == StringResources.StringDecoder.GetText(1550022866 ^ 1550010536))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(169754595 ^ 169741979), StringResources.StringDecoder.GetText(169754595 ^ 169742177));

            }
            else if (site == StringResources.StringDecoder.GetText(-60836364 ^ -1252009448 ^ 1224753228))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(563496963 + 1941682983) ^ -1789775190), StringResources.StringDecoder.GetText(1494719385 ^ 1494723355));

            }

            // Reached only when SitoInoculo matched none of the seven site values, for example
            // when it is null or empty.
            if (vaccine.CodiceVaccino == StringResources.StringDecoder.GetText(2049035959 ^ 2049048383))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-2008100727 ^ -2008088717), StringResources.StringDecoder.GetText(-294024932 ^ -294012492));
            }
            else if (vaccine.CodiceVaccino == StringResources.StringDecoder.GetText(1026082460 ^ 1026094860))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-759667596 ^ -759673894), StringResources.StringDecoder.GetText(unchecked(-(1784481665)) ^ -1784493827));

            }
            else if (vaccine.CodiceVaccino == StringResources.StringDecoder.GetText(-2039775095 ^ -2039762671))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(1281937071 ^ 1281941761), StringResources.StringDecoder.GetText(-713839751 ^ -713843717));
            }
            else
            {
                // Callers get empty strings, not null, when neither the site nor the code is
                // recognised.
                return new Tuple<string, string>("", "");
            }
        }

        /// <summary>
        /// Returns a fixed value, so this extractor always declares single-patient retrieval.
        /// </summary>
        public MilleExtractor.enRetrieveType GetRetrieveType()
        {
            return MilleExtractor.enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(bool errors)
        {
            try
            {
                // Prompts only when there are views to check and no default injection site has
                // been chosen yet.
                if (immunizationViews != null && immunizationViews.Count > 0 && string.IsNullOrEmpty(defaultInjectionSite))
                {
                    // Creates the unsent-view predicate on first use and caches it in
                    // EventHandlers.UnsentPredicate, then counts the views it accepts. The dialog
                    // opens only if at least one is still unsent.
                    if (immunizationViews.FindAll(EventHandlers.UnsentPredicate ?? (EventHandlers.UnsentPredicate = new Predicate<MilleExtractor.ImmunizationView>(EventHandlers.Instance.IsUnsent))).Count > 0)
                    {
                        // Brings the extractor form forward and processes pending window messages
                        // before the modal site dialog opens.
                        extractorForm.BringToFront();
                        extractorForm.Activate();
                        Application.DoEvents();
                        MilleExtractor.frmInoculo siteForm = new MilleExtractor.frmInoculo();
                        siteForm.StartPosition = FormStartPosition.CenterParent;
                        siteForm.ShowDialog();
                        siteForm.Dispose();
                        // A null or empty choice, for example when the dialog was closed without
                        // selecting, leaves the default unset and does nothing more.
                        if (!string.IsNullOrEmpty(siteForm.sitoInoculo))
                        {
                            // Translates the chosen site through SiteLookup. If that throws, the
                            // empty catch below ends PostSend without re-running OK. Once the
                            // lookup gives a non-empty value, later PostSend calls no longer
                            // prompt.
                            defaultInjectionSite = SiteLookup[siteForm.sitoInoculo];
                            // Re-runs the OK handler with null arguments so the remaining
                            // immunizations are processed with the new default site.
                            extractorForm.btnOk_Click(null, null);

                        }

                    }
                }

            }
            catch (Exception)
            {

            }
        }
    }
}
