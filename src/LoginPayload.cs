using System;

/// <summary>
/// The body of users/login.
/// </summary>
[Serializable]
public class LoginPayload
{
    public string email;
    public string password;
}
