/*
 * Holds a catalogue of country names with international dialing prefixes. ApplyPrefix rewrites a
 * phone number when the selected prefix changes, either replacing the old prefix or prepending the
 * new one.
 */
namespace RalraVik.Windows;

/// <summary>Public dialing-code catalogue for account phone fields.</summary>
internal sealed record CountryDialing(string Country, string Prefix)
{
    /// <summary>
    /// Prefixes are not unique: Canada and États-Unis both use +1, so a prefix alone cannot
    /// identify one entry.
    /// </summary>
    internal static readonly CountryDialing[] All =
    [
        new("Afrique du Sud", "+27"), new("Algérie", "+213"), new("Allemagne", "+49"), new("Angola", "+244"),
        new("Belgique", "+32"), new("Bénin", "+229"), new("Burundi", "+257"), new("Cameroun", "+237"),
        new("Canada", "+1"), new("Chine", "+86"), new("Congo-Brazzaville", "+242"), new("Congo-Kinshasa (RDC)", "+243"),
        new("Côte d’Ivoire", "+225"), new("Espagne", "+34"), new("États-Unis", "+1"), new("Éthiopie", "+251"),
        new("France", "+33"), new("Gabon", "+241"), new("Guinée équatoriale", "+240"), new("Israël", "+972"),
        new("Mali", "+223"), new("Maroc", "+212"), new("Nigeria", "+234"), new("Portugal", "+351"),
        new("République centrafricaine", "+236"), new("Russie", "+7"), new("Rwanda", "+250"),
        new("São Tomé-et-Príncipe", "+239"), new("Sénégal", "+221"), new("Suisse", "+41"), new("Tchad", "+235"),
        new("Togo", "+228"), new("Tunisie", "+216")
    ];

    /// <summary>
    /// An empty prefix yields the bare country name.
    /// </summary>
    public override string ToString() => Prefix.Length == 0 ? Country : $"{Country} ({Prefix})";

    /// <summary>
    /// Returns the number unchanged when no prefix is selected. Returns the bare new prefix when
    /// the field is blank, just "+", or exactly the old prefix. Otherwise a leading old prefix is
    /// swapped, e.g. previous "+33", selected "+32", number "+33612" gives "+32612".
    /// </summary>
    internal static string ApplyPrefix(string number, string previous, string selected)
    {
        if (selected.Length == 0) return number;
        if (string.IsNullOrWhiteSpace(number) || number == "+" || number == previous) return selected;
        if (previous.Length > 0 && number.StartsWith(previous, StringComparison.Ordinal)) return selected + number[previous.Length..];
        // A number starting with another '+' prefix is kept as typed; anything else is trimmed and
        // prefixed, so "612" becomes "+32612".
        return number.StartsWith('+') ? number : selected + number.Trim();
    }
}
