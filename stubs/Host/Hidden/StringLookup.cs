// Stand-in for the host's second hidden-string helper, which the code calls for its texts. It decodes
// nothing: each call answers the marker "#n" built from the number n alone.
public static class StringLookup
{
    public static string Get(int id)
    {
        return "#" + id;
    }
}
