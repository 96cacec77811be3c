// Stand-in for the host's base patient view: its fiscal code, read by the protocol window.
namespace Beans.Interface
{
    public partial interface IPazienteBase
    {
        string CodiceFiscale { get; }
    }
}
