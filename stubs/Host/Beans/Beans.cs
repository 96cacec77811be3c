// Stand-in for the host's beans: users, patients and their ids.
using System;

namespace Beans.Interface
{
    public interface IIdMw
    {
        string IdStr { get; }
        string IdEsa { get; }
    }
}

namespace Beans
{
    using Beans.Interface;

    public enum Sesso { Male = 0, Maschio = 0, M = 0, Maschile = 0, Female = 1, Femmina = 1, F = 1 }
    public enum Convenzione { Interno, Esterno }

    public partial class IdMw : IIdMw
    {
        public IdMw(string id) { IdStr = id; }
        public string IdStr { get; set; }
        public string IdEsa { get { return IdStr; } }
        public override string ToString() { return IdStr; }
    }

    public partial class IdMwPatient : IdMw
    {
        public IdMwPatient(string id) : base(id) { }
        public static IdMwPatient GetIdMw(string id) { return new IdMwPatient(id); }
    }

    public partial class IdMwUser : IdMw
    {
        public IdMwUser(string id) : base(id) { }
        public static IdMwUser GetIdMw(string id) { return new IdMwUser(id); }
    }

    public partial interface IUser
    {
        IdMwUser IdMw { get; }
        string Username { get; }
        string Password { get; }
        string Nome { get; }
        string Cognome { get; }
        string CodiceFiscale { get; }
        string CodiceAsl { get; }
        string CodiceRegionale { get; }
    }

    public partial class User : IUser
    {
        public IdMwUser IdMw { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string CodiceFiscale { get; set; }
        public string CodiceAsl { get; set; }
        public string CodiceRegionale { get; set; }
    }

    public partial interface IPaziente
    {
        IdMwPatient IdMw { get; }
        string Nome { get; }
        string Cognome { get; }
        string CodiceFiscale { get; }
        DateTime DataNascita { get; }
        Sesso Sesso { get; }
        string Cellulare { get; }
        string Email { get; }
        string Telefono { get; }
        Convenzione TipoConvenzione { get; }
    }

    public partial class Paziente : IPaziente
    {
        public IdMwPatient IdMw { get; set; }
        public string Nome { get; set; }
        public string Cognome { get; set; }
        public string CodiceFiscale { get; set; }
        public DateTime DataNascita { get; set; }
        public Sesso Sesso { get; set; }
        public string Cellulare { get; set; }
        public string Email { get; set; }
        public string Telefono { get; set; }
        public Convenzione TipoConvenzione { get; set; }
        public string IdMedico { get; set; }
    }
}
