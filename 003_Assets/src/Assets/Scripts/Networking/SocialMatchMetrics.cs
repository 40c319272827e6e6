/*
 * Collects server-side timing and resource samples during a match and writes them as one JSON
 * report. The single live component is reached through a static field set in Awake, and the static
 * Record methods return early when no component exists. FixedUpdate and Update count physics ticks
 * and frames only while the NetworkManager is running as server. SavePostgame combines the
 * accumulated samples with the process CPU time and peak working set.
 */
using System; using System.IO; using System.Linq; using System.Collections.Generic; using System.Diagnostics; using Unity.Netcode; using UnityEngine;
namespace Actor.Networking{
// Server-only responsiveness/resource metrics.  It only records samples and
// writes a postgame report; it never changes match state.
internal sealed class SocialMatchMetrics:MonoBehaviour{
    private static SocialMatchMetrics active;
    /// <summary>
    /// Adds a component only when no instance has registered itself in Awake, so repeated calls
    /// after that add nothing.
    /// </summary>
    internal static void Ensure(GameObject root){if(active==null)root.AddComponent<SocialMatchMetrics>();}
    // Fixed-slot ring of the latest samples; the maximum covers all samples.
    private sealed class Samples{private readonly double[] values=new double[1024];internal long Count;internal double Maximum;
        /// <summary>
        /// Count++ modulo the array length overwrites the oldest slot once 1024 samples exist: the
        /// 1025th sample (Count 1024) lands in slot 0. Negative, NaN and infinite values are
        /// dropped from both the ring and the maximum.
        /// </summary>
        internal void Add(double value){if(double.IsFinite(value)&&value>=0){values[Count++%values.Length]=value;Maximum=Math.Max(Maximum,value);}}
        /// <summary>
        /// Nearest-rank percentile over the filled slots only. With n=1024 the index is
        /// ceil(972.8)-1=972, and with n=1 it is ceil(0.95)-1=0. An empty ring reports 0.
        /// </summary>
        internal double P95(){int n=(int)Math.Min(Count,values.Length);if(n==0)return 0;return values.Take(n).OrderBy(x=>x).ToArray()[Math.Min(n-1,(int)Math.Ceiling(n*.95)-1)];}}
    private readonly Samples visibility=new Samples(), refresh=new Samples();
    private readonly Dictionary<string,Payload> payloads=new Dictionary<string,Payload>();
    private double started,observerPairs;
    private double cpuStarted;private long ticks,frames,observerSamples;
    private void Awake(){active=this;started=Time.realtimeSinceStartupAsDouble;
        using(var p=Process.GetCurrentProcess())cpuStarted=p.TotalProcessorTime.TotalSeconds;}
    private void OnDestroy(){if(active==this)active=null;}
    private void FixedUpdate(){if(NetworkManager.Singleton!=null&&NetworkManager.Singleton.IsServer)ticks++;}
    private void Update(){if(NetworkManager.Singleton!=null&&NetworkManager.Singleton.IsServer)frames++;}
    public static void RecordVisibility(double milliseconds,int visibleObserverPairs){if(active==null)return;
        // A negative pair count is clamped to 0 but still counts as a sample, so it lowers the
        // reported mean.
        active.visibility.Add(milliseconds);active.observerPairs+=Math.Max(0,visibleObserverPairs);active.observerSamples++;}
    internal static void RecordRefresh(double milliseconds){if(active!=null)active.refresh.Add(milliseconds);}
    internal static void RecordPayload(string actor,int bytes){if(active==null||string.IsNullOrEmpty(actor)||bytes<0)return;
        // At most 32 actors are tracked. A new actor past that limit is ignored, while actors
        // already tracked keep accumulating.
        if(!active.payloads.TryGetValue(actor,out var p)){if(active.payloads.Count>=32)return;active.payloads[actor]=p=new Payload{actor_id=actor};}
        p.bytes+=bytes;p.messages++;}
    // Records the social World an observer receives, counted against an
    // actor whose payload is already tracked.
    internal static void RecordWorld(string actor,int visibleActors){if(active==null||!active.payloads.TryGetValue(actor,out var p))return;
        // Never creates an entry, so world samples for an actor without a recorded payload are
        // lost. The maximum starts at 0, so a negative count cannot lower it.
        p.world_samples++;p.visible_actor_total+=Math.Max(0,visibleActors);p.visible_actor_max=Math.Max(p.visible_actor_max,visibleActors);}
    [Serializable]private sealed class Payload{public string actor_id;public long bytes,messages,world_samples,visible_actor_total;public int visible_actor_max;}

    [Serializable]private sealed class Report{
        public string schema="actor.social-performance.v1";public string match_id;
        public string scope="server session initialization through GameOver";
        public double elapsed_seconds,physics_ticks_per_second,mean_update_rate;
        public double server_process_cpu_seconds,server_cpu_percent_one_core;public long server_peak_working_set_bytes;
        public long physics_ticks,update_frames,visibility_samples,refresh_samples;
        public double visibility_p95_ms,visibility_max_ms,refresh_p95_ms,refresh_max_ms;
        public string percentile_window="latest 1024 samples; maximum covers all samples";
        public double mean_observer_pairs;public long observer_pair_samples;
        public string payload_scope="social protobuf payloads only; excludes RPC/NGO/UDP headers, transforms, spawn and Standard communication";
        public Payload[] social_payloads;}
    internal static void SavePostgame(string directory,string match){if(active==null||string.IsNullOrEmpty(directory))return;var m=active;
        // Both elapsed time and CPU time are measured from Awake. CPU time is clamped so it never
        // goes negative.
        double elapsed=Time.realtimeSinceStartupAsDouble-m.started;using var process=Process.GetCurrentProcess();double cpu=Math.Max(0,process.TotalProcessorTime.TotalSeconds-m.cpuStarted);
        // Rates fall back to 0 when elapsed is 0. CPU percent can exceed 100 because processor
        // time sums all threads: 30 CPU seconds over 20 elapsed gives 150. Payloads are sorted by
        // actor id so the report order is stable.
        var report=new Report{match_id=match,elapsed_seconds=elapsed,physics_ticks=m.ticks,update_frames=m.frames,server_process_cpu_seconds=cpu,
            server_cpu_percent_one_core=elapsed>0?cpu/elapsed*100:0,server_peak_working_set_bytes=process.PeakWorkingSet64,physics_ticks_per_second=elapsed>0?m.ticks/elapsed:0,mean_update_rate=elapsed>0?m.frames/elapsed:0,
            visibility_samples=m.visibility.Count,refresh_samples=m.refresh.Count,visibility_p95_ms=m.visibility.P95(),visibility_max_ms=m.visibility.Maximum,
            refresh_p95_ms=m.refresh.P95(),refresh_max_ms=m.refresh.Maximum,
            observer_pair_samples=m.observerSamples,mean_observer_pairs=m.observerSamples>0?m.observerPairs/m.observerSamples:0,
            social_payloads=m.payloads.Values.OrderBy(p=>p.actor_id).ToArray()};
        // Writes the file as the match id plus ".performance.json", replacing any earlier report
        // for the same match.
        File.WriteAllText(Path.Combine(directory,match+".performance.json"),JsonUtility.ToJson(report,true)+"\n");
    }}
}
