using System;

/// <summary>
/// The server's error reply, e.g. {"message":{"message":"...","error":{"Code":101,"Message":"..."}}}.
/// Code 0 shows message.message, any other code shows error.Message; 101 is an unverified email.
/// </summary>
[Serializable]
public class ErrorResponse
{
    public ErrorMessage message;

    [Serializable]
    public class ErrorMessage
    {
        public string message;
        public ErrorDetail error;
    }

    [Serializable]
    public class ErrorDetail
    {
        public int Code;
        public string Message;
    }
}
