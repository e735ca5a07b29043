using System;

/// <summary>
/// The body of auth/emailChange: the new email, and the account's password and current email.
/// </summary>
[Serializable]
public class ChangeEmailPayload
{
    public string email;
    public string password;
    public string prev_email;
}
