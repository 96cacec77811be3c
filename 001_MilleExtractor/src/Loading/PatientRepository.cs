/*
 * Loads patient records from the configured database into an in-memory list and exposes that list
 * through GetItems. FindIdentities opens a provider-neutral connection and builds its SQL text
 * from stored fragments, which it joins with the requesting user's id and, when one is given, a
 * patient id. It maps each result row to a PatientRecord and appends it to the shared _pazienti
 * list. GetItems hands out that same list, so it only holds data after FindIdentities has run, and
 * repeated loads append to it rather than replacing it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using Utility;
using MilleBridge.Adapter;
using MilleBridge;
using Beans.Interface;
using PatientRegistration;
using Beans;
using Batching;

namespace Loading
{
    /// <summary>
    /// Implements IIdentityFinder; an instance keeps the connection parameters and every record it
    /// has loaded for its whole lifetime.
    /// </summary>
    internal class PatientRepository : IIdentityFinder
    {
        /// <summary>
        /// Parsed once in the constructor and used for both the storage object and each query's
        /// connection string.
        /// </summary>
        private DBConnectionParams _dbParams;
        /// <summary>
        /// Shared by FindIdentities, which appends to it, and GetItems, which returns this very
        /// instance. A list handed out earlier therefore also shows rows loaded later.
        /// </summary>
        private List<PatientRecord> _pazienti;

        public PatientRepository()
        {
            // Connection settings are read only here, so a configuration change after construction
            // is not seen by this instance.
            _dbParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
            _pazienti = new List<PatientRecord>();
        }
        /// <summary>
        /// The concrete connection type comes from whichever provider factory is registered under a
        /// stored invariant name. The returned connection is unopened, and the caller must open and
        /// dispose it.
        /// </summary>
        private static DbConnection CreateConnection(string connectionString)
        {
            DbConnection dbConnection = DbProviderFactories.GetFactory(StringResources.StringDecoder.GetText(unchecked(1798684269 - 1290779822) ^ 507911223)).CreateConnection();
            dbConnection.ConnectionString = connectionString;
            return dbConnection;
        }
        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal; for example
        /// O'Brien becomes O''Brien. Null passes through, and string concatenation then adds
        /// nothing for it.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// Wraps _pazienti as the only element of a one-item list. The converter just upcasts, so
        /// callers receive the live list, not a copy.
        /// </summary>
        public List<object> GetItems()
        {
            List<List<PatientRecord>> list = new List<List<PatientRecord>>();
            list.Add(_pazienti);
            return list.ConvertAll(new Converter<List<PatientRecord>, object>(delegate (List<PatientRecord> item)
            {
                return item;
            }));
        }
        /// <summary>
        /// The user argument and its IdMw must be non-null, because both are dereferenced while
        /// building the query. The patientId argument may be null.
        /// </summary>
        public List<IIdMw> FindIdentities(IIdMw patientId, IUser user, DateTime from, DateTime to)
        {
            new PazienteAdapter(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString()));
            using (MilleDbStorage milleDbStorage = new MilleDbStorage(_dbParams))
            {
                _ = milleDbStorage.ProviderFactory;
                DbConnection dbConnection;
                // The nested using blocks dispose the reader, command, connection and storage in
                // reverse order of creation, even when an exception escapes.
                using (dbConnection = PatientRepository.CreateConnection(_dbParams.ConnectionString()))
                {
                    dbConnection.Open();
                    DbCommand dbCommand;
                    using (dbCommand = dbConnection.CreateCommand())
                    {
                        // 1349 is only the starting buffer size; the builder grows if the text is
                        // longer.
                        StringBuilder query = new StringBuilder(1349);
                        // Each fixed fragment is added with AppendLine, so a newline separates it
                        // from the next and adjacent SQL keywords cannot run together.
                        query.AppendLine(StringResources.StringDecoder.GetText(unchecked(-212670490 + 390110933) ^ 177411903));
                        query.AppendLine(StringResources.StringDecoder.GetText(-1603184488 ^ -1603155422));
                        query.AppendLine(StringResources.StringDecoder.GetText(unchecked(1507196819 + 1490477269) ^ -1297321310));
                        query.AppendLine(StringResources.StringDecoder.GetText(1296118472 << 4 ^ -736903294));
                        query.AppendLine(StringResources.StringDecoder.GetText(-566839692 ^ -566876920));
                        query.AppendLine(StringResources.StringDecoder.GetText(-1336633930 ^ -1336670452));
                        query.AppendLine(StringResources.StringDecoder.GetText(-268778304 >> 4 ^ -16826490));
                        query.AppendLine(StringResources.StringDecoder.GetText(2049035959 ^ 2049006269));
                        query.AppendLine(StringResources.StringDecoder.GetText(-294024932 ^ -294052524));
                        query.AppendLine(StringResources.StringDecoder.GetText(1317445789 ^ 1317418013));
                        query.AppendLine(StringResources.StringDecoder.GetText(unchecked(1798684269 - 1290779822) ^ 507942151));
                        query.AppendLine(StringResources.StringDecoder.GetText(unchecked(1798684269 - 1290779822) ^ 507941571));
                        query.AppendLine(StringResources.StringDecoder.GetText(-1377312812 << 6 ^ 2046257082));
                        query.AppendLine(StringResources.StringDecoder.GetText(-188834014 ^ -188871448));
                        query.AppendLine(StringResources.StringDecoder.GetText(unchecked(1041191187 + -594691161) ^ 446535856));
                        query.AppendLine(StringResources.StringDecoder.GetText(-2103204214 >> 1 ^ -1051638003));
                        query.AppendLine(StringResources.StringDecoder.GetText(1317445789 ^ 1317418063));
                        query.AppendLine(StringResources.StringDecoder.GetText(1615266745 ^ -2012212199 ^ -396918102));
                        query.AppendLine(StringResources.StringDecoder.GetText(unchecked(1874045711 - 1509116340) ^ 364966439));
                        query.AppendLine(StringResources.StringDecoder.GetText(-1161352424 ^ 1644495979 ^ -658326071));
                        query.AppendLine(StringResources.StringDecoder.GetText(1914414010 >> 4 ^ 119613937));
                        query.AppendLine(StringResources.StringDecoder.GetText(-1603184488 ^ -1603154798));
                        query.AppendLine(StringResources.StringDecoder.GetText(679675482 ^ 679711250));
                        query.AppendLine(StringResources.StringDecoder.GetText(1318362807 ^ 1318325139));
                        query.AppendLine(StringResources.StringDecoder.GetText(-268778304 >> 4 ^ -16828142));
                        query.AppendLine(StringResources.StringDecoder.GetText(unchecked(-(1681606225)) ^ -1681642797));
                        query.AppendLine(StringResources.StringDecoder.GetText(-2012770518 ^ -2012799600));
                        query.AppendLine(StringResources.StringDecoder.GetText(916371590 ^ 916335436));
                        query.AppendLine(StringResources.StringDecoder.GetText(unchecked(-(76516385)) ^ -76486699));
                        query.AppendLine(StringResources.StringDecoder.GetText(-713839751 ^ -713867471));
                        query.AppendLine(StringResources.StringDecoder.GetText(~-963248371 ^ 963286408));
                        query.AppendLine(StringResources.StringDecoder.GetText(108194514 ^ 108167012));
                        query.AppendLine(StringResources.StringDecoder.GetText(1689820287 ^ 1689784067));
                        query.AppendLine(StringResources.StringDecoder.GetText(1417232629 ^ 1417269839));
                        query.AppendLine(StringResources.StringDecoder.GetText(458708231 >> 2 ^ 114640523));
                        query.AppendLine(StringResources.StringDecoder.GetText(-71340335 ^ -71304485));
                        query.AppendLine(StringResources.StringDecoder.GetText(-447974863 << 3 ^ 711132608));
                        query.AppendLine(StringResources.StringDecoder.GetText(1774406310 ^ 1774444402));
                        query.AppendLine(StringResources.StringDecoder.GetText(unchecked(-(-1841220229)) ^ 1841192083));
                        query.AppendLine(StringResources.StringDecoder.GetText(2094370642 ^ 2094340458));
                        // The requesting user's id is quote-escaped and placed between two stored
                        // fragments on a single line.
                        query.AppendLine(StringResources.StringDecoder.GetText(411959035 ^ 1105152292 ^ 1498554739) + EscapeSqlLiteral(user.IdMw.IdStr) + StringResources.StringDecoder.GetText(169754595 ^ 169781553));
                        // A null patientId, or one whose id is null or empty, adds no further
                        // clause, so the query runs with only the user condition.
                        string patientIdStr = patientId != null ? patientId.IdStr : null;
                        if (!string.IsNullOrEmpty(patientIdStr))
                        {
                            // When present, the patient id is escaped the same way and added as
                            // its own line after the user clause.
                            query.AppendLine(StringResources.StringDecoder.GetText(-440946334 ^ -440981838) + EscapeSqlLiteral(patientIdStr) + StringResources.StringDecoder.GetText(-696657086 ^ -696658450));
                        }
                        dbCommand.CommandText = query.ToString();
                        // Errors from opening the connection or executing the query are outside
                        // the per-row try, so they reach the caller.
                        using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
                        {
                            while (dbDataReader.Read())
                            {
                                // Each row is mapped inside its own try. A row that throws while
                                // being read is dropped and the loop moves on to the next row,
                                // while rows already added stay in the list.
                                try
                                {
                                    PatientRecord paziente = new PatientRecord();
                                    // Text fields go through ToString(), so a database NULL in
                                    // these columns gives an empty string rather than an
                                    // exception.
                                    paziente.SetPatient(new IdMwPatient(dbDataReader[StringResources.StringDecoder.GetText(1445282058 ^ 1445297922)].ToString()));
                                    paziente.Nome = dbDataReader[StringResources.StringDecoder.GetText(916371590 ^ 916365642)].ToString();
                                    paziente.Cognome = dbDataReader[StringResources.StringDecoder.GetText(916371590 ^ 916332676)].ToString();
                                    paziente.CodiceFiscale = dbDataReader[StringResources.StringDecoder.GetText(646971472 ^ 647010372)].ToString();
                                    paziente.Email = dbDataReader[StringResources.StringDecoder.GetText(-196800104 << 3 ^ -1574380240)].ToString();
                                    paziente.Cellulare = dbDataReader[StringResources.StringDecoder.GetText(-950076429 ^ -950115385)].ToString();
                                    // A birth date that is NULL, or not a date, is left unset
                                    // (DateTime.MinValue).
                                    paziente.DataNascita = dbDataReader[StringResources.StringDecoder.GetText(-240787815 << 2 ^ -963124692)] as DateTime? ?? DateTime.MinValue;
                                    // A linked column that is NULL in the database leaves that link
                                    // unset.
                                    paziente.SetRelative((dbDataReader[StringResources.StringDecoder.GetText(unchecked(-(135048538)) ^ -135037926)] == DBNull.Value) ? null : new IdMwPatient(dbDataReader[StringResources.StringDecoder.GetText(-1303509447 >> 4 ^ -81473825)].ToString()));
                                    paziente.SetGuardian((dbDataReader[StringResources.StringDecoder.GetText(-1161352424 ^ 1644495979 ^ -658374215)] == DBNull.Value) ? null : new IdMwPatient(dbDataReader[StringResources.StringDecoder.GetText(-566839692 ^ -566847298)].ToString()));
                                    paziente.SetReferral((dbDataReader[StringResources.StringDecoder.GetText(-196800104 << 3 ^ -1574395368)] == DBNull.Value) ? null : new IdMwPatient(dbDataReader[StringResources.StringDecoder.GetText(1417232629 ^ 1417244205)].ToString()));
                                    paziente.SetInsurer((dbDataReader[StringResources.StringDecoder.GetText(-232188783 ^ -1995218635 ^ 2067422028)] == DBNull.Value) ? null : new IdMwPatient(dbDataReader[StringResources.StringDecoder.GetText(512327493 ^ 464766318 ^ 87725251)].ToString()));
                                    paziente.SetSponsor((dbDataReader[StringResources.StringDecoder.GetText(~-1987624560 ^ 1987612821)] == DBNull.Value) ? null : new IdMwPatient(dbDataReader[StringResources.StringDecoder.GetText(-449916207 ^ -645818748 ^ 1018129071)].ToString()));
                                    // The record is added only after every field has been set, so
                                    // a row that fails partway leaves no half-filled entry in the
                                    // list.
                                    _pazienti.Add(paziente);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
