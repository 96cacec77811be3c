// Stand-in for the host's PDS user view: the same user bean, read through IPdsUser.
namespace Beans
{
    public partial interface IPdsUser : IUser
    {
    }

    public partial class User : IPdsUser
    {
    }
}
