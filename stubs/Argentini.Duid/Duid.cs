// Stand-in for the Argentini.Duid package, which the registry does not serve: only the member this
// project calls.
namespace Argentini.Duid;

public static class Duid
{
    /// <summary>
    /// A valid DUID string is 22 characters of the URL-safe Base64 alphabet (A-Z, a-z, 0-9, '-', '_').
    /// </summary>
    public static bool IsValidString(this string value)
    {
        if (value is not { Length: 22 })
            return false;

        foreach (var c in value)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')
                return false;
        }

        return true;
    }
}
