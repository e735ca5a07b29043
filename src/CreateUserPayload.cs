using System;

/// <summary>
/// The body of users/create.
/// </summary>
[Serializable]
public class CreateUserPayload
{
    public string email;
    public string password;
    public string username;
    public bool newsletter;
}
