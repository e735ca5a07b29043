using System;

/// <summary>
/// The body of the auth/recover-password POST.
/// </summary>
[Serializable]
public class RecoverPasswordPayload
{
    public string email;
    public string code;
    public string newPassword;
}
