// Stand-in for the host's base patient view: the patient bean read through IPazienteBase.
namespace Beans.Interface
{
    public partial interface IPazienteBase
    {
        IIdMw IdMw { get; }
        string Nome { get; }
        string Cognome { get; }
    }
}

namespace Beans
{
    public partial class Paziente : Beans.Interface.IPazienteBase
    {
    }
}
