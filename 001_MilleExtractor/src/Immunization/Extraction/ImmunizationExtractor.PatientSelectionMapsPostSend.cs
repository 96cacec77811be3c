/*
 * Handles three steps of the immunization extractor: confirming a patient picked in the results
 * grid, turning a vaccine's route and injection site into pairs of text values, and a follow-up
 * after sending. ConfirmPatientSelection asks a yes/no question. On yes, it stores the patient's
 * IdMw on the form, relabels a radio button and starts an extraction through btnEstrai_Click.
 * PostSend handles the case where no defaultSite is set and some gathered immunizations carry
 * error text. It asks the user for a site, converts it through SiteCodeMap into defaultSite, and
 * reruns the form through btnOk_Click. The two static map methods test values in a fixed order and
 * return the first matching pair.
 */
using System;
using MilleExtractor;
using Beans;
using Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using Newtonsoft.Json.Converters;

namespace Immunization.Extraction
{
    partial class ImmunizationExtractor : IExtractor
    {
        private void ConfirmPatientSelection()
        {
            // Assumes at least one grid cell is selected, and takes the row of the first selected
            // cell, whichever column it is in.
            var rowIndex = extractorForm.resultsGrid.SelectedCells[0].RowIndex;
            // The grid rows must be bound to ImmunizationView objects, or this cast throws.
            var selected = (ImmunizationView)extractorForm.resultsGrid.Rows[rowIndex].DataBoundItem;
            // The prompt interleaves the patient's surname and name with decoded text pieces; the
            // last argument pair gives the caption and Yes/No buttons.
            var answer = TopMostMessageBox.Show(StringResources.StringDecoder.GetText(-301933021 ^ 1367082212 ^ -1082329643)
                                                    + selected.Paziente.Cognome + StringResources.StringDecoder.GetText(-301933021 ^ 1367082212 ^ -1082340489)
                                                    + selected.Paziente.Nome + StringResources.StringDecoder.GetText(-1450788476 >> 3 ^ -181340056),
                                                    StringResources.StringDecoder.GetText(1069989234 ^ 1069978156),
                                                    MessageBoxButtons.YesNo);
            // Answering No leaves the form and the selected patient untouched.
            if(answer == DialogResult.Yes)
            {
                // The stored IdMw is what limits the following extraction to this one patient.
                extractorForm.SelectedPatient = selected.Paziente.IdMw;
                extractorForm.radioButton2.Checked = true;
                // The label shows surname, a decoded separator, then name.
                extractorForm.radioButton2.Text = selected.Paziente.Cognome + StringResources.StringDecoder.GetText(108194514 ^ 108198754)
                                            + selected.Paziente.Nome;
                // The extraction handler is invoked directly with null sender and event arguments
                // rather than through a button click.
                extractorForm.btnEstrai_Click(null, null);
            }
        }
        #region StaticMethod
    
