using System;

/// <summary>
/// The body of the auth/verify POST.
/// </summary>
[Serializable]
public class VerifyCodePayload
{
    public string email;
    public string code;
}
