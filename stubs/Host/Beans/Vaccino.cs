// Stand-in for the host's vaccination bean (table vaccini of schema.sql); later issues add the
// members their callers read.
using System;
using Beans.Interface;

namespace Beans
{
    public partial class Vaccino
    {
        public string Id { get; set; }
        public IIdMw IdPazienteMw { get; set; }
        public string CodiceVaccino { get; set; }
        public string Nome { get; set; }
        public string Lotto { get; set; }
        public DateTime DataEsecuzione { get; set; }
    }
}
