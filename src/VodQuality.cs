/*
 * Measures playback quality for one opened item and posts reports to the service. The constructor
 * hooks Sample into the session's Sampled callback. Sample tracks startup time and stalls from
 * native properties, and sends a report when a stall ends and once a minute during playback. Close
 * sends a final report and unhooks. Reports are built on the calling thread and posted without
 * waiting.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;

namespace Norrevel.Windows.Dev;

internal sealed class VodQuality
{
    /// <summary>
    /// A random id shared by every report from this instance.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");
    private readonly HttpClient main;
    private readonly VodSession active;
    private readonly string title, source;
    private readonly long metadata, part;
    private readonly Stopwatch opened = Stopwatch.StartNew(), sinceSent = Stopwatch.StartNew();
    private long startupMs = -1, stallMs;
    private int stalls;
    private Stopwatch? stall;
    private bool closed;

    internal VodQuality(HttpClient main, VodSession active, string title, string source, long metadata, long part)
    {
        this.main = main; this.active = active; this.title = title; this.source = source; this.metadata = metadata; this.part = part;
        active.Sampled = Sample;
    }

    /// <summary>
    /// A missing native player or a missing or unparseable property reads as 0.
    /// </summary>
    private double Number(string name) => double.TryParse(active.Native?.Read(name), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;

    private void Sample()
    {
        if (closed || active.Native is not { } native) return;
        bool buffering = native.Read("paused-for-cache") == "yes";
        bool seeking = native.Read("seeking") == "yes";
        // Startup is the time from construction to the first position past 0 that isn't buffering.
        if (startupMs < 0 && active.Position > 0 && !buffering) startupMs = opened.ElapsedMilliseconds;
        // A stall counts only after startup, and not while seeking or paused.
        if (startupMs >= 0 && stall is null && buffering && !seeking && !active.Paused)
        {
            stalls++; stall = Stopwatch.StartNew();
        }
        else if (stall is not null && !buffering)
        {
            stallMs += stall.ElapsedMilliseconds; stall = null; Send("stall");
        }
        // sinceSent restarts on every send, so a stall report also pushes back the next tick.
        if (sinceSent.Elapsed >= TimeSpan.FromMinutes(1) && !active.Paused) Send("tick");
    }

    internal void Close()
    {
        if (closed) return;
        // A stall still open at close is added to the total.
        if (stall is not null) stallMs += stall.ElapsedMilliseconds;
        Send("close");
        closed = true;
        active.Sampled = null;
    }

    private void Send(string reason)
    {
        sinceSent.Restart();
        // cache-speed is bytes per second, so 625000 becomes 5000 kbps. video-bitrate is divided
        // by 1000.
        var fields = new Dictionary<string, object?> {
            ["session"]=session, ["next_prepared"]=active.NextPrepared ? 1 : 0, ["reason"]=reason, ["client"]="windows",
            ["device"]="Windows " + Environment.OSVersion.Version, ["source"]=source, ["title"]=title,
            ["metadata_id"]=metadata, ["part_id"]=part, ["position_s"]=Math.Round(active.Position), ["duration_s"]=Math.Round(active.Duration),
            ["buffer_s"]=Math.Round(Number("demuxer-cache-duration"),1), ["bandwidth_kbps"]=Math.Round(Number("cache-speed")*8/1000),
            ["stalls"]=stalls, ["stall_ms"]=stallMs, ["dropped_frames"]=Number("frame-drop-count")+Number("decoder-frame-drop-count"),
            ["width"]=Number("video-params/w"), ["height"]=Number("video-params/h"), ["video_kbps"]=Math.Round(Number("video-bitrate")/1000), ["codec"]=active.Native?.Read("video-codec") ?? ""
        };
        // startup_ms is left out until it has been measured, though the trace summary shows -1.
        if (startupMs >= 0) fields["startup_ms"] = startupMs;
        Network(fields);
        var trace = Environment.GetEnvironmentVariable("NORREVEL_PERF_TRACE");
        var summary = JsonSerializer.Serialize(new { reason, startup_ms=startupMs, next_prepared=active.NextPrepared ? 1 : 0, stalls, stall_ms=stallMs });
        var body = new StringContent(JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json");
        // The trace append and the POST run on the thread pool. Every failure is swallowed, and
        // the response is disposed unread.
        _ = Task.Run(async () => { try { if (trace is not null) { try { await File.AppendAllTextAsync(trace, "quality " + summary + "\n"); } catch { } } using (body) using (await main.PostAsync("auth/norrevel/playback-quality", body)) { } } catch { } });
    }

    /// <summary>
    /// Picks the first adapter that is up, isn't loopback and has a gateway, preferring the lowest
    /// IPv4 interface index, and records its type. Speed is in bits per second, so a 1,000,000,000
    /// link is reported as 1000 Mbps on Wi-Fi or 1000000 kbps otherwise. Any failure keeps the
    /// fields set so far.
    /// </summary>
    private static void Network(Dictionary<string, object?> fields)
    {
        try
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus==OperationalStatus.Up
                    && x.NetworkInterfaceType!=NetworkInterfaceType.Loopback
                    && x.GetIPProperties().GatewayAddresses.Count>0)
                .OrderBy(x => x.GetIPProperties().GetIPv4Properties()?.Index ?? int.MaxValue)
                .FirstOrDefault();
            if (adapter is null) return;
            fields["network"] = adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                ? "wifi" : adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "ethernet" : "other";
            if (adapter.Speed > 0)
                fields[adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "wifi_link_mbps" : "net_down_kbps"] =
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? adapter.Speed / 1000000 : adapter.Speed / 1000;
        }
        catch { }
    }
}
