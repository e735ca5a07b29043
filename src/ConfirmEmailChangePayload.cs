using System;

/// <summary>
/// The body of auth/emailChange/confirm: the auth/emailChange fields and the code mailed for them.
/// </summary>
[Serializable]
public class ConfirmEmailChangePayload : ChangeEmailPayload
{
    public string code;
}
