// Stand-in for the host's hidden-string helper, which the code calls for its texts, SQL and URLs. It
// decodes nothing: each call answers the marker "#n" built from the number n alone.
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
