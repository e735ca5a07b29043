using System;

/// <summary>
/// The body of utils/code-submit.
/// </summary>
[Serializable]
public class RedeemCodePayload
{
    public string username;
    public string code;
}
