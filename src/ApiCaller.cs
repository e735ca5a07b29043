using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Get, the string Post and GenericApiCall send the one UnityWebRequest that SetHeader sets, and
/// each leaves a fresh one with the same headers for the next call. The form-data overloads build
/// a new request for each call instead.
/// </summary>
[System.Serializable]
public class ApiCaller
{
    private UnityWebRequest request;
    private UploadHandlerRaw uploadHandler;
    private DownloadHandlerBuffer downloadHandler;
    private Dictionary<string, string> headers = new Dictionary<string, string>();
    private CoroutineHolder staticCoroutine;

    /// <summary>
    /// Creates a GameObject, so this must run where Unity objects can be made (on the main thread).
    /// Each new ApiCaller adds one more holder object to the scene.
    /// </summary>
    public ApiCaller()
    {
        request = new UnityWebRequest();
        request.downloadHandler = new DownloadHandlerBuffer();
        // Coroutines need a MonoBehaviour to run on, and this class is not one, so it starts them
        // on an empty component.
        staticCoroutine = new GameObject("StaticCoroutineHolder").AddComponent<CoroutineHolder>();
    }

    //Simple call with no body, use expect string as callback.
    public void Get(string url, Action<bool, string> onCompletedCallback)
    {
        request.url = url;
        request.method = "GET";
        // error is true when the result was not Success. The body text is passed in both cases so
        // the caller can read the server's error reply.
        staticCoroutine.StartCoroutine(Call((bool error,DownloadHandler result)=> {
            if(!error)
            {
                onCompletedCallback(false, result.text);
            }
            else
            {
                onCompletedCallback(true, result.text);
            }
        })); 

    }

    //A more advanced , use onError and onCompleted Callbacks
    public void Get<T>(string url, Action<T> onCompletedCallback, Action<string> onError)
    {
        request.url = url;
        request.method = "GET";
        staticCoroutine.StartCoroutine(Call((bool error, DownloadHandler result) =>
        {
            if (!error)
            {
                T response;
                try
                {
                    // JsonUtility needs T to be a serializable class with fields that match the
                    // JSON keys. A parse failure goes to onError, so exactly one of the two
                    // callbacks runs.
                    response = JsonUtility.FromJson<T>(result.text);
                }
                catch (Exception e)
                {
                    onError("Invalid Json Format - error:" + e.Message);
                    return;
                }
                onCompletedCallback(response);
            }
            else
            {
                onError(result.text);
            }
        }));
    }
/*<-- POST SECTION WITH TEXT -->*/

    //Simple call with json body for API with raw data, send a string directly and json format for example
    public void Post(string url,string data,Action<bool, string> onCompletedCallback)
    {
        request.url = url;
        request.method = "POST";
        // An empty string sends no body and only logs a warning. A null passes this check, and
        // GetBytes then throws.
        if (data != "")
        {
            // The body is sent as UTF-8 bytes, e.g. "é" becomes two bytes.
            var bodyRaw = Encoding.UTF8.GetBytes(data);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        }
        else
        {
            Debug.LogWarning("Your data is empty, make sure the call is correct");
        }


        staticCoroutine.StartCoroutine(Call((bool error, DownloadHandler result) => {
            if (!error)
            {
                onCompletedCallback(false, result.text);
            }
            else
            {
                onCompletedCallback(true, result.text);
            }
        }));
    }
    /*<-- POST SECTION WITH DATA -->*/

    //Simple call with a data body (WWWForm) that can provide all type of files to transfert to an API in a POST Method, use expect string as callback.
    public void Post(string url, WWWForm data, Action<bool, string> onCompletedCallback)
    {
        // This request is separate from the shared one, so headers set through SetHeader do not
        // reach it.
        var www = UnityWebRequest.Post(url, data);
        staticCoroutine.StartCoroutine(CallSpecialData(www, (bool error, DownloadHandler result) => {
            if (!error)
            {
                onCompletedCallback(false, result.text);
            }
            else
            {
                onCompletedCallback(true, result.text);
            }
        }));
    }

