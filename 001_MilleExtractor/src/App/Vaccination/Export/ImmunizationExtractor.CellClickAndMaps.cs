/*
 * Handles clicks on the immunization results grid and supplies helpers that turn a vaccine's route
 * and site codes into pairs of display texts. A click in one of three recognised columns reads the
 * row of the first selected cell and either shows a vaccine summary, deletes the vaccination and
 * writes its extra details back through a VaccinoAdapter, or narrows extraction to one patient and
 * reruns it. CheckExistingRecord runs a query on its own connection built from the form's
 * connection parameters. The last members satisfy the IExtractor contract: single-patient
 * retrieval, an empty post-send step, and a constructor that creates the view list.
 */
using Beans;
using Beans.Interface;
using Utility;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Windows.Forms;

namespace App.Vaccination.Export
{
  internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
  {
    /// <summary>
    /// Only the column index is passed in, so each branch reads its row from SelectedCells[0]
    /// instead. The three column checks run in turn rather than as else-if, and they compare the
    /// lowercased column name against texts from StringResources.
    /// </summary>
    public void GridCellClick(int columnIndex)
    {
      if (extractorForm.resultsGrid.Columns[columnIndex].Name.ToLower() == StringResources.StringDecoder.GetText(-1784481665 ^ -1784499013))
      {
        int detailRowIndex = extractorForm.resultsGrid.SelectedCells[0].RowIndex;
        // Casting DataBoundItem assumes the grid is bound to ImmunizationView objects; any other
        // bound type throws here.
        MilleExtractor.ImmunizationView detailView = (MilleExtractor.ImmunizationView) extractorForm.resultsGrid.Rows[detailRowIndex].DataBoundItem;
        // When the online-only box is unchecked, the full Vaccino record is shown, including the
        // second element of the site and route mappings in upper case. Otherwise only NomeVaccino
        // and Dato are shown.
        if (!extractorForm.chkOnlyOnline.Checked)
        {
          TopMostMessageBox.Show(StringResources.StringDecoder.GetText(411959035 ^ 1105152292 ^ 1498610437) + detailView.Vaccino.Nome + StringResources.StringDecoder.GetText(1359944587 - 1537204376 ^ -177244669) + detailView.Vaccino.CodiceCodifa + StringResources.StringDecoder.GetText(unchecked(563496963 + 1941682983) ^ -1789768152) + detailView.Dato.ToUpper() + StringResources.StringDecoder.GetText(-(-1431574082) ^ 1431591694) + ImmunizationExtractor.GetInjectionSite(detailView.Vaccino).Item2.ToUpper() + StringResources.StringDecoder.GetText(-713839751 ^ -713824753) + ImmunizationExtractor.GetAdministrationRoute(detailView.Vaccino).Item2.ToUpper() + StringResources.StringDecoder.GetText(1783716308 + -1806736634 ^ -23023256), StringResources.StringDecoder.GetText(-440946334 ^ -440927022));
        }
        else
        {
          TopMostMessageBox.Show(StringResources.StringDecoder.GetText(-1303509447 >> 4 ^ -81482567) + detailView.NomeVaccino + StringResources.StringDecoder.GetText(-1456391170 ^ -1456392628) + detailView.Dato.ToUpper() + StringResources.StringDecoder.GetText(-1784481665 ^ -1784482355), StringResources.StringDecoder.GetText(1798684269 - 1290779822 ^ 507923471));
        }
      }
      // Deleting is offered only while the online-only box is checked.
      if (extractorForm.resultsGrid.Columns[columnIndex].Name.ToLower() == StringResources.StringDecoder.GetText(-1303509447 >> 4 ^ -81482273) && extractorForm.chkOnlyOnline.Checked)
      {
        int deleteRowIndex = extractorForm.resultsGrid.SelectedCells[0].RowIndex;
        MilleExtractor.ImmunizationView deleteView = (MilleExtractor.ImmunizationView) extractorForm.resultsGrid.Rows[deleteRowIndex].DataBoundItem;
        // A row without an Id leaves the whole method, so the third column check is never reached
        // for this click.
        if (string.IsNullOrEmpty(deleteView.Id))
          return;
        if (TopMostMessageBox.Show(StringResources.StringDecoder.GetText(580331266 << 6 ^ -1513517756) + deleteView.Id + StringResources.StringDecoder.GetText(1296118472 << 4 ^ -736951336), StringResources.StringDecoder.GetText(-2069061909 ^ -2069049119), MessageBoxButtons.YesNo) == DialogResult.Yes)
        {
          // The deletion runs before the extra details are written back, and only after the user
          // answers Yes.
          DeleteVaccination(deleteView);
          // Any exception from building the adapter or writing the details is discarded, so the
          // grid refresh below still runs.
          try
          {
            IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(extractorForm.ConnectionParams);
            // The reason is the part before the first '|' of the first MotivoVaccinazione entry.
            // For example, "A|B" gives "A", and an empty list gives "".
            string reason = deleteView.Vaccino.MotivoVaccinazione.Count > 0 ? deleteView.Vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
            string patientId = deleteView.Vaccino.IdPazienteMw.IdStr;
            string vaccineId = deleteView.Vaccino.Id;
            string injectionSite = deleteView.Vaccino.SitoInoculo;
            string administrationRoute = deleteView.Vaccino.ViaDiSomministrazione;
            // The comparison with true sends both false and null to the second text. The next line
            // chooses the same way for PercorsoVaccinale.
            string campaign = deleteView.Vaccino.CampagnaVaccinale == true ? StringResources.StringDecoder.GetText(-1559982737 ^ -1559973131) : StringResources.StringDecoder.GetText(1417232629 ^ 1417216005);
            string vaccinationPath = deleteView.Vaccino.PercorsoVaccinale == true ? StringResources.StringDecoder.GetText(1373966908 ^ 1373973926) : StringResources.StringDecoder.GetText(-76516385 ^ -76532945);
            // Oscurato is nullable, and GetValueOrDefault passes false when it has no value.
            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(patientId, vaccineId, injectionSite, administrationRoute, campaign, vaccinationPath, "", reason, deleteView.Vaccino.CodicePip, deleteView.Vaccino.CodiceIstatLuogoVaccinazione, deleteView.Vaccino.CodiceDistrettoLuogoVaccinazione, deleteView.Vaccino.Oscurato.GetValueOrDefault());
          }
          catch (Exception)
          {
          }
          extractorForm.resultsGrid.Refresh();
        }
      }
      if (extractorForm.resultsGrid.Columns[columnIndex].Name.ToLower() == StringResources.StringDecoder.GetText(-212670490 + 390110933 ^ 177457293))
      {
        int patientRowIndex = extractorForm.resultsGrid.SelectedCells[0].RowIndex;
        MilleExtractor.ImmunizationView patientView = (MilleExtractor.ImmunizationView) extractorForm.resultsGrid.Rows[patientRowIndex].DataBoundItem;
        // Asks Yes/No before switching extraction to this row's patient, naming the patient by
        // surname and first name.
        if (TopMostMessageBox.Show(StringResources.StringDecoder.GetText(-135048538 ^ -135037516) + ((IPazienteBase) patientView.Paziente).Cognome + StringResources.StringDecoder.GetText(-1548022260 ^ -1548017732) + ((IPazienteBase) patientView.Paziente).Nome + StringResources.StringDecoder.GetText(646971472 ^ 646983432), StringResources.StringDecoder.GetText(-1548022260 ^ -1548017326), MessageBoxButtons.YesNo) == DialogResult.Yes)
        {
          // Stores the patient's IdMw and checks radioButton2, whose label is then set to the
          // surname and name joined by a resource text. The extract button handler is then called
          // directly with null arguments to rerun extraction for that patient.
          extractorForm.SelectedPatient = ((IPazienteBase) patientView.Paziente).IdMw;
          extractorForm.radioButton2.Checked = true;
          extractorForm.radioButton2.Text = ((IPazienteBase) patientView.Paziente).Cognome + StringResources.StringDecoder.GetText(824046174 ^ 824042478) + ((IPazienteBase) patientView.Paziente).Nome;
          extractorForm.btnEstrai_Click(null, null);
        }
      }
    }

    /// <summary>
    /// The query is built by joining the patient's IdMw and the current user's IdMw between fixed
    /// texts. The loop reads every row and overwrites exists each time, so the last row decides. If
    /// no rows come back, the caller's exists value is returned unchanged.
    /// </summary>
    private bool CheckExistingRecord(MilleExtractor.ImmunizationView immunizationView, bool exists)
    {
      // MilleDbStorage is used here only for its ProviderFactory. The form builds the actual
      // connection, and the using blocks dispose the storage, connection, command and reader in
      // reverse order.
      using (MilleDbStorage milleDbStorage = new MilleDbStorage(this.extractorForm.ConnectionParams))
      {
        DbProviderFactory providerFactory = ((BaseDao) milleDbStorage).ProviderFactory;
        using (DbConnection connection = this.extractorForm.CreateConnection(providerFactory, this.extractorForm.ConnectionParams))
        {
          using (DbCommand command = connection.CreateCommand())
          {
            command.CommandText = StringResources.StringDecoder.GetText(175299035 ^ 175289547) + ((IPazienteBase) immunizationView.Paziente).IdMw.IdStr + StringResources.StringDecoder.GetText(-196800104 << 3 ^ -1574379146) + this.currentUser.IdMw.IdStr + StringResources.StringDecoder.GetText(-1303509447 >> 4 ^ -81465649);
            using (DbDataReader dbDataReader = command.ExecuteReader())
            {
              while (dbDataReader.Read())
                exists = dbDataReader[0].ToString().Equals(StringResources.StringDecoder.GetText(517556498 - -1233293890 ^ 1750852814));
            }
          }
        }
      }
      return exists;
    }

    /// <summary>
    /// Maps ViaDiSomministrazione to a pair of texts by ordinal, case-sensitive equality, checked
    /// in order with the first match winning. Any value that matches nothing, null included, gets
    /// the fixed pair on the last line. The caller shows Item2.
    /// </summary>
    private static Tuple<string, string> GetAdministrationRoute(Vaccino vaccine)
    {
      string route = vaccine.ViaDiSomministrazione;
      if (route == StringResources.StringDecoder.GetText(-1784481665 ^ -1784490223))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(-244398653 << 3 ^ -1955200586), StringResources.StringDecoder.GetText(1026082460 ^ 1026091306));
      if (route == StringResources.StringDecoder.GetText(1041191187 + -594691161 ^ 446505932))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(41300812 - 127308084 ^ -86012466), StringResources.StringDecoder.GetText(873585685 ^ 873591755));
      if (route == StringResources.StringDecoder.GetText(586020034 ^ 586013628))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(512327493 ^ 464766318 ^ 87725521), StringResources.StringDecoder.GetText(-(-1431574082) ^ 1431578176));
      if (route == StringResources.StringDecoder.GetText(unchecked(-2063351997 - 122480649) ^ 2109143228))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(-1559982737 ^ -1559970447), StringResources.StringDecoder.GetText(1359944587 - 1537204376 ^ -177272107));
      // This mapping accepts either of two route values.
      if (route == StringResources.StringDecoder.GetText(2086403107 << 6 ^ 385820494) || route == StringResources.StringDecoder.GetText(-2081370564 ^ -2081365604))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(-566839692 ^ -566852032), StringResources.StringDecoder.GetText(-565624928 + -826803644 ^ -1392440872));
      return new Tuple<string, string>(StringResources.StringDecoder.GetText(-76516385 ^ -76522383), StringResources.StringDecoder.GetText(-1460634022 + 923026967 ^ -537596985));
    }

    /// <summary>
    /// Site values are tested first and vaccine codes after, so a recognised SitoInoculo always
    /// wins over CodiceVaccino. If neither matches, the result is a pair of empty strings and the
    /// message shows nothing there.
    /// </summary>
    private static Tuple<string, string> GetInjectionSite(Vaccino vaccine)
    {
      string site = vaccine.SitoInoculo;
      if (site == StringResources.StringDecoder.GetText(458708231 >> 2 ^ 114681107))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(590123762 - -145425536 ^ 735557852), StringResources.StringDecoder.GetText(-2081370564 ^ -2081358146));
      if (site == StringResources.StringDecoder.GetText(-76516385 ^ -76528763))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(517556498 - -1233293890 ^ 1750856878), StringResources.StringDecoder.GetText(-1987798044 + 1576459346 ^ -411350882));
      if (site == StringResources.StringDecoder.GetText(-188834014 ^ -188829888))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(646971472 ^ 646983558), StringResources.StringDecoder.GetText(108194514 ^ 108190232));
      if (site == StringResources.StringDecoder.GetText(-447974863 << 3 ^ 711172578))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(580331266 << 6 ^ -1513492322), StringResources.StringDecoder.GetText(1104297842 ^ 1104285280));
      if (site == StringResources.StringDecoder.GetText(-268778304 >> 4 ^ -16802754))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(210142092 >> 6 ^ 3287610), StringResources.StringDecoder.GetText(-1715055053 ^ 1186948035 ^ -545717082));
      if (site == StringResources.StringDecoder.GetText(1069989234 ^ 1069976840))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(185069933 + -641386814 ^ -456320681), StringResources.StringDecoder.GetText(-565624928 + -826803644 ^ -1392440986));
      if (site == StringResources.StringDecoder.GetText(-76516385 ^ -76522369))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(411959035 ^ 1105152292 ^ 1498580575), StringResources.StringDecoder.GetText(2094370642 ^ 2094383056));
      // Falls back to three specific CodiceVaccino values when the site itself was not recognised.
      if (vaccine.CodiceVaccino == StringResources.StringDecoder.GetText(646971472 ^ 646984152))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(-1863454079 ^ -2138911307 ^ 275714254), StringResources.StringDecoder.GetText(1641700876 + -960771349 ^ 680925279));
      if (vaccine.CodiceVaccino == StringResources.StringDecoder.GetText(169754595 ^ 169741939))
        return new Tuple<string, string>(StringResources.StringDecoder.GetText(1026082460 ^ 1026091314), StringResources.StringDecoder.GetText(355063361 ^ 355067587));
      return vaccine.CodiceVaccino == StringResources.StringDecoder.GetText(-1601525117 << 6 ^ 581603672) ? new Tuple<string, string>(StringResources.StringDecoder.GetText(-1336633930 ^ -1336624616), StringResources.StringDecoder.GetText(411959035 ^ 1105152292 ^ 1498580829)) : new Tuple<string, string>("", "");
    }

    /// <summary>
    /// Always reports single-patient retrieval, whatever the form's state.
    /// </summary>
    public MilleExtractor.enRetrieveType GetRetrieveType() => MilleExtractor.enRetrieveType.OnlySinglePAtient;

    /// <summary>
    /// Nothing runs after sending, and the retry flag is ignored.
    /// </summary>
    public void PostSend(bool retry)
    {
    }

    /// <summary>
    /// Only the view list is created here. extractorForm and currentUser, which the other methods
    /// read, are not set by this constructor.
    /// </summary>
    public ImmunizationExtractor()
    {
      this.immunizationViews = new List<MilleExtractor.ImmunizationView>();
    }
  }
}
