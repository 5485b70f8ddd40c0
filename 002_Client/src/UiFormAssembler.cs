namespace Client;

/// <summary>Names of the form entries looked up with FindByName, also used as their StyleIds; all distinct.</summary>
public static class UiFormAssembler
{
    public const string EnterCharNameFieldName = "EnterCharNameField";
    public const string EnterInviteFieldName = "EnterInviteField";
    public const string EnterPasswordFieldName = "EnterPasswordField";
    public const string RegisterUserFieldName = "RegisterUserField";
    public const string CreateCharNameFieldName = "CreateCharNameField";
    public const string CreateCharPasswordFieldName = "CreateCharPasswordField";
    public const string CreateCharConfirmFieldName = "CreateCharConfirmField";
}
