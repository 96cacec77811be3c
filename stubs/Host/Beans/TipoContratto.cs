// Stand-in for the host's kinds of contract of a user (the user bean's Contratto).
namespace Eu.Dedalus.MilleCommons.Beans
{
    public enum TipoContratto
    {
        libero_professionista = 0,
        Dedalus = 1,
        Cronico = 2,
        Pediatra = 3,
    }
}

namespace Beans
{
    using Eu.Dedalus.MilleCommons.Beans;

    public partial interface IUser
    {
        TipoContratto Contratto { get; }
    }

    public partial class User
    {
        public TipoContratto Contratto { get; set; }
    }
}
