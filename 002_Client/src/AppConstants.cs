namespace Client;

/// <summary>
/// Constants of the account screens (MainPage.AccountForms): packet ops of the login, register and password
/// reset flows, the flow ids, the names the forms' entries are registered under, the account
/// menus' action ids and the texts those menus show.
/// </summary>
public static class AppConstants
{
    // Packets are an op, then fields joined with PacketSeparator. Each op ends with the separator,
    // so the receiver reads the op as the first '|' field, as it does for every other message.
    public const string PacketSeparator = "|";
    public const string ActionLogin = "login|";
    public const string ActionRegister = "register|";
    public const string ActionReset = "reset|";
    public const string ActionOtpRegister = "otp_register|";
    public const string ActionOtpReset = "otp_reset|";
    public const string ActionOtpLogin = "otp_login|";
    public const string ActionNewPassword = "new_password|";
    public const string ActionLoginOtpResend = "login_otp_resend|";

    // Which flow a one-time code belongs to.
    public const string FlowRegister = "register";
    // MainPage.AccountKeysAndChat opens the new-password panel when the pending flow
    // (_otpFlowAction) is fx.cqf after a code is verified: the reset flow is that value.
    public static readonly string FlowReset = c.fx.cqf();
    public const string FlowLogin = "login";

    public const string EmailAt = "@";
    public const string EmailDot = ".";

    // Names of the account form entries, looked up with FindByName.
    public const string AuthRegEmailEntry = "RegEmailEntry";
    public const string AuthRegPasswordEntry = "RegPassEntry";
    public const string AuthRegPasswordRepeatEntry = "RegConfirmEntry";
    public const string AuthResetEmailEntry = "ResetEmailEntry";
    public const string AuthOtpEntry = "OtpEntry";
    public const string AuthNewPassPhase1Entry = "NewPassEntry";
    public const string AuthNewPassPhase2Entry = "ConfirmNewPassEntry";

    // Action ids of the account menus: the menus add their items with these literal ids.
    public const string BtnLoginEmailAction = "btn_login_email";
    public const string BtnLoginPassAction = "btn_login_pass";
    public const string BtnLoginRememberAction = "btn_login_remember";
    public const string BtnLoginSubmitAction = "btn_login_submit";
    public const string BtnRegEmailAction = "btn_reg_email";
    public const string BtnRegPassAction = "btn_reg_pass";
    public const string BtnRegPassRepeatAction = "btn_reg_pass_repeat";
    public const string BtnRegSubmitAction = "btn_reg_submit";
    public const string BtnResetEmailAction = "btn_reset_email";
    public const string BtnResetSubmitAction = "btn_reset_submit";
    public const string BtnOtpEntryAction = "btn_otp_entry";
    public const string BtnOtpSubmitAction = "btn_otp_submit";
    public const string BtnOtpResendAction = "btn_otp_resend";
    public const string BtnNewPassP1Action = "btn_newpass_p1";
    public const string BtnNewPassP2Action = "btn_newpass_p2";
    public const string BtnNewPassSubmitAction = "btn_newpass_submit";

    // Texts of the account menus.
    public const string MenuOnLabel = "On";
    public const string MenuOffLabel = "Off";
    public const string OtpInputPrefix = "Code: ";
    public const string NewPassInputPrefix = "New password: ";
    public const string NewPassRepeatInputPrefix = "Repeat new password: ";
    public const string DefaultPasswordRepeat = "Repeat password";
    public const string DefaultOtpPrompt = "Enter the code";
}
