using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MilleExtractor;

namespace App.Immunization
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Flips the send mark of the rows selected in the grid.
        /// </summary>
        private void toggleSelezionati()
        {
            HashSet<int> rows = new HashSet<int>();
            foreach (DataGridViewCell cell in extractorForm.resultsGrid.SelectedCells)
            {
                ImmunizationView view = extractorForm.resultsGrid.Rows[cell.RowIndex].DataBoundItem as ImmunizationView;
                if (view != null && rows.Add(cell.RowIndex))
                {
                    view.DaInviare = !view.DaInviare;
                }
            }
            extractorForm.resultsGrid.Refresh();
        }

        /// <summary>
        /// The row tests of the class, each created once and cached in a static field by its caller.
        /// </summary>
        private sealed class EventHandlers
        {
            public static readonly EventHandlers Instance = new EventHandlers();

            public static Predicate<ImmunizationView> UnsentPredicate;

            /// <summary>A row still to be sent.</summary>
            internal bool IsUnsent(ImmunizationView view)
            {
                return view.DaInviare;
            }
        }
    }
}
