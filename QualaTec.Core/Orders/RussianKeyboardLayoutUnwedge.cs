/*
 * Repairs text typed in the wrong keyboard layout by replacing each character with the one on the
 * same key of the Russian or Latin layout. Two lookup tables are built once, when the type loads.
 * The Cyrillic-to-Latin table comes from four aligned key strings, and its inverse is built from
 * it, so the second field must stay declared after the first. Both public methods scan for any
 * mappable character first, then rewrite character by character and leave unmapped characters as
 * they are.
 */
namespace QualaTec.Core.Orders;

/// <summary>
/// Исправление текста, набранного не в той раскладке: русские буквы заменяются латинскими
/// с той же физической клавиши (и обратно).
/// </summary>
public static class RussianKeyboardLayoutUnwedge
{
    private static readonly IReadOnlyDictionary<char, char> CyrillicToLatin = BuildCyrillicToLatin();
    private static readonly IReadOnlyDictionary<char, char> LatinToCyrillic = BuildLatinToCyrillic();

    public static string Unwedge(string input)
    {
        // When no character maps, the very same string is returned, so unaffected input allocates
        // nothing new.
        if (string.IsNullOrEmpty(input) || !ContainsMapped(input, CyrillicToLatin))
        {
            return input;
        }

        var result = new System.Text.StringBuilder(input.Length);
        foreach (var character in input)
        {
            // Example: «руддщ» becomes «hello», while digits and spaces pass through unchanged.
            result.Append(CyrillicToLatin.TryGetValue(character, out var latin) ? latin : character);
        }

        return result.ToString();
    }

    public static string WedgeLatinToRussian(string input)
    {
        if (string.IsNullOrEmpty(input) || !ContainsMapped(input, LatinToCyrillic))
        {
            return input;
        }

        var result = new System.Text.StringBuilder(input.Length);
        foreach (var character in input)
        {
            // Example: «ghbdtn» becomes «привет».
            result.Append(LatinToCyrillic.TryGetValue(character, out var cyrillic) ? cyrillic : character);
        }

        return result.ToString();
    }

    private static bool ContainsMapped(string input, IReadOnlyDictionary<char, char> map)
    {
        foreach (var character in input)
        {
            if (map.ContainsKey(character))
            {
                return true;
            }
        }

        return false;
    }

    private static Dictionary<char, char> BuildCyrillicToLatin()
    {
        const string latinLower = "`qwertyuiop[]asdfghjkl;'zxcvbnm,./";
        const string latinUpper = "~QWERTYUIOP{}ASDFGHJKL:\"ZXCVBNM<>?";
        const string cyrillicLower = "ёйцукенгшщзхъфывапролджэячсмитьбю.";
        const string cyrillicUpper = "ЁЙЦУКЕНГШЩЗХЪФЫВАПРОЛДЖЭЯЧСМИТЬБЮ,";

        var map = new Dictionary<char, char>(latinLower.Length + latinUpper.Length);
        // Index i in all four strings is the same physical key, so each pass adds a lower-case
        // pair and an upper-case pair: 34 keys give 68 entries, which matches the capacity.
        for (var index = 0; index < latinLower.Length; index++)
        {
            map[cyrillicLower[index]] = latinLower[index];
            map[cyrillicUpper[index]] = latinUpper[index];
        }

        return map;
    }

    private static Dictionary<char, char> BuildLatinToCyrillic()
    {
        var map = new Dictionary<char, char>(CyrillicToLatin.Count);
        foreach (var (cyrillic, latin) in CyrillicToLatin)
        {
            map.TryAdd(latin, cyrillic);
        }

        return map;
    }
}
