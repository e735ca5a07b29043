using System;

/// <summary>
/// A plain error reply, e.g. {"message":"..."}.
/// </summary>
[Serializable]
public class ServerErrorResponse
{
    public string message;
}
