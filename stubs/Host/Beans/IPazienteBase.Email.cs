// Stand-in for the host's base patient view: its e-mail address, read by the COVID-19 booking window.
namespace Beans.Interface
{
    public partial interface IPazienteBase
    {
        string Email { get; }
    }
}