        /// <summary>
        /// Compares ViaDiSomministrazione with ordinal, case-sensitive string equality against
        /// decoded constants in order. The first match returns its pair, and any unmatched value
        /// gets the final fallback pair.
        /// </summary>
        static Tuple<String,String> MapAdministrationRoute (Vaccino vaccino)
        {
            string route = vaccino.ViaDiSomministrazione;
            if(route == StringResources.StringDecoder.GetText(-1715055053 ^ 1186948035 ^ -545711458))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-440946334 ^ -440951092),StringResources.StringDecoder.GetText(-2013121487 ^ -2013127801));
            }
            if(route == StringResources.StringDecoder.GetText(-713839751 ^ -713849841))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-240787815 << 2 ^ -963160654),StringResources.StringDecoder.GetText(1615266745 ^ -2012212199 ^ -396937090));
            }
            if(route == StringResources.StringDecoder.GetText(-268778304 >> 4 ^ -16809166))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-848466762 << 1 ^ -1696926058),StringResources.StringDecoder.GetText(-2069061909 ^ -2069057815));
            }
            if(route == StringResources.StringDecoder.GetText(-1377312812 << 6 ^ 2046286470))
            {
                return unchecked(new Tuple<string, string>(StringResources.StringDecoder.GetText(-(-1690996967) ^ 1691001081),StringResources.StringDecoder.GetText(41300812 - 127308084 ^ -86011330)));
            }
            // Two different route values share one result pair here.
            if(route == StringResources.StringDecoder.GetText(-1243387684 ^ 1752658274 ^ -577489360) || route == StringResources.StringDecoder.GetText(-665832344 ^ -665838648))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-2013121487 ^ -2013133819),StringResources.StringDecoder.GetText(550250446 ^ 550246386));
            }
            // Fallback pair for every route not matched above.
            return new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(-1987798044 + 1576459346) ^ -411347048),StringResources.StringDecoder.GetText(-2008100727 ^ -2008088769));
        }
        /// <summary>
        /// Tries SitoInoculo against seven decoded values first, then CodiceVaccino against three.
        /// A site match therefore always wins over a vaccine-code match. With no match at all, the
        /// result is a pair of empty strings.
        /// </summary>
        private static Tuple<String,String> MapInjectionSite(Vaccino vaccino)
        {
            string site = vaccino.SitoInoculo;
            if(site == StringResources.StringDecoder.GetText(1774406310 ^ 1774418676))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-713839751 ^ -713849641),StringResources.StringDecoder.GetText(-1036671920 ^ -1036675886));
            }
            if(site == StringResources.StringDecoder.GetText(~-1194919076 ^ 1194931449))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-414577081 >> 2 ^ -103633813),StringResources.StringDecoder.GetText(-1172961957 ^ -1172949517));
            }
            if(site == StringResources.StringDecoder.GetText(-414577081 >> 2 ^ -103631885))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-848466762 << 1 ^ -1696926022),StringResources.StringDecoder.GetText(-1896151945 ^ -1896139587));
            }
            if(site == StringResources.StringDecoder.GetText(unchecked(-565624928 + -826803644) ^ -1392440946))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(1296118472 << 4 ^ -736944994),StringResources.StringDecoder.GetText(unchecked(590123762 - -145425536) ^ 735553120));
            }
            if(site == StringResources.StringDecoder.GetText(-903325803 ^ -903321625))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-191236605 ^ -191248841),StringResources.StringDecoder.GetText(2086403107 << 6 ^ 385825174));
            }
            if(site == StringResources.StringDecoder.GetText(-243987029 ^ -243974703))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(108194514 ^ 108190634),StringResources.StringDecoder.GetText(458708231 >> 2 ^ 114681283));
            }
            if(site == StringResources.StringDecoder.GetText(-414577081 >> 2 ^ -103633871))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(1282741219 ^ 1282744931),StringResources.StringDecoder.GetText(-240787815 << 2 ^ -963163418));
            }
            // Reached only when the site matched none of the values above, so the vaccine code
            // alone chooses the pair.
            if(vaccino.CodiceVaccino == StringResources.StringDecoder.GetText(-1450788476 >> 3 ^ -181344584))
            {
                
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(518443752 >> 6 ^ 8107185),StringResources.StringDecoder.GetText(-268778304 >> 4 ^ -16802588));
                
            }
            if(vaccino.CodiceVaccino == StringResources.StringDecoder.GetText(-848466762 << 1 ^ -1696929540))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(-1377312812 << 6 ^ 2046286510),StringResources.StringDecoder.GetText(-2069061909 ^ -2069057943));

            }
            if(vaccino.CodiceVaccino == StringResources.StringDecoder.GetText(1359944587 - 1537204376 ^ -177271957))
            {
                return new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(1507196819 + 1490477269) ^ -1297297466),StringResources.StringDecoder.GetText(-2013121487 ^ -2013133645));
                

            }
            // Empty strings mark that neither site nor vaccine code was recognised.
            return new Tuple<String,String>("","");
        }
        public enRetrieveType GetRetrieveType()
        {
            // Declares single-patient retrieval, which fits ConfirmPatientSelection choosing
            // exactly one patient before extracting.
            return enRetrieveType.OnlySinglePAtient;
        }
        public void PostSend(bool sended)
        {
            // Exceptions raised anywhere in this block are caught and discarded, so PostSend
            // always returns normally.
            try
            {
                // Requiring an empty defaultSite means the site dialog appears only until a site
                // has been chosen once.
                if (immunizations != null && immunizations.Count > 0 && string.IsNullOrEmpty(defaultSite))
                {
                    // HasErrorText decides which immunizations count as failed; only a non-empty
                    // result triggers the dialog.
                    var withErrors = immunizations.FindAll(HasErrorText);

                    if (withErrors.Count > 0)
                    {
                        // Raising and activating the form, then pumping pending messages, lets the
                        // centred dialog open over the extractor window.
                        extractorForm.BringToFront();
                        extractorForm.Activate();
                        Application.DoEvents();
                        frmInoculo frm = new frmInoculo();
                        frm.StartPosition = FormStartPosition.CenterParent;
                        frm.ShowDialog();
                        frm.Dispose();
                        // A null or empty choice is treated as a cancel, and nothing is rerun.
                        if (!string.IsNullOrEmpty(frm.sitoInoculo))
                        {
                            // The user's choice is a key into SiteCodeMap, and the mapped code
                            // becomes the default site.
                            defaultSite = SiteCodeMap[frm.sitoInoculo];
                            // Reruns the send with defaultSite now set, so the guard above skips
                            // the dialog on the next PostSend.
                            extractorForm.btnOk_Click(null, null);
                        }
                    }
                }
            }
            catch (Exception)
            {


            }
            
        }
        #endregion
        
    }
}
