using MilleExtractor;

namespace App.Vaccination.Export
{
    /// <summary>
    /// Holds the row being saved and tells which stored history entries belong to it: those with
    /// the same registry id.
    /// </summary>
    internal class ImmunizationLookup
    {
        public ImmunizationView Immunization;

        public bool MatchesIdentity(JsonImmunization entry)
        {
            return entry.ImmunizationId == Immunization.Id;
        }
    }
}
