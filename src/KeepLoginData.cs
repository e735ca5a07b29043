using System;

/// <summary>
/// The login remembered by "keep me logged", kept in PlayerPrefs under "keepLogin".
/// </summary>
[Serializable]
public class KeepLoginData
{
    public string email;
    public string password;
}
