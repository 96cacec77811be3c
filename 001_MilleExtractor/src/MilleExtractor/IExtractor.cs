/*
 * Declares the members a date-driven extractor exposes to its form: setup, extraction and display,
 * sending, printing to HTML, grid click handling and post-send handling, plus enums for retrieval
 * scope and record state.
 */
using System;

namespace MilleExtractor
{
    public interface IExtractor
    {
        void SetGUI();
        void Init(Beans.IUser practitionerUSer, frmExtractor mainForm);
        /// <summary>
        /// Both bounds are nullable, so a caller may pass an open or missing date range.
        /// </summary>
        void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA);
        bool Send();
        string Stampa(out string htmlPage);
        void GridCellClick(int columnIndex);
        void PostSend(bool errors);
        enRetrieveType GetRetrieveType();
    }


    public enum enRetrieveType
    {
        SingleAndAll,
        OnlySinglePAtient,
        OnlyAllPatients
    }

    public enum enStati
    {
        Da_inviare,
        Da_aggiornare,
        Da_eliminare,
        Inviato,
        Eliminato,
        Non_inviabile,
        Aggiornato
    }
}
