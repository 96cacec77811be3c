/*
 * Declares a lookup of identity records by patient, practitioner and date window, plus untyped
 * items.
 */
using System;
using System.Collections.Generic;

namespace Batching
{
    interface IIdentityFinder
    {
       List< Beans.Interface.IIdMw> FindIdentities(Beans.Interface.IIdMw  Patient,Beans.IUser Practitioner, DateTime From, DateTime To);
       List<object> GetItems();
    }
}
