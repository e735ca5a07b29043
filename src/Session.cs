using System;

/// <summary>
/// The signed-in account as the server sends it, kept in PlayerPrefs under "session". The token
/// alone is the body of the autologin call, e.g. {"token":"..."}.
/// </summary>
[Serializable]
public class Session
{
    public string email;
    public string username;
    public string tier;
    public Token token;

    [Serializable]
    public class Token
    {
        public string token;
    }
}
