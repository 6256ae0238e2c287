/*
 * Stand-in for the hidden-string table that the driver's strings are read from. It decodes
 * nothing: mv(id) gives the id itself as text.
 */
public static class av
{
    public static string mv(int id)
    {
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
