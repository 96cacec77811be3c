/*
 * Holds one registration entry as mutable state: six IdMwPatient slots plus string and date
 * values, each read and written through its own accessor with no checks. Nothing ties the slots to
 * each other or to the string values, so callers may set them in any order and must keep them
 * consistent themselves.
 */
using System;

namespace PatientRegistration {
        internal class PatientRecord { 

        /// <summary>
        /// Each of the six slots starts null and stays null until its setter runs, so any getter
        /// can return null.
        /// </summary>
        private Beans.IdMwPatient patient = null;

        private Beans.IdMwPatient relative = null;

        private Beans.IdMwPatient guardian = null;

        private Beans.IdMwPatient referral = null;

        private Beans.IdMwPatient insurer = null;

        private Beans.IdMwPatient sponsor = null;


        internal Beans.IdMwPatient GetPatient() {
                return patient;
        }

        /// <summary>
        /// Overwrites any earlier value; passing null clears the slot again.
        /// </summary>
        internal void SetPatient(Beans.IdMwPatient value) {
                patient = value;
        }


        /// <summary>
        /// The string properties also start null, not empty, until assigned.
        /// </summary>
        internal string Cognome { get; set; } = null;


        internal string Nome { get; set; } = null;


        internal string CodiceFiscale { get; set; } = null;


        internal string Email { get; set; } = null;


        internal string Cellulare { get; set; } = null;


        /// <summary>
        /// With no initializer this holds DateTime.MinValue until set, so an unset date looks the
        /// same as that value.
        /// </summary>
        internal DateTime DataNascita { get; set; }


        internal Beans.IdMwPatient GetRelative() {
                return relative;
        }

        internal void SetRelative(Beans.IdMwPatient value) {
                relative = value;
        }


        internal Beans.IdMwPatient GetGuardian() {
                return guardian;
        }

        internal void SetGuardian(Beans.IdMwPatient value) {
                guardian = value;
        }


        internal Beans.IdMwPatient GetReferral() {
                return referral;
        }

        internal void SetReferral(Beans.IdMwPatient value) {
                referral = value;
        }


        internal Beans.IdMwPatient GetInsurer() {
                return insurer;
        }

        internal void SetInsurer(Beans.IdMwPatient value) {
                insurer = value;
        }


        internal Beans.IdMwPatient GetSponsor() {
                return sponsor;
        }

        internal void SetSponsor(Beans.IdMwPatient value) {
                sponsor = value;
        }
        }
}
