// Stand-in for the host's patient bean: its id is a patient id (IPaziente.IdMw), also read as a
// plain id through IPazienteBase.
using Beans.Interface;

namespace Beans
{
    public partial class Paziente
    {
        IIdMw IPazienteBase.IdMw { get { return IdMw; } }
    }
}
