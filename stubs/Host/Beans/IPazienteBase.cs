// Stand-in for the host's basic patient view: the same patient bean, read through IPazienteBase.
namespace Beans.Interface
{
    public partial interface IPazienteBase
    {
        string Nome { get; }
        string Cognome { get; }
        string CodiceFiscale { get; }
    }
}

namespace Beans
{
    public partial class Paziente : Beans.Interface.IPazienteBase
    {
    }
}
