/*
 * Carries the local bridge over one bidirectional gRPC call on an HTTP/2-only
 * YetAnotherHttpHandler channel. ConnectAsync builds the handler, channel and call under the gate
 * lock. SendAsync and ReceiveAsync take the live call through Current and turn RpcException into
 * cancellation or transport errors with Translate. DisconnectAsync tries a bounded half-close and
 * then calls Abort. Abort detaches all state under the lock and disposes it on a background task
 * chained into cleanup, leaving stream null so ConnectAsync can run again.
 */
using Cysharp.Net.Http;
using Grpc.Core;
using Grpc.Net.Client;
using Actor.Protocol.Core.V1;
using Actor.Sdk;
using System.Threading;
using System.Threading.Tasks;

namespace Actor.Transport.Grpc;
/// <summary>
/// YetAnotherHttpHandler gRPC transport for the game-side local bridge.
/// </summary>
public sealed class GrpcActorTransport:IActorTransport,System.IDisposable{
    /// <summary>
    /// Process-wide flag: the CompareExchange lets only the first connect of any instance call
    /// SetWorkerThreads(1).
    /// </summary>
    static int workersConfigured;
    readonly object gate = new();
    YetAnotherHttpHandler? handler;
    GrpcChannel? channel;
    AsyncDuplexStreamingCall<GameToRuntime, RuntimeToGame>? stream;
    CancellationTokenSource? lifetime;
    /// <summary>
    /// Accumulates the background disposal tasks started by Abort so DisconnectAsync can wait on
    /// them.
    /// </summary>
    Task cleanup = Task.CompletedTask;
    public Task ConnectAsync(BridgeEndpoint endpoint,CancellationToken cancellation){
        if(endpoint is null)throw new System.ArgumentNullException(nameof(endpoint));
        cancellation.ThrowIfCancellationRequested();
        lock(gate){
            if(stream is not null)throw new System.InvalidOperationException("Transport is already connected.");
            if(Interlocked.CompareExchange(ref workersConfigured,1,0)==0)YetAnotherHttpHandler.SetWorkerThreads(1);
            // Linked source, so both the caller's token and a later Abort cancel the call.
            lifetime=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            handler=new(){Http2Only=true,ConnectTimeout=System.TimeSpan.FromSeconds(3),Http2KeepAliveInterval=System.TimeSpan.FromSeconds(10),Http2KeepAliveTimeout=System.TimeSpan.FromSeconds(3)};
            channel=GrpcChannel.ForAddress(endpoint.Address,new GrpcChannelOptions{HttpHandler=handler,MaxReceiveMessageSize=ActorProtocol.MaxMessageBytes,MaxSendMessageSize=ActorProtocol.MaxMessageBytes});
            var client=new ActorBridge.ActorBridgeClient(channel);
            var metadata = new Metadata{{"x-actor-bridge-token",endpoint.Token}};
            // The token travels as request metadata, so a rejected credential surfaces later, as
            // an RpcException mapped by Translate in SendAsync or ReceiveAsync.
            stream=client.Connect(metadata,cancellationToken:lifetime.Token);
        }
        return Task.CompletedTask;
    }
    public async Task SendAsync(GameToRuntime message,CancellationToken cancellation){
        cancellation.ThrowIfCancellationRequested();
        // With no live call, Current throws TransportClosed instead of a null reference.
        var current=Current();
        try{await current.RequestStream.WriteAsync(message).ConfigureAwait(false);}
        catch(RpcException exception){throw Translate(exception,cancellation);}
    }
    public async Task<RuntimeToGame?> ReceiveAsync(CancellationToken cancellation){
        var current=Current();
        // MoveNext returning false means the runtime ended the stream, which is reported as null.
        try{return await current.ResponseStream.MoveNext(cancellation).ConfigureAwait(false)?current.ResponseStream.Current:null;}
        catch(RpcException exception){throw Translate(exception,cancellation);}
    }
    public async Task DisconnectAsync(CancellationToken cancellation){
        AsyncDuplexStreamingCall<GameToRuntime, RuntimeToGame>? current;
        lock(gate)current=stream;
        System.Exception? completion=null;
        try{
            // An already-cancelled disconnect skips the half-close and goes straight to Abort.
            if(current is not null && !cancellation.IsCancellationRequested){
                var writeCompletion=current.RequestStream.CompleteAsync();
                // The half-close gets at most 500 ms. If the delay wins, the write completion is
                // left unobserved and teardown continues.
                var finished=await Task.WhenAny(writeCompletion,Task.Delay(500,cancellation)).ConfigureAwait(false);
                if(finished==writeCompletion)await writeCompletion.ConfigureAwait(false);
            }
        }catch(System.Exception exception) when(
            exception is RpcException or System.OperationCanceledException or System.ObjectDisposedException
        ) {}
        catch(System.Exception exception)
        {
            // Other failures are held until teardown finishes, then rethrown with their original
            // stack.
            completion=exception;
        }
        Abort();
        Task observed;
        lock(gate)observed=cleanup;
        // Waits at most 500 ms for disposal, ignores the caller's token, and does not throw if
        // cleanup is faulted or still running.
        await Task.WhenAny(observed,Task.Delay(500)).ConfigureAwait(false);
        if(completion is not null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(completion).Throw();
    }
    AsyncDuplexStreamingCall<GameToRuntime, RuntimeToGame> Current(){
        lock(gate)return stream??throw new ActorTransportException("TransportClosed","The local bridge stream is closed.",true);
    }
    static System.Exception Translate(RpcException exception,CancellationToken cancellation){
        // Example: status Cancelled, or a cancelled token, gives OperationCanceledException.
        // PermissionDenied gives BridgeAuthenticationFailed with the flag false. Unavailable falls
        // through to RuntimeUnavailable with the flag true.
        if(cancellation.IsCancellationRequested || exception.StatusCode==StatusCode.Cancelled)return new System.OperationCanceledException("The local bridge operation was cancelled.",exception,cancellation);
        if(exception.StatusCode==StatusCode.PermissionDenied || exception.StatusCode==StatusCode.Unauthenticated)return new ActorTransportException("BridgeAuthenticationFailed","Runtime rejected the bridge credential.",false,exception);
        if(exception.StatusCode==StatusCode.ResourceExhausted || exception.StatusCode==StatusCode.InvalidArgument || exception.StatusCode==StatusCode.DataLoss || exception.StatusCode==StatusCode.Unimplemented)return new ActorTransportException("BridgeProtocolRejected","Runtime rejected the bridge protocol or message limits.",false,exception);
        return new ActorTransportException("RuntimeUnavailable","The local ACTOR Runtime is unavailable or its stream failed.",true,exception);
    }
    public void Abort(){
        CancellationTokenSource? oldLifetime;GrpcChannel? oldChannel;YetAnotherHttpHandler? oldHandler;AsyncDuplexStreamingCall<GameToRuntime, RuntimeToGame>? current;
        // Swapping every field to null under the lock means a repeated or concurrent Abort finds
        // nothing and returns early.
        lock(gate){oldLifetime=lifetime;lifetime=null;current=stream;stream=null;oldChannel=channel;channel=null;oldHandler=handler;handler=null;}
        try{oldLifetime?.Cancel();}catch(System.ObjectDisposedException){}
        current?.Dispose();
        if(oldChannel is null && oldHandler is null && oldLifetime is null)return;
        // Disposal runs off the caller's thread. The nested finally blocks still dispose the
        // handler and token source if disposing the channel throws.
        var operation=Task.Run(()=>{
            try{oldChannel?.Dispose();}
            finally{try{oldHandler?.Dispose();}finally{oldLifetime?.Dispose();}}
        });
        // Chains with WhenAll so earlier disposals stay part of what DisconnectAsync waits on.
        lock(gate)cleanup=Task.WhenAll(cleanup,operation);
    }
    public void Dispose()=>Abort();
}
