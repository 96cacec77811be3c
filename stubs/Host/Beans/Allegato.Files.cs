// Stand-in for the host's attachment bean: the members of an attachment kept as a file in the images
// directory (columns nome_file, full_path_name, nome_directory, annotazione of table allegati).
namespace Beans
{
    public partial class Allegato
    {
        public string NomeFile { get; set; }
        public string FullPathName { get; set; }
        public string NomeDirectory { get; set; }
        public string Annotazione { get; set; }
    }
}