    //Simple call with a data body (Dictionnary of string) that can provide all type of files to transfert to an API in a POST Method, use expect string as callback.
    //For exemple new Dictionary<string, string>() { { "email", name }, { "password", password }, { "type", "email" } };
    public void Post(string url, Dictionary<string,string> formFields, Action<bool, string> onCompletedCallback)
    {
        var www = UnityWebRequest.Post(url, formFields);
        staticCoroutine.StartCoroutine(CallSpecialData(www, (bool error, DownloadHandler result) => {
            if (!error)
            {
                onCompletedCallback(false, result.text);
            }
            else
            {
                onCompletedCallback(true, result.text);
            }
        }));
    }

    //A more advanced , use onError and onCompleted Callbacks, with a serializable return class,  with Json data body 
    public void Post<T>(string url, string data, Action<bool ,T> onCompletedCallback, Action<bool,string> onError)
    {
        // The bool given to onCompletedCallback is always false, and the bool given to onError is
        // always true.
        request.url = url;
        request.method = "POST";
        if (data != "")
        {
            var bodyRaw = Encoding.UTF8.GetBytes(data);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        }
        else
        {
            Debug.LogWarning("Your data is empty, make sure the call is correct");
        }


        staticCoroutine.StartCoroutine(Call((bool error, DownloadHandler result) => {
            if (!error)
            {
                T response;
                try
                {
                    response = JsonUtility.FromJson<T>(result.text);
                }catch(Exception e)
                {
                    onError(true, "Invalid Json Format - error:" + e.Message);
                    return;
                }
                onCompletedCallback(false, response);
                
            }
            else
            {
                onError(true,result.text);
            }
        }));
    }

    //A more advanced , use onError and onCompleted Callbacks, with a serializable return class , for Data Call(WWWForm)
    public void Post<T>(string url, WWWForm data, Action<bool, T> onCompletedCallback, Action<bool, string> onError,Dictionary<string,string> headers = null)
    {
        var www = UnityWebRequest.Post(url, data);
        //Add request header if exist
        if (headers != null)
        {
            // Headers are added after the request is built and before the coroutine sends it. They
            // apply to this request only.
            foreach (var item in headers)
            {
                www.SetRequestHeader(item.Key, item.Value);
            }
        }
        staticCoroutine.StartCoroutine(CallSpecialData(www, (bool error, DownloadHandler result) => {
            if (!error)
            {
                T response;
                try
                {
                    response = JsonUtility.FromJson<T>(result.text);
                }
                catch (Exception e)
                {
                    onError(true, "Invalid Json Format - error:" + e.Message);
                    return;
                }
                onCompletedCallback(false, response);
            }
            else
            {
                onError(true, result.text);
            }
        }));
    }

    //A more advanced , use onError and onCompleted Callbacks, with a serializable return class , for Data Call(Dictonnary formfields)
    public void Post<T>(string url, Dictionary<string,string> data, Action<bool, T> onCompletedCallback, Action<bool, string> onError)
    {
        var www = UnityWebRequest.Post(url, data);
        staticCoroutine.StartCoroutine(CallSpecialData(www, (bool error, DownloadHandler result) => {
            if (!error)
            {
                T response;
                try
                {
                    response = JsonUtility.FromJson<T>(result.text);
                }
                catch (Exception e)
                {
                    onError(true, "Invalid Json Format - error:" + e.Message);
                    return;
                }
                onCompletedCallback(false, response);
            }
            else
            {
                onError(true, result.text);
            }
        }));
    }
/*<-- END POST SECTION WITH DATA -->*/

    /*<--We can still use the API for PUT PUSH PATCH etc.., might be usefull in some case -->*/

    //Simple call with Json body that can provide a string/Json for API that handle different type of call (PUT,PATCH...),  use expect string as callback.
    //For obvious security no API key are set by default

