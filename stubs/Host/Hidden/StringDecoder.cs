// Stand-in for the host's hidden-string helper. It decodes nothing: each call answers a marker
// built from the number alone (see DESIGN.md, "Hidden strings").
namespace StringResources
{
    public static class StringDecoder
    {
        public static string GetText(int id)
        {
            return "#" + id;
        }
    }
}
