namespace TELVIBEX.Common;

/// <summary>
/// The language choice of the options pages. Only named by an alias so far (the language page
/// reads and writes <see cref="AppPreferences.Language"/> directly), so it has no members yet.
/// </summary>
public sealed class LanguageViewModel
{
}
