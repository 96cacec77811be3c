/*
 * Declares a query for ID lists by patient, user and date range, plus untyped item retrieval.
 */
using System.Collections.Generic;
using Beans;
using System;
using Beans.Interface;
namespace Prescriptions.Contracts
{
    internal interface IPrescriptionQuery
    {
        List<IIdMw> FindIdMwList(IIdMw patientId, IUser utente, DateTime dateFrom, DateTime dateTo);

        List<object> GetItems();

    }
}
