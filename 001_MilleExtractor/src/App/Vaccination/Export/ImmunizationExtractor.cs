/*
 * Loads a type by name from an assembly file at runtime, creates an instance of it and calls one
 * of its methods by name with codes taken from the current user. It also lays out the columns of
 * the host form's results grid and presets its date range. Init must run before SetGUI, because
 * only Init assigns extractorForm, which SetGUI reads. Init and LoadExtractor both catch and
 * discard every exception, so a failed load or call leaves loadedExtractor as it was and reports
 * nothing to the caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.CSharp.RuntimeBinder;
using System.Windows.Forms;
using Batching;

namespace App.Vaccination.Export
{
    internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {
        /// <summary>
        /// Declared dynamic because its type exists only in the assembly that LoadExtractor loads;
        /// it stays null if that load fails.
        /// </summary>
        dynamic loadedExtractor;
        MilleExtractor.frmExtractor extractorForm;
        IIdentityFinder dataContext;
        Beans.IUser currentUser;
        List<MilleExtractor.ImmunizationView> immunizationViews;

        /// <summary>
        /// Stores the user and the form before the try block, so both are set even when the
        /// reflective call below fails.
        /// </summary>
        public void Init(Beans.IUser user, MilleExtractor.frmExtractor form)
        {
            currentUser = user;
            extractorForm = form;
            try
            {
                // Must come before the call below, which needs the created instance.
                LoadExtractor();
                // Calls a method chosen by name through reflection, passing CodiceFiscale,
                // CodiceRegionale and CodiceAsl in that order. If currentUser is not an IPdsUser,
                // the cast throws; if loadedExtractor is null, the call throws. Either exception
                // ends in the empty catch.
                loadedExtractor.GetType().InvokeMember(StringResources.StringDecoder.GetText(-1161352424 ^ 1644495979 ^ -658355619), BindingFlags.InvokeMethod, null, loadedExtractor, new object[]
                {
                    ((Beans.IPdsUser) currentUser).CodiceFiscale,
                    ((Beans.IPdsUser) currentUser).CodiceRegionale,
                    ((Beans.IPdsUser) currentUser).CodiceAsl
                });
            }
            catch (Exception)
            {
            }
        }

        void LoadExtractor()
        {
            try
            {
                // The assembly path and the type name both come from StringDecoder.GetText, keyed
                // by a computed integer. If no type has that name, GetType returns null,
                // CreateInstance then throws, and the catch absorbs it.
                var extractorType = Assembly
                                    .LoadFrom(StringResources.StringDecoder.GetText(2086403107 << 6 ^ 385838492))
                                    .GetType(StringResources.StringDecoder.GetText(580331266 << 6 ^ -1513511428));
                // This needs a public parameterless constructor on the loaded type.
                loadedExtractor = Activator.CreateInstance(extractorType);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Appends eleven columns in display order, each bound to a row property through
        /// DataPropertyName. Their widths total 50+70+160+120+430+200+50+70+70+70+300 = 1590
        /// pixels. Calling this twice adds the columns a second time.
        /// </summary>
        public void SetGUI()
        {
            // This image column has an empty Name, unlike the columns after it.
            DataGridViewColumn column = new DataGridViewImageColumn();
            column.DataPropertyName = StringResources.StringDecoder.GetText(1317445789 ^ 1317442301);
            column.Name = "";
            column.Width = 50;
            extractorForm.resultsGrid.Columns.Add(column);
            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringResources.StringDecoder.GetText(-1450788476 >> 3 ^ -181344956);
            column.Name = StringResources.StringDecoder.GetText(1615266745 ^ -2012212199 ^ -396942034);
            column.Width = 70;
            extractorForm.resultsGrid.Columns.Add(column);
            column = new DataGridViewLinkColumn();
            column.DataPropertyName = StringResources.StringDecoder.GetText(1914414010 >> 4 ^ 119638177);
            column.Name = StringResources.StringDecoder.GetText(-696657086 ^ -696663398);
            column.Width = 160;
            extractorForm.resultsGrid.Columns.Add(column);
            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringResources.StringDecoder.GetText(-1161352424 ^ 1644495979 ^ -658367019);
            column.Name = StringResources.StringDecoder.GetText(-1403674375 ^ -1505463636 ^ 168937563);
            column.Width = 120;
            extractorForm.resultsGrid.Columns.Add(column);
            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringResources.StringDecoder.GetText(-188834014 ^ -188830234);
            column.Name = StringResources.StringDecoder.GetText(unchecked(733476156 + -811958510) ^ -78494064);
            column.Width = 430;
            extractorForm.resultsGrid.Columns.Add(column);
            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringResources.StringDecoder.GetText(-1377312812 << 6 ^ 2046281712);
            column.Name = StringResources.StringDecoder.GetText(unchecked(185069933 + -641386814) ^ -456320301);
            column.Width = 200;
            column.Visible = true;
            extractorForm.resultsGrid.Columns.Add(column);
            column = new DataGridViewImageColumn();
            column.DataPropertyName = StringResources.StringDecoder.GetText(unchecked(16505531 - 1481217963) ^ -1464700898);
            column.Name = StringResources.StringDecoder.GetText(-1450788476 >> 3 ^ -181345218);
            column.Width = 50;
            extractorForm.resultsGrid.Columns.Add(column);
            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = StringResources.StringDecoder.GetText(unchecked(1041191187 + -594691161) ^ 446507876);
            column.Name = StringResources.StringDecoder.GetText(-498347316 ^ -498338542);
            column.Width = 70;
            extractorForm.resultsGrid.Columns.Add(column);
            column = new DataGridViewLinkColumn();
            column.DataPropertyName = StringResources.StringDecoder.GetText(-225839388 ^ -225845290);
            column.Name = StringResources.StringDecoder.GetText(1103725019 ^ 1103735017);
            column.Width = 70;
            extractorForm.resultsGrid.Columns.Add(column);
            column = new DataGridViewCheckBoxColumn();
            column.DataPropertyName = StringResources.StringDecoder.GetText(-2039775095 ^ -2039762003);
            column.Name = StringResources.StringDecoder.GetText(1238438599 >> 3 ^ 154800482);
            column.Width = 70;
            extractorForm.resultsGrid.Columns.Add(column);
            column = new DataGridViewTextBoxColumn();
            // Only this last column gets red text, set through its default cell style.
            column.DefaultCellStyle.ForeColor = System.Drawing.Color.Red;
            column.DataPropertyName = StringResources.StringDecoder.GetText(-1924692078 >> 2 ^ -481176906);
            column.Name = StringResources.StringDecoder.GetText(unchecked(733476156 + -811958510) ^ -78493924);
            column.Width = 300;
            extractorForm.resultsGrid.Columns.Add(column);
            // The range starts at midnight on the first day of the current month, so at 10:30 on
            // 15 March the from picker shows 1 March 00:00.
            extractorForm.fromDatePicker.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // The end of the range keeps the current time of day, so the same example ends at 15
            // March 10:30.
            extractorForm.toDatePicker.Value = DateTime.Now;
        }
    }
}
