/*
 * Gives a preference category its texts in the game's language: French labels under a French UI
 * culture, otherwise English labels with the English tooltips as descriptions and the English
 * title. The group names of each category are kept for the options screen.
 */
using System.Globalization;
using MelonLoader;

namespace SwarmKit;

public static class PreferenceTexts
{
    /// <summary>Group names (French to English) by category identifier.</summary>
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> GroupNames = new();

    public static void Register(MelonPreferences_Category category, string title,
        IReadOnlyDictionary<string, (string Fr, string En, string Tooltip)> entries,
        IReadOnlyDictionary<string, string> groups)
    {
        bool french = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr";
        if (!french)
        {
            category.DisplayName = title;
        }
        foreach (MelonPreferences_Entry entry in category.Entries)
        {
            if (!entries.TryGetValue(entry.Identifier, out var text))
            {
                continue;
            }
            entry.DisplayName = french ? text.Fr : text.En;
            if (!french)
            {
                entry.Description = text.Tooltip;
            }
        }
        GroupNames[category.Identifier] = groups;
    }

    /// <summary>Creates a test switch: an entry like the others, meant for solo testing.</summary>
    public static MelonPreferences_Entry<T> CreateDevEntry<T>(this MelonPreferences_Category category, string identifier,
        T defaultValue, string description) =>
        category.CreateEntry(identifier, defaultValue, description: description);
}
