/*
 * Runs only in batch mode, as a scripted check that a social-deduction client can resume its
 * session, and writes its progress to a JSON report. Update drives a fixed sequence. It readies
 * up, then captures the actor's identity, role, life and connection generation once exploration
 * starts with a resume credential. CheckConnected confirms that a resume is refused while still
 * connected, and the sequence then waits for the session's Disconnected event. After reconnecting
 * it compares the resumed state with the capture and resends the old ready command under the old
 * generation; it passes only when Observe sees that command refused and the local character holds
 * still.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using ActorProtocol = QuabeTra.ActorProtocol;
namespace Actor.Networking{
 public sealed class SocialResumeProbe:MonoBehaviour{
  /// <summary>
  /// JsonUtility writes each public field under its own snake_case name. Stage moves from starting
  /// to ready_for_udp_blackhole, transport_disconnected, resumed_hydrated and finally completed.
  /// </summary>
  [Serializable] sealed class Report{public string schema="actor.social-resume-client.v1";public bool completed,passed,credential_memory_ready,connected_resume_rejected,disconnect_observed,same_actor,same_match,same_private_assignment,alive_preserved,higher_generation,hydrated,stale_generation_rejected,own_client_stopped,process_kept_alive,resumed_during_exploration;public string stage="starting",reason_code="";public long created_at_unix_ms,ready_at_unix_ms,disconnected_at_unix_ms,resumed_at_unix_ms;public uint public_kill_cooldown_ms;public int reconnect_attempts,stationary_samples;public double stationary_seconds,duration_seconds;}
  readonly Report report=new Report();
  /// <summary>
  /// actor and match, with the fields below, are captured before the disconnect and are the
  /// baseline every post-resume check compares against.
  /// </summary>
  string output,actor,match;
  ActorProtocol.V1.SocialAlignment alignment;
  ActorProtocol.V1.CrewRole duty;
  ulong generation;
  /// <summary>
  /// The last ready command sent before the disconnect; it is resubmitted after resume, and Observe
  /// matches results to it by CorrelationId.
  /// </summary>
  ActorProtocol.V1.SocialReadyCommand oldIntent;
  MatchSession session;
  NetworkSocialMatch subscribed;
  /// <summary>
  /// All in realtimeSinceStartup seconds. The next* fields are the earliest times an action may
  /// repeat, and stableSince of 0 means no stationary run is in progress.
  /// </summary>
  double started,nextSave,nextReady,nextResume,stableSince;
  /// <summary>
  /// Each flag makes its step happen once: the connected-resume coroutine and the stale ready
  /// submission, which also gates Observe.
  /// </summary>
  bool busyCheckStarted,staleSent;
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Bootstrap(){
   if(!Application.isBatchMode||FindFirstObjectByType<SocialResumeProbe>()!=null)return;
   // The probe is created only when the flag is followed by a path argument, and the path is made
   // absolute so later saves don't depend on the working directory.
   var args=Environment.GetCommandLineArgs();int i=Array.IndexOf(args,"--social-resume-report");if(i<0||i+1>=args.Length)return;
   var root=new GameObject("Opt-in Social Resume Probe");DontDestroyOnLoad(root);root.AddComponent<SocialResumeProbe>().output=Path.GetFullPath(args[i+1]);
  }
  void Awake(){started=Time.realtimeSinceStartupAsDouble;}
  void Update(){
   if(report.completed)return;
   try{
    // A 220-second wall-clock limit covers the whole run, including prerequisites and reconnect
    // attempts.
    double now=Time.realtimeSinceStartupAsDouble;if(now-started>220){Finish(false,"bounded_prerequisite_or_reconnect_timeout");return;}
    // The session is looked up every frame until found; once found it is subscribed exactly once
    // because the field stays set.
    if(session==null){session=FindAnyObjectByType<MatchSession>();if(session!=null)session.Disconnected+=Disconnected;}
    var owner=NetworkSocialMatch.LocalOwner;
    // When LocalOwner changes, the handler moves from the old owner to the new one, so at most one
    // owner feeds Observe.
    if(owner!=subscribed){if(subscribed!=null)subscribed.PermittedEvent-=Observe;subscribed=owner;if(subscribed!=null)subscribed.PermittedEvent+=Observe;}
    if(session==null)return;
    // Before the disconnect the probe readies up and captures state. After it, the branch below
    // verifies the resumed state when connected with own state, and otherwise calls
    // ResumeConnection every 2 seconds while CanResume, counting attempts.
    if(!report.disconnect_observed){
     if(owner==null||!owner.HasOwnState)return;
     // The ready command is resent every 2 seconds while waiting for players.
     if(owner.State.Phase==ActorProtocol.V1.SocialPhase.WaitingForPlayers&&now>=nextReady){nextReady=now+2;oldIntent=new ActorProtocol.V1.SocialReadyCommand{Context=owner.Context(),Ready=true};owner.Submit(oldIntent);}
     // A public kill cooldown under 120000 ms fails the run. Otherwise the capture is refreshed
     // every eligible frame until the disconnect, so the baseline is the last state seen before
     // it.
     if(owner.State.Phase==ActorProtocol.V1.SocialPhase.Exploration&&owner.Own.Life==ActorProtocol.V1.SocialLife.Alive&&session.HasPrivateResumeCredential&&now>=nextReady){report.credential_memory_ready=true;report.public_kill_cooldown_ms=owner.State.KillCooldownMs;if(report.public_kill_cooldown_ms<120000){Finish(false,"public_cooldown_profile_too_short");return;}actor=owner.Self;match=owner.State.MatchId;alignment=owner.Own.Alignment;duty=owner.Own.Duty;generation=owner.Own.ConnectionGeneration;if(!busyCheckStarted){busyCheckStarted=true;StartCoroutine(CheckConnected());}}
    }else if(session.IsConnected&&owner!=null&&owner.HasOwnState){
     // These checks are recomputed on every connected frame after the disconnect.
     report.same_actor=owner.Self==actor;report.same_match=owner.State.MatchId==match;report.same_private_assignment=owner.Own.Alignment==alignment&&owner.Own.Duty==duty;report.alive_preserved=owner.Own.Life==ActorProtocol.V1.SocialLife.Alive;report.higher_generation=owner.Own.ConnectionGeneration>generation;report.resumed_during_exploration=owner.State.Phase==ActorProtocol.V1.SocialPhase.Exploration;
     // Hydration needs every listed stream to be addressed to the captured match, and the task and
     // waiting streams also to the captured actor.
     report.hydrated=owner.Tasks.RecipientActorId==actor&&owner.Tasks.MatchId==match&&owner.TaskWork.RecipientActorId==actor&&owner.TaskWork.MatchId==match&&owner.Waiting.RecipientActorId==actor&&owner.Waiting.MatchId==match&&owner.Meeting.MatchId==match&&owner.Emergency.MatchId==match;
     // Any identity, life, generation or phase mismatch fails at once, whereas missing hydration
     // just waits for a later frame.
     if(!report.same_actor||!report.same_match||!report.same_private_assignment||!report.alive_preserved||!report.higher_generation||!report.resumed_during_exploration){Finish(false,"resumed_identity_life_or_generation_mismatch");return;}
     // resumed_at_unix_ms is stamped only on the first hydrated frame.
     if(report.hydrated){report.stage="resumed_hydrated";if(report.resumed_at_unix_ms==0)report.resumed_at_unix_ms=Utc;
      // The pre-disconnect command is reused, or one is built if none was sent. Its context
      // generation is forced back to the captured value, so the server should see a stale
      // connection.
      if(!staleSent){staleSent=true;if(oldIntent==null)oldIntent=new ActorProtocol.V1.SocialReadyCommand{Context=owner.Context(),Ready=true};oldIntent.Context.ConnectionGeneration=generation;owner.Submit(oldIntent);}
      var local=owner.GetComponent<NetworkCharacter>();
      // A frame counts as stationary when the authoritative snapshot is at most 0.5 s old and
      // speed is at most 0.05 (0.0025 is 0.05 squared). Any other frame resets the run, and the
      // stop needs at least 4 consecutive samples spanning at least 2 s.
      if(local.HasAuthoritativeSnapshot&&local.AuthoritativeSnapshotAge<=.5f&&local.AuthoritativeVelocity.sqrMagnitude<=.0025f){if(stableSince<=0)stableSince=now;report.stationary_samples++;report.stationary_seconds=now-stableSince;report.own_client_stopped=report.stationary_samples>=4&&report.stationary_seconds>=2;}else{stableSince=0;report.stationary_samples=0;report.stationary_seconds=0;}
      // Without both conditions the loop keeps checking until the 220-second limit.
      if(report.own_client_stopped&&report.stale_generation_rejected)Finish(true,"authoritative_resume_verified");
     }
    }else if(report.disconnect_observed&&session.CanResume&&now>=nextResume){nextResume=now+2;report.reconnect_attempts++;session.ResumeConnection();}
    // The report is saved every 0.25 s, but only on frames that reach this point; the early
    // returns above skip it.
    if(now>=nextSave){nextSave=now+.25;Save();}
   }catch(Exception){Finish(false,"probe_failed");}
  }
  /// <summary>
  /// Waits 3 real seconds, then lets the session report whether a resume attempt made while
  /// connected was refused. Only a refusal sets ready_at_unix_ms, which Disconnected needs before
  /// it counts a drop.
  /// </summary>
  IEnumerator CheckConnected(){
   yield return new WaitForSecondsRealtime(3);
   yield return session.ProbeConnectedResumeRejected(value=>report.connected_resume_rejected=value);
   if(!report.connected_resume_rejected){Finish(false,"connected_resume_not_rejected");yield break;}
   report.stage="ready_for_udp_blackhole";report.ready_at_unix_ms=Utc;Save();
  }
  /// <summary>
  /// Drops before ready_at_unix_ms is set, or after completion, are ignored.
  /// </summary>
  void Disconnected(string _){if(report.ready_at_unix_ms==0||report.completed)return;report.disconnect_observed=true;report.disconnected_at_unix_ms=Utc;report.stage="transport_disconnected";Save();}
  /// <summary>
  /// Only the result for the resent command counts: same correlation id, Ready action, neither
  /// accepted nor completed, and reason code connection_changed.
  /// </summary>
  void Observe(Google.Protobuf.IMessage payload){if(!staleSent||payload is not ActorProtocol.V1.SocialActionResultEvent r||oldIntent==null)return;if(r.CorrelationId==oldIntent.Context.CorrelationId&&r.Action==ActorProtocol.V1.SocialAction.Ready&&!r.Accepted&&!r.Completed&&r.ReasonCode=="connection_changed")report.stale_generation_rejected=true;}
  /// <summary>
  /// Setting completed makes every later Update return at once.
  /// </summary>
  void Finish(bool passed,string reason){report.completed=true;report.passed=passed;report.reason_code=reason;report.stage="completed";report.process_kept_alive=true;Save();}
  static long Utc=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  /// <summary>
  /// Skips saving when no output path was set. The report is written to a .tmp file first and then
  /// swapped in with File.Replace or File.Move, so the report path never holds a half-written file.
  /// created_at_unix_ms is restamped on every save.
  /// </summary>
  void Save(){if(string.IsNullOrEmpty(output))return;report.created_at_unix_ms=Utc;report.duration_seconds=Time.realtimeSinceStartupAsDouble-started;Directory.CreateDirectory(Path.GetDirectoryName(output));var temp=output+".tmp";File.WriteAllText(temp,JsonUtility.ToJson(report,true));if(File.Exists(output))File.Replace(temp,output,null);else File.Move(temp,output);}
  void OnDestroy(){if(session!=null)session.Disconnected-=Disconnected;if(subscribed!=null)subscribed.PermittedEvent-=Observe;}
 }
}
