/*
 * Sends JSON requests to the site's desktop API and turns connection failures and error responses
 * into ApiException, carrying a status, message, retry delay and plan-limit flag. The access and
 * refresh tokens are loaded from the secret store once, refreshed by one caller at a time when
 * expired, and written back whenever they change. A generation Guid, replaced by Store and Clear,
 * lets a call already in flight see that the session changed under it. Such a call then reports
 * 401 instead of using or clearing the newer session. Request is the common entry point, and
 * Submit builds a job body for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
namespace Solrito.Core;
public sealed class ApiException:Exception
{
    /// <summary>
    /// Status 0 marks a failure with no usable HTTP response, such as no connection or an
    /// unreadable body, and RetryAfter defaults to 5 seconds.
    /// </summary>
    public ApiException(int status,string message,double retryAfter=5,bool planLimit=false):base(message){Status=status;RetryAfter=retryAfter;PlanLimit=planLimit;}
    public int Status{get;}
    public double RetryAfter{get;}
    public bool PlanLimit{get;}
}
public sealed class ApiClient
{
    // SOLRITO_SITE points the app at another site, such as the stand-in on this machine.
    public static readonly Uri Base=new(Environment.GetEnvironmentVariable("SOLRITO_SITE") is{Length:>0}site?site:"https://solrito.com");
    const string Prefix="/api/desktop/v1";
    const string TokenName="session";
    readonly HttpClient http;
    readonly ISecretStore secrets;
    readonly Func<DateTimeOffset> now;
    readonly SemaphoreSlim refreshing=new(1,1);
    TokenSet? tokens;
    Guid generation=Guid.NewGuid();
    public static Uri Site(string path)=>new(Base,path);
    public ApiClient(ISecretStore secrets,HttpMessageHandler? handler=null,Func<DateTimeOffset>? now=null)
    {
        this.secrets=secrets;this.now=now??(()=>DateTimeOffset.UtcNow);
        // With cookies and redirects turned off, sign-in rests on the bearer header alone, and a
        // redirect comes back as a non-success status that is thrown as an ApiException.
        handler??=new SocketsHttpHandler{UseCookies=false,AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.All};
        http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(60)};
        // A stored token set that cannot be read or parsed leaves the client signed out instead of
        // failing construction.
        try{var data=secrets.Read(TokenName);if(data!=null)tokens=JsonSerializer.Deserialize<TokenSet>(data);}
        catch(Exception error)when(error is JsonException||error is System.Security.Cryptography.CryptographicException||error is System.IO.IOException)
        {tokens=null;}
    }
    public bool HasSession=>tokens!=null;
    /// <summary>
    /// Store starts a new generation so that calls begun under the old session are rejected, while
    /// Persist, which refresh uses, keeps the generation and stamps ReceivedAt from the injected
    /// clock.
    /// </summary>
    public void Store(TokenSet value){generation=Guid.NewGuid();Persist(value);}
    void Persist(TokenSet value){value.ReceivedAt=now();secrets.Write(TokenName,JsonSerializer.SerializeToUtf8Bytes(value));tokens=value;}
    public void Clear(){generation=Guid.NewGuid();tokens=null;secrets.Delete(TokenName);}
    async Task<byte[]> Send(string path,HttpMethod method,byte[]? body,string? bearer,string?key)
    {
        using var request=new HttpRequestMessage(method,new Uri(Base,Prefix+path));
        request.Headers.Accept.Add(new("application/json"));
        request.Headers.AcceptLanguage.Add(new(L10n.Language));
        if(body!=null)request.Content=new ByteArrayContent(body){Headers={ContentType=new("application/json")}};
        if(bearer!=null)request.Headers.Authorization=new("Bearer",bearer);
        if(key!=null)request.Headers.Add("Idempotency-Key",key);
        HttpResponseMessage response;
        // The 60-second client timeout arrives as TaskCanceledException and is reported with
        // status 0, the same as a failed connection.
        try{response=await http.SendAsync(request);}
        catch(Exception error)when(error is HttpRequestException||error is TaskCanceledException)
        {throw new ApiException(0,"Server unavailable.");}
        using(response)
        {
            byte[] data;
            try{data=await response.Content.ReadAsByteArrayAsync();}
            catch(Exception error)when(error is HttpRequestException||error is System.IO.IOException||error is TaskCanceledException)
            {throw new ApiException(0,"Server unavailable.");}
            if(response.IsSuccessStatusCode)return data;
            var message="The request could not be completed.";
            try
            {
                // A non-empty string "detail" in the error body replaces the generic message, and
                // a body that is not JSON keeps the generic one.
                if(JsonNode.Parse(data)?["detail"]is JsonValue value&&value.TryGetValue<string>(out var detail)&&detail.Length>0)message=detail;
            }
            catch(JsonException){}
            // Only the delta form of Retry-After is read: "Retry-After: 30" gives 30, while a date
            // form or a missing header gives 5.
            var retry=response.Headers.RetryAfter?.Delta?.TotalSeconds??5;
            var planLimit=response.Headers.TryGetValues("X-Solrito-Plan-Limit",out var limits)&&limits.FirstOrDefault()=="1";
            throw new ApiException((int)response.StatusCode,message,retry,planLimit);
        }
    }
    async Task<string> Access()
    {
        if(tokens==null)throw new ApiException(401,"Sign in to Solrito again.");
        if(!tokens.Expired(now()))return tokens.AccessToken;
        // The generation is captured before waiting, so a Store or Clear that runs during the wait
        // makes this call fail with 401.
        var mine=generation;await refreshing.WaitAsync();
        try
        {
            if(generation!=mine||tokens==null)throw new ApiException(401,"Sign in to Solrito again.");
            // Another caller may have refreshed while this one waited, which keeps it to one
            // refresh per expiry.
            if(!tokens.Expired(now()))return tokens.AccessToken;
            try
            {
                var body=JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string,string>{["refresh_token"]=tokens.RefreshToken});
                var updated=JsonSerializer.Deserialize<TokenSet>(await Send("/auth/refresh",HttpMethod.Post,body,null,null))??throw new ApiException(0,"Server unavailable.");
                if(generation!=mine)throw new ApiException(401,"Sign in to Solrito again.");
                Persist(updated);return updated.AccessToken;
            }
            catch(ApiException error)when(error.Status==401)
            {if(generation==mine)Clear();throw;}
        }
        finally{refreshing.Release();}
    }
    public async Task<T> Request<T>(string path,HttpMethod?method=null,JsonObject?body=null,string?key=null,bool authenticated=true)
    {
        string? bearer=authenticated?await Access():null;
        var mine=generation;
        try
        {
            var data=await Send(path,method??HttpMethod.Get,body==null?null:Encoding.UTF8.GetBytes(body.ToJsonString(Json.Options)),bearer,key);
            // A Store or Clear that happened while the request was in flight discards its response
            // as 401.
            if(authenticated&&generation!=mine)throw new ApiException(401,"Sign in to Solrito again.");
            try{return JsonSerializer.Deserialize<T>(data,Json.Options)??throw new ApiException(0,"Server unavailable.");}
            catch(JsonException){throw new ApiException(0,"Server unavailable.");}
        }
        catch(ApiException error)when(error.Status==401&&authenticated)
        {if(generation==mine)Clear();throw;}
    }
    /// <summary>Starts a job; the same Key sent again names the same job. Unset fields are left out.</summary>
    public Task<JobResult> Submit(PendingJob job)
    {
        // The text goes out both as its own field and inside the serialized document, and unset
        // optional fields are left out.
        var body=new JsonObject{["text"]=job.Document.Text,["document"]=JsonSerializer.SerializeToNode(job.Document,Json.Options),["language"]=job.Language};
        if(job.StyleRevision!=null)body["style_revision"]=job.StyleRevision;
        if(job.TranslationTarget is{}target)body["translation_target"]=target.Code();
        return Request<JobResult>("/"+job.Mode.Endpoint(),HttpMethod.Post,body,job.Key);
    }
}
public sealed class EmptyResponse{public EmptyResponse(){}}
