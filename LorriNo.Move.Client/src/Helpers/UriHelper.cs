/*
 * Joins segments with exactly one forward slash between neighbours; a null or empty array gives an
 * empty string.
 */
namespace LorriNo.Move.Client.Helpers;

public class UriHelper
{
    public static string CombineUri(params string[] uris)
    {
        string uri = String.Empty;
        if (uris != null && uris.Count() > 0)
        {
            char[] trims = new char[] { '\\', '/' };
            uri = (uris[0] ?? String.Empty).TrimEnd(trims);
            for (int i = 1; i < uris.Count(); i++)
            {
                // Null segments count as empty, so "a/" and "\b" give "a/b".
                uri = $"{uri.TrimEnd(trims)}/{(uris[i] ?? String.Empty).TrimStart(trims)}";
            }
        }

        return uri;
    }
}
