// Stand-in for the host's contact beans used by its contact chooser (DAO.Millewin.DaoTools.GetContactAddress):
// a person's addresses by kind, with the person's name, id and role.
using System.Collections.Generic;

namespace Utility.Tools
{
    /// <summary>Kinds of contact address; equivalent names of the callers are aliases of one value.</summary>
    public enum ContactAddressType
    {
        userMail = 0, email = 0, Email = 0,
        mobilePhoneNumber = 1, mobile = 1, Cellulare = 1,
    }

    public enum Silent
    {
        Normal = 0,
        Enabled = 1,
    }

    public partial class Contact
    {
        public Dictionary<ContactAddressType, string> contactAddresses { get; set; }
        public string fullName { get; set; }
        public string idMw { get; set; }
        public bool isUnderage { get; set; }
        public string role { get; set; }
    }
}