    public void GenericApiCall(string method, string url, string data, Action<bool, string> onCompletedCallback)
    {
        // Upper-casing lets mixed-case input pass the check, e.g. "delete" becomes "DELETE".
        method = method.ToUpper();
        if (!CheckMethod(method))
        {
            // An unsupported method logs and returns without calling the callback, so the caller
            // never gets a reply.
            Debug.LogError("uncompatible method, try a custom call with UnityWebRequest if you need something special");
            return;
        }
        request.url = url;
        request.method = method;
        if (data != "")
        {
            var bodyRaw = Encoding.UTF8.GetBytes(data);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        }
            
        staticCoroutine.StartCoroutine(Call((bool error, DownloadHandler result) => {
            if (!error)
            {
                onCompletedCallback(false, result.text);
            }
            else
            {
                onCompletedCallback(true, result.text);
            }

        })); 

    }
    //Simple call with Json body that can provide a string/Json for API that handle different type of call (PUT,PATCH...), use onError and onCompleted Callbacks, with a serializable return class,
    //For obvious reason no API key are set by default
    public void GenericApiCall<T>(string method,string url, string data, Action<bool,T> onCompletedCallback, Action<bool,string> onError)
    {
        method = method.ToUpper();
        if(!CheckMethod(method))
        {
            Debug.LogError("uncompatible method, try a custom call with UnityWebRequest if you need something special");
            return;
        }
        request.url = url;
        request.method = method;
        if (data != "")
        {
            var bodyRaw = Encoding.UTF8.GetBytes(data);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        }

        staticCoroutine.StartCoroutine(Call((bool error, DownloadHandler result) => {
            if (!error)
            {
                T response;
                try
                {
                    response = JsonUtility.FromJson<T>(result.text);
                }
                catch (Exception e)
                {
                    onError(true, "Invalid Json Format - error:" + e.Message);
                    return;
                }
                onCompletedCallback(false, response);
            }
            else
            {
                // Unlike the other error branches, this passes the handler's error rather than its
                // body text.
                onError(true, result.error);
            }
        }));
    }
    //Check if method is accepted for the call
    private bool CheckMethod(string method)
    {
        // Contains compares exactly and is case-sensitive, so callers must upper-case the method
        // first.
        var methods = new List<string>();
        methods.Add("GET");
        methods.Add("POST");
        methods.Add("PUT");
        methods.Add("PATCH");
        methods.Add("DELETE");
        methods.Add("CREATE");
        return methods.Contains(method);
    }

    //Static async Call, the coroutine is launched in a game object
    //He wait until the call is done and return the request text in string or Download Handle
    IEnumerator Call(Action<bool,DownloadHandler> onCompleted)
    {
        // A request is sent only once, so a fresh one with the same headers takes its place for
        // the next call, also one made while this one is in flight.
        var www = request;
        request = new UnityWebRequest();
        request.downloadHandler = new DownloadHandlerBuffer();
        foreach (var header in headers)
        {
            request.SetRequestHeader(header.Key, header.Value);
        }

        // Waits until the request finishes. The callback then runs on the main thread when the
        // coroutine resumes.
        yield return www.SendWebRequest();

        // Any result other than Success counts as an error, including HTTP 4xx and 5xx responses.
        if (www.result != UnityWebRequest.Result.Success)
        {
            onCompleted(true,www.downloadHandler);
            // Dispose runs after the callback returns, so callbacks must read the handler's text
            // right away and not keep the handler.
            www.Dispose();
        }
        else
        {
            onCompleted(false,www.downloadHandler);
            www.Dispose();
        }
    }

    //Static async Call, the coroutine is launched in a game object, used for form data and special call
    //He wait until the call is done and return the request text in string or Download Handle
    IEnumerator CallSpecialData(UnityWebRequest www, Action<bool, DownloadHandler> onCompleted)
    {
        //Attatch a dowloadhandler
        www.downloadHandler = new DownloadHandlerBuffer();

        // The DownloadHandlerBuffer attached above replaces whatever handler Post set, so the
        // response is always buffered and readable as text.
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            onCompleted(true, www.downloadHandler);
            www.Dispose();
        }
        else
        {
            onCompleted(false, www.downloadHandler);
            www.Dispose();
        }
    }
    //Used to set headers for request
    public void SetHeader(string name, string value)
    {
        // Sets the header on the shared request and keeps it for the later calls. It does not
        // affect the WWWForm or Dictionary overloads.
        headers[name] = value;
        request.SetRequestHeader(name, value);
    }
}
