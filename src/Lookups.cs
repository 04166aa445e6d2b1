/// <summary>
/// Holds two static string arrays, Labels and Codes, which start out null.
/// </summary>
internal sealed class Lookups
{
    internal static string[] Labels;
    internal static string[] Codes;
}
