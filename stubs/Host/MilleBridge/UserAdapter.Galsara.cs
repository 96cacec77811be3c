// Stand-in for the host's user adapter contract, as the vaccination COM server uses it.
using Beans;

namespace MilleBridge.Adapter.Interface
{
    public interface IUserAdapter<T> where T : IUser
    {
        T GetUserFromId(string id);
    }
}

namespace MilleBridge.Adapter
{
    using MilleBridge.Adapter.Interface;

    public partial class UserAdapter : IUserAdapter<IUser>
    {
    }
}
