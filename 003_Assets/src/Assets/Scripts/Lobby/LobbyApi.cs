/*
 * Wraps the lobby backend's HTTP endpoints as Unity coroutines. Each public call builds a path
 * and, for POSTs, a JSON body stamped with the configured game and protocol versions. It then
 * hands off to the generic Request, which sends it, parses the reply with JsonUtility and reports
 * through exactly one of the success or failure callbacks. Nothing is sent until the returned
 * enumerator is run, for example by yielding it from a coroutine. The serializable classes below
 * mirror the request and response JSON field for field.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Actor.Contracts;

namespace Actor.Lobby
{
    public sealed class LobbyApiClient
    {
        private readonly LobbyClientSettings settings;
        public LobbyApiClient(LobbyClientSettings settings) { this.settings = settings; }
        public IEnumerator List(Action<LobbyList> success, Action<string> failure) => Request("GET","/api/v1/lobbies",null,success,failure);
        /// <summary>
        /// Room codes are trimmed and upper-cased before escaping, so " ab12cd" and "AB12CD"
        /// address the same lobby.
        /// </summary>
        public IEnumerator Get(string code,Action<LobbyInfo> success,Action<string> failure) => Request("GET","/api/v1/lobbies/"+Uri.EscapeDataString(code.Trim().ToUpperInvariant()),null,success,failure);
        /// <summary>
        /// SocialDeduction lobbies ask for 6 seats and every other mode for 8. The optional
        /// failureCode callback receives the API's error code, such as server_capacity_reached,
        /// next to the readable message.
        /// </summary>
        public IEnumerator Create(string displayName,Action<LobbyInfo> success,Action<string> failure,string gameMode="Sandbox",Action<string> failureCode=null)
            => Request("POST","/api/v1/lobbies",JsonUtility.ToJson(new CreateLobbyBody{displayName=displayName, gameMode=gameMode, maxPlayers=gameMode=="SocialDeduction"?6:8, gameVersion=settings.gameVersion, protocolVersion=settings.protocolVersion}),success,failure,failureCode);
        public IEnumerator Join(string code,string name,Action<JoinInfo> success,Action<string> failure)
            => Request("POST","/api/v1/lobbies/"+Uri.EscapeDataString(code.Trim().ToUpperInvariant())+"/join",JsonUtility.ToJson(new JoinLobbyBody{playerName=name.Trim(),gameVersion=settings.gameVersion,protocolVersion=settings.protocolVersion}),success,failure);

        /// <summary>
        /// The credential travels in the body, and ResumeLobbyBody.ToString keeps it out of string
        /// conversions.
        /// </summary>
        public IEnumerator Resume(string code,string credential,Action<JoinInfo> success,Action<string> failure,Action<string> failureCode=null)
            => Request("POST","/api/v1/lobbies/"+Uri.EscapeDataString(code.Trim().ToUpperInvariant())+"/resume",JsonUtility.ToJson(new ResumeLobbyBody{resumeCredential=credential,gameVersion=settings.gameVersion,protocolVersion=settings.protocolVersion}),success,failure,failureCode);

        /// <summary>
        /// Trailing slashes are trimmed from the base URL so that a base ending in "/" plus a path
        /// starting with "/" yields a single slash.
        /// </summary>
        private IEnumerator Request<T>(string method,string path,string body,Action<T> success,Action<string> failure,Action<string> failureCode=null)
        {
            using(var request=new UnityWebRequest(settings.apiBaseUrl.TrimEnd('/')+path,method))
            {
                // The timeout is in seconds.
                request.downloadHandler=new DownloadHandlerBuffer(); request.timeout=10;
                // Only POSTs pass a body, so GETs carry no upload handler or Content-Type header.
                if(body!=null){request.uploadHandler=new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));request.SetRequestHeader("Content-Type","application/json");}
                yield return request.SendWebRequest();
                if(request.result!=UnityWebRequest.Result.Success)
                {
                    ErrorEnvelope error=null;
                    // Keep the API's machine-readable failure code for callers.
                    try{error=JsonUtility.FromJson<ErrorEnvelope>(request.downloadHandler.text);}
                    // Responses that are not API errors (proxy, TLS, or an unreachable
                    // backend) carry no error body.
                    catch(ArgumentException){}
                    // failureCode runs before failure, so a caller can record the code before
                    // handling the message. When the body has no parsable error, both callbacks
                    // get fixed fallbacks.
                    failureCode?.Invoke(error?.error?.code??"transport_unavailable");
                    failure(error?.error?.message??"Server is unavailable. Check your connection and try again.");
                    yield break;
                }
                T value;
                // JsonUtility leaves fields missing from the JSON at their defaults, so only
                // unparsable text lands in the catch.
                try{value=JsonUtility.FromJson<T>(request.downloadHandler.text);}
                // Invalid success JSON is reported as a malformed response, not a
                // transport failure.
                catch(ArgumentException){failure("The server returned an invalid response."); yield break;}
                success(value);
            }
        }
    }

    [CreateAssetMenu(menuName="ACTOR/Lobby Client Settings")]
    public sealed class LobbyClientSettings : ScriptableObject
    {
        /// <summary>
        /// These are asset defaults, editable per asset in the inspector. refreshInterval is the
        /// number of real-time seconds between background room-list refreshes.
        /// </summary>
        public string apiBaseUrl="http://127.0.0.1:5080";
        public string gameVersion="0.10.0"; public string protocolVersion="4"; public string gameplayScene="MainHallMultiplayer";
        public float refreshInterval=4f;
    }
    /// <summary>
    /// status is compared elsewhere against "Starting", "Ready" and "Running".
    /// </summary>
    [Serializable] public sealed class LobbyInfo{public string lobbyId;public string roomCode;public string displayName;public string status;public string createdAt;public string gameVersion;public string protocolVersion;public string publicHost;public string gameMode;public int gamePort;public int currentPlayers;public int maxPlayers;}
    [Serializable] public sealed class LobbyList{public LobbyInfo[] lobbies;}
    [Serializable] public sealed class JoinInfo{public string lobbyId;public string roomCode;public string host;public string joinTicket;public string expiresAt;public string gameMode;public int port;public bool resume;}
    [Serializable] public sealed class CreateLobbyBody{public string displayName;public string gameMode="Sandbox";public int maxPlayers=8;public string gameVersion;public string protocolVersion;}
    [Serializable] public sealed class JoinLobbyBody{public string playerName;public string gameVersion;public string protocolVersion;}
    [Serializable] public sealed class ResumeLobbyBody{public string resumeCredential;public string gameVersion;public string protocolVersion;public override string ToString()=>"ResumeLobbyBody [private]";}
    [Serializable] public sealed class ApiError{public string code;public string message;}
    [Serializable] public sealed class ErrorEnvelope{public ApiError error;}
}
