/*
 * Describes the JSON shapes that Notifications reads and rewrites with Newtonsoft.Json.
 * JsonReference wraps a list of JsonImmunization entries, and JsonGenericReference wraps a list of
 * JsonGeneric entries. Entries are matched by MwId, and a match is marked by setting ToBeDeleted
 * to true and Deleted to false. Only public properties are serialized, under their own names, such
 * as Data and MwId.
 */
using System.Collections.Generic;

namespace MilleExtractor
{
    public class JsonReference
    {
        /// <summary>
        /// Data is null on a new instance; Notifications assigns an empty list when no stored text
        /// could be read.
        /// </summary>
        private List<JsonImmunization> data;
        public List<JsonImmunization> Data { get => data; set => data = value; }
    }

    public class JsonGenericReference
    {
        /// <summary>
        /// Notifications writes this same text as a literal attachment ID instead of reading this
        /// constant, so the two must change together.
        /// </summary>
        public const string CATEGORY = "XENTRY_IMMU_SCAN";

        private List<JsonGeneric> data;
        public List<JsonGeneric> Data { get => data; set => data = value; }
    }

    public partial class JsonImmunization
    {
        public const string CATEGORY = "vacpugl";

        private string immunizationId;
        #region "Properties"
        public string ImmunizationId { get => immunizationId; set => immunizationId = value; }
        #endregion

        private string mwId;
        #region "Properties"
        public string MwId { get => mwId; set => mwId = value; }
        #endregion

        private string immuCheckData;
        #region "Properties"
        public string ImmuCheckData { get => immuCheckData; set => immuCheckData = value; }
        #endregion

        private string immuDescription;
        #region "Properties"
        public string ImmuDescription { get => immuDescription; set => immuDescription = value; }
        #endregion

        private string patientId;
        #region "Properties"
        public string PatientId { get => patientId; set => patientId = value; }
        #endregion

        /// <summary>
        /// Notifications writes ToBeDeleted and Deleted as a pair, true and false, on each entry
        /// whose MwId matches the notified record.
        /// </summary>
        private bool toBeDeleted;
        #region "Properties"
        public bool ToBeDeleted { get => toBeDeleted; set => toBeDeleted = value; }
        #endregion

        private bool deleted;
        #region "Properties"
        public bool Deleted { get => deleted; set => deleted = value; }
        #endregion

        private string error;
        #region "Properties"
        public string Error { get => error; set => error = value; }
        #endregion
    }

    public class JsonGeneric
    {
        /// <summary>
        /// In the scanned immunization path, an entry with a null or empty Id is never flagged,
        /// even when its MwId matches.
        /// </summary>
        private string id;
        #region "Properties"
        public string Id { get => id; set => id = value; }
        #endregion

        private string idCustom;
        #region "Properties"
        public string IdCustom { get => idCustom; set => idCustom = value; }
        #endregion

        /// <summary>
        /// MwId is compared with the hex-decoded record identifier using ordinal string equality.
        /// </summary>
        private string mwId;
        #region "Properties"
        public string MwId { get => mwId; set => mwId = value; }
        #endregion

        private string checkData;
        #region "Properties"
        public string CheckData { get => checkData; set => checkData = value; }
        #endregion

        private string customData;
        #region "Properties"
        public string CustomData { get => customData; set => customData = value; }
        #endregion

        private string patientId;
        #region "Properties"
        public string PatientId { get => patientId; set => patientId = value; }
        #endregion

        private bool toBeDeleted;
        #region "Properties"
        public bool ToBeDeleted { get => toBeDeleted; set => toBeDeleted = value; }
        #endregion

        private bool deleted;
        #region "Properties"
        public bool Deleted { get => deleted; set => deleted = value; }
        #endregion

        private string error;
        #region "Properties"
        public string Error { get => error; set => error = value; }
        #endregion
    }
}
