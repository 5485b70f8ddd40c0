/*
 * Holds the account, character name, academy, gender and role strings as settable properties, each
 * starting empty rather than null until filled.
 */
namespace Client;

/// <summary>Data model of the add-character form.</summary>
public static class MenuDataModel60
{
    public class FormData
    {
        public string AccountName { get; set; } = string.Empty;
        public string CharacterName { get; set; } = string.Empty;
        public string CharAcademy { get; set; } = string.Empty;
        public string CharGender { get; set; } = string.Empty;
        public string CharRole { get; set; } = string.Empty;
    }
}
