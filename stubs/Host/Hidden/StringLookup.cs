// Stand-in for the host's second hidden-string helper. It decodes nothing: each call answers a marker
// built from the number alone (see DESIGN.md, "Hidden strings").
public static class StringLookup
{
    public static string Get(int id)
    {
        return "#" + id;
    }
}
