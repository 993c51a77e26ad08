/*
 * Drives the app's own live TV and poster code through scripted scenarios and writes each outcome
 * as a single-line JSON report. Each check sets the shared session fields (device, api,
 * liveAllowed, isAdmin, tab) itself, either against a local LiveFixture or from the stored
 * developer login. It then advances Program.Stage or a local stage string so that a failure report
 * names the step that threw. Any exception becomes a failure report plus exit code 1. The live
 * checks always end by stopping playback and closing the window, and the poster check only closes
 * it. RedesignActualScene builds a scene from a real account and leaves the window open.
 */
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
    async Task CheckLivePlayback()
    {
        // The exit-only mode runs the smaller exit scenario instead and writes to the same
        // LivePlaybackCheck file.
        if(Program.LiveExitOnly){await CheckLiveExit();return;}
        var checks=new List<string>();
        // A failed check throws with its name, so checks holds only the checks that passed.
        void Ensure(bool ok,string name){if(!ok)throw new InvalidDataException(name);checks.Add(name);}
        // Declared outside the try so the catch and finally can report on and dispose the fixture
        // even when construction failed; hence the null-conditional reads there.
        LiveFixture?fixture=null;
        int media=0;
        try
        {
            // The window is hidden, so this run depends only on app state and never on anything
            // drawn on screen.
            window.AppWindow.Hide();
            fixture=new(Program.LiveAssets);
            device="fixture-device";
            api=Client(fixture.Origin,"fixture-live-token");
            liveAllowed=true;isAdmin=true;tab="Live TV";LiveTestSilent=true;
            Program.Stage="live-catalogue-guide";
            await LoadLivePage(contentGeneration);
            // Expects the fixture's two channels to yield three groups. The guide entry spans from
            // 5 minutes ago to 20 minutes ahead, so it is current and must come back alone.
            // Single() throws for zero or several entries, which ends the run as a failure.
            Ensure(liveChannels.Length==2 && live.Groups.Items.Count==3 && LiveWire.Guide(liveChannels[0],[new(1,"guide",DateTimeOffset.UtcNow.AddMinutes(-5),DateTimeOffset.UtcNow.AddMinutes(20))]).Single().Title=="guide","dynamic-channel-groups-and-guide-before-fallback");
            Program.Stage="live-hls-scope";
            // The relay is scoped to channel 1 and to the fixture origin, so the rewritten
            // playlists below may reference only that channel.
            var relay=new LiveRelay(fixture.Origin,1,new(fixture.Origin,"schedule/1/playlist.m3u8?ticket=fixture-ticket-1"),null);
            try
            {
                // The child playlist carries a key, an init map and a segment, all under
                // /schedule/1 with the ticket. After rewriting, neither the ticket nor any
                // /schedule/ path may remain.
                var child=relay.Rewrite("#EXTM3U\n#EXT-X-KEY:METHOD=AES-128,URI=\"/schedule/1/resource/key?ticket=fixture-ticket-1\"\n#EXT-X-MAP:URI=\"/schedule/1/decrypted/init.mp4?ticket=fixture-ticket-1\"\n#EXTINF:2,\n/schedule/1/decrypted/segment-000.ts?ticket=fixture-ticket-1\n",fixture.Origin);
                Ensure(!child.Contains("fixture-ticket") && !child.Contains("/schedule/"),"hls-child-key-and-map-use-loopback-capabilities");
                int rejected=0;
                // Each bad line must raise InvalidDataException to be counted. Any other exception
                // type escapes to the outer catch and fails the whole run.
                foreach(var bad in new[]{"https://external.invalid/file.ts","/schedule/2/playlist.m3u8"}) try{relay.Rewrite("#EXTM3U\n"+bad,fixture.Origin);}catch(InvalidDataException){rejected++;}
                Ensure(rejected==2,"hls-rejects-other-origins-and-channels");
            }
            finally{await relay.DisposeAsync();}
            root.UpdateLayout();
            Program.Stage="live-native-channel1";
            await StartLiveChannel(liveChannels[0]);
            // The session object is captured now because switching channels replaces liveSession,
            // and the later checks still need this first one.
            var first=liveSession??throw new InvalidDataException();await WaitFor(()=>first.Ready && first.ControlConnections>0,20000);
            // Besides reading the decoded width, this requires that the fixture saw no unexpected
            // watch calls, so only live presence traffic is allowed.
            Ensure(first.Native?.Read("video-params/w")=="640" && fixture.UnexpectedWatch==0,"channel-click-starts-native-hls-with-live-presence-only");
            Program.Stage="live-switch-channel2";
            await StartLiveChannel(liveChannels[1]);
            var second=liveSession??throw new InvalidDataException();await WaitFor(()=>second.Ready && second.ControlConnections>0,20000);
            // Switching must end the first session and send a stop presence event for channel 1
            // before channel 2 is counted as running.
            Ensure(first.Ended && second.ChannelId==2 && fixture.Presence.Any(x=>x.Channel==1&&x.Event=="stop"),"channel-switch-stops-old-native-and-presence");
            Program.Stage="live-server-reset";
            await fixture.Control(2,"live_session_reset");
            // The reset is only confirmed once the native player has loaded at least twice and is
            // ready again.
            await WaitFor(()=>second.Loads>=2&&second.Ready,20000);
            Ensure(fixture.RecoveryTickets>=1,"server-reset-reopens-with-recovery-ticket-at-live-edge");
            Program.Stage="live-server-force-stop";
            // Media requests are counted before the force stop, so the report shows the traffic up
            // to that point.
            media=fixture.MediaRequests;
            // Success here means the session is gone while the live page is still open.
            await fixture.Control(2,"force_stop");await WaitFor(()=>liveSession==null&&liveOpen,20000);
            Ensure(second.Ended && liveOpen && !fixture.CredentialLeak && !fixture.ScopeBad && fixture.UnexpectedWatch==0 && fixture.Presence.Any(x=>x.Channel==2&&x.Event=="stop"),"server-force-stop-keeps-channel-page-and-releases-player");
            File.WriteAllText(Program.LivePlaybackCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=true,checks,ticket_requests=fixture.Tickets,recovery_tickets=fixture.RecoveryTickets,media_requests=media,scope="new Live app-owned self-drive, nested HLS synthetic native decode and control WS; no prior VOD suites or physical-input/audio claim"})+"\n");
        }
        catch(Exception e)
        {
            Environment.ExitCode=1;
            // Session and fixture values may be null depending on where the failure happened, so
            // they are read null-safely and serialize as null.
            File.WriteAllText(Program.LivePlaybackCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=false,stage=Program.Stage,completed_checks=checks,failure_type=e.GetType().Name,session_failure=liveSession?.Failure,session_stage=liveSession?.Stage,native_loads=liveSession?.Loads,media_requests=fixture?.MediaRequests,tickets=fixture?.Tickets})+"\n");
        }
        finally
        {
            // The silent flag is cleared before StopLive, so the stop runs with normal status
            // handling.
            LiveTestSilent=false;
            await StopLive(false,"stopped");
            // Disposed only after StopLive, so the player and presence shutdown can still reach
            // the fixture.
            if(fixture is not null)await fixture.DisposeAsync();
            windowCloseReady=true;
            window.Close();
        }
    }

    async Task CheckLiveClick()
    {
        LiveFixture? fixture=null;
        var checks=new List<string>();
        // A failed check throws with its name, so checks holds only the checks that passed.
        void Ensure(bool ok,string name){if(!ok)throw new InvalidDataException(name);checks.Add(name);}
        try
        {
            fixture=new(Program.LiveAssets);
            // The gate holds the fixture's ticket response. RunContinuationsAsynchronously stops
            // SetResult from running the waiting open inline on this method's thread.
            fixture.TicketGate=new(TaskCreationOptions.RunContinuationsAsynchronously);
            device="fixture-device";
            api=Client(fixture.Origin,"fixture-live-token");
            liveAllowed=true;isAdmin=true;tab="Live TV";LiveTestSilent=true;
            await LoadLivePage(contentGeneration);
            root.UpdateLayout();
            await Task.Delay(150);
            // ChannelButtons is indexed by channel id; the Id==1 check below confirms the button
            // matches the key.
            var button=live.ChannelButtons[1];
            // Channel actions must come from the button itself, so item clicks on the list are
            // required to be disabled.
            Ensure(button.IsLoaded && button.ActualWidth>100 && button.Channel.Id==1 && !live.Channels.IsItemClickEnabled,"loaded-native-button-owns-channel-action");
            // Not awaited: the open stays pending on the gate while a repeat press is tested.
            var opening=button.Activate();
            await WaitFor(()=>fixture.Tickets==1);
            await button.Activate();
            // The repeat press returns while the first open is still held. It must not request a
            // second ticket, and the status text must carry the pending-state wording.
            Ensure(fixture.Tickets==1 && live.Status.Text.Contains("연결"),"pending-repeat-gives-feedback-without-duplicate-ticket");
            fixture.TicketGate.SetResult();
            await opening;
            var active=liveSession??throw new InvalidDataException();
            Ensure(active.Ready && active.ChannelId==1,"button-action-starts-hls");
            var firstNative=active.Native;
            await button.Activate();
            // Pressing the playing channel again keeps the same session object. It fetches a
            // second ticket and replaces the native player, so Loads goes from 1 to 2.
            Ensure(active==liveSession && active.Loads==2 && active.Ready && firstNative!=active.Native && fixture.Tickets==2,"same-channel-button-reopens-at-live-edge");
            await Task.Delay(300);
            var display=active.DisplayFacts();
            File.WriteAllText(Program.LiveDisplayCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=true,checks,display,scope="new native Button action / pending / same-channel boundaries; app-owned self-drive, no OS input or desktop pixel claim"})+"\n");
        }
        catch(Exception e)
        {
            Environment.ExitCode=1;
            File.WriteAllText(Program.LiveDisplayCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=false,stage=Program.Stage,checks,failure_type=e.GetType().Name,live_failure=lastLiveFailure})+"\n");
        }
        finally
        {
            LiveTestSilent=false;
            // Releases a ticket request still held if the run failed before SetResult.
            // TrySetResult does nothing when the gate is already set.
            fixture?.TicketGate?.TrySetResult();
            await StopLive(false,"stopped");
            if(fixture is not null)await fixture.DisposeAsync();
            windowCloseReady=true;
            window.Close();
        }
    }

    async Task CheckLiveDisplayActual()
    {
        long channelId=0;string stage="session";
        object? display=null;
        try
        {
            window.Title="NORREVEL · KBS1 재생 확인 · 개발판 10.1";
            // Uses the stored developer profile and real server instead of a fixture; a missing
            // file, login or token ends the run as a failure.
            device=File.ReadAllText(Path.Combine(DevProfile.Root,"device-id.txt")).Trim();
            remembered=SecureLoginStore.Read(DevProfile.Root,device)??throw new InvalidDataException();
            if(remembered.Token is null)throw new InvalidDataException();
            api=Client(Endpoint(remembered.Server),remembered.Token);
            using var response=await api.GetAsync("auth/me");
            response.EnsureSuccessStatusCode();
            using var auth=JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Admin status requires a literal JSON true, and a missing property counts as false.
            isAdmin=auth.RootElement.TryGetProperty("is_admin",out var admin)&&admin.ValueKind==JsonValueKind.True;
            // GetProperty and GetBoolean throw if live_tv or its enabled flag is absent or not a
            // boolean, which fails the run.
            var liveJson=auth.RootElement.GetProperty("live_tv");
            liveAllowed=liveJson.GetProperty("enabled").GetBoolean();
            livePeer=CatalogRules.Number(liveJson,"server_id");
            tab="Live TV";
            stage="kbs1-channel-button";
            await LoadLivePage(contentGeneration);
            // Spaces are removed and case is ignored before matching. First throws when no channel
            // matches.
            var kbs=liveChannels.First(x=>x.Name.Replace(" ","").Contains("KBS1",StringComparison.OrdinalIgnoreCase));
            channelId=kbs.Id;
            root.UpdateLayout();
            // The button is the only route into playback here, and the wait is capped at 55
            // seconds; a timeout is reported through its exception type.
            await live.ChannelButtons[kbs.Id].Activate().WaitAsync(TimeSpan.FromSeconds(55));
            var active=liveSession??throw new InvalidDataException();
            if(!active.Ready||active.Native is null)throw new InvalidDataException();
            stage="native-output-frame";
            // Gives the player time to present frames before the screenshots are taken.
            await Task.Delay(2200);
            display=active.DisplayFacts();
            var frame=Program.LiveDisplayCheck+".video.png";var output=Program.LiveDisplayCheck+".render.png";
            // Two captures are written beside the report: the decoded video frame and the rendered
            // window output.
            active.Native!.Command(["screenshot-to-file",frame,"video"]);
            active.Native.Command(["screenshot-to-file",output,"window"]);
            var decodedFrame=await LiveFrameFacts(frame);var outputFrame=await LiveFrameFacts(output);
            File.WriteAllText(Program.LiveDisplayCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=true,stage,selected_channel=channelId,channel_count=liveChannels.Length,display,decoded_frame=decodedFrame,rendered_frame=outputFrame,hardware_decoder=active.Native.Read("hwdec-current"),video_format=active.Native.Read("video-format"),output_width=active.Native.Read("video-out-params/w"),output_height=active.Native.Read("video-out-params/h"),media_requests=active.RelayRequests,media_bytes=active.RelayBytes,scope="actual KBS1 via channel Button action, native decoded/output frame; no desktop capture or physical input/audio claim",server_changed=false})+"\n");
        }
        catch(Exception e)
        {
            Environment.ExitCode=1;
            File.WriteAllText(Program.LiveDisplayCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=false,stage,selected_channel=channelId,display,failure_type=e.GetType().Name,live_failure=lastLiveFailure,current=liveSession?.DisplayFacts()})+"\n");
        }
        finally
        {
            await StopLive(false,"stopped");
            windowCloseReady=true;
            window.Close();
        }
    }

    async Task CheckLiveExit()
    {
        var checks=new List<string>();
        LiveFixture? fixture=null;
        try
        {
            window.AppWindow.Hide();fixture=new(Program.LiveAssets);
            device="fixture-device";api=Client(fixture.Origin,"fixture-live-token");
            liveAllowed=true;isAdmin=true;tab="Live TV";
            await LoadLivePage(contentGeneration);
            Program.Stage="live-open-source-failure";
            // With livePeer set to 99 the open must fail early: no session, no preparing status
            // and no ticket request.
            livePeer=99;
            await StartLiveChannel(liveChannels[0]);
            if(liveSession is not null||live.Status.Text=="방송을 준비하고 있습니다…"||fixture.Tickets!=0)throw new InvalidDataException();
            checks.Add("source-authentication-failure-leaves-actionable-channel-page");
            Program.Stage="live-idle-exit";
            // Immersive mode is entered first, so that dismissing the page has to undo it as well.
            SetLiveImmersive(true);
            DismissLive();
            // The header row is what the immersive live page covered, and the body what it took
            // the place of.
            var header=windowChrome!;
            // After leaving, the live layer must be collapsed and back in row 1, with the header
            // and the body visible again.
            if(liveOpen||liveLayer.Visibility!=Visibility.Collapsed||Grid.GetRow(liveLayer)!=1||header.Visibility!=Visibility.Visible||body.Visibility!=Visibility.Visible)throw new InvalidDataException();
            checks.Add("leaving-idle-live-restores-header-and-content-row");
            File.WriteAllText(Program.LivePlaybackCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=true,checks,scope="new source-open failure and idle exit only; prior 7 checks not repeated"})+"\n");
        }
        catch(Exception e)
        {
            Environment.ExitCode=1;
            File.WriteAllText(Program.LivePlaybackCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=false,stage=Program.Stage,completed_checks=checks,failure_type=e.GetType().Name})+"\n");
        }
        finally
        {
            await StopLive(false,"stopped");
            if(fixture is not null)await fixture.DisposeAsync();
            windowCloseReady=true;window.Close();
        }
    }
    async Task CheckPosters()
    {
        var checks=new List<string>();
        // A failed check throws with its name, so checks holds only the checks that passed.
        void Ensure(bool ok,string name){if(!ok)throw new InvalidDataException(name);checks.Add(name);}
        var observations=new Dictionary<string,object?>();
        try
        {
            Program.Stage="poster-core";
            // The layout-only mode skips the core poster checks and runs only the native viewport
            // steps.
            if(!Program.PosterLayoutOnly)await PosterChecks.Core(checks);
            Program.Stage="poster-native-visible";
            // Both the byte cache and the decoded cache are emptied, so every download counted
            // afterwards comes from this run.
            ShowConnected();BeginContent();posters.Clear();PosterImage.ClearDecoded();
            using var handler=new PosterChecks.Images();
            using var http=new HttpClient(handler){BaseAddress=new("https://fixture.invalid/")};
            // Replaces the global fetch: every poster is read through the shell's poster cache on
            // the mock handler, which counts each path and answers with the fixture PNG bytes.
            var images=new ImageSession(http,http.BaseAddress);PosterImage.Fetch=FetchPoster;
            // Builds 300 rows with item ids from 1000000000, each with its own poster path
            // /observed/i.
            var rows=Enumerable.Range(0,300).Select(i=>new CardRow($"실제 이미지 {i:000}","TV",$"실제 이미지 {i:000}",$"/observed/{i}",2,1000000000L+i,images,contentGeneration)).ToArray();
            catalog.Browse(rows,false);
            await WaitFor(()=>handler.Requests>=1);
            await Task.Delay(60);
            var first=handler.Requests;
            observations["first_view_downloads"]=first;observations["initial_decoded_state"]=PosterImage.CacheSize;
            // The first view must fetch at least 6 posters and fewer than 60, far below the 300
            // rows.
            Ensure(first<60 && first>=6,"visible-posters-load-without-downloading-300-items");
            Program.Stage="poster-native-scroll";
            catalog.Cards.ScrollIntoView(rows[^1],ScrollIntoViewAlignment.Leading);
            // Scrolling to the last row must raise the fourth State counter before its value is
            // kept as the baseline.
            await WaitFor(()=>PosterImage.State.Item4>0);
            await Task.Delay(60);
            var reuse=PosterImage.State.Item4;
            catalog.Cards.ScrollIntoView(rows[0],ScrollIntoViewAlignment.Leading);
            // Scrolling back waits until the first row's path has been fetched exactly once and
            // the fourth counter has grown past the baseline.
            await WaitFor(()=>handler.Counts.TryGetValue("/observed/0",out var before) && before==1 && PosterImage.State.Item4>reuse);
            await Task.Delay(60);
            observations["scroll_total_downloads"]=handler.Requests;observations["peak_image_requests"]=handler.Maximum;
            // Every path in the mock handler must have been requested exactly once across both
            // scrolls.
            Ensure(handler.Counts.Values.All(x=>x==1),"scroll-back-reuses-download-and-decoded-images");
            Program.Stage="poster-native-size";
            var decodes=PosterImage.State.Item3;
            // Changing the poster size must raise the third State counter. The byte counts below
            // must not change, so new decodes come only from cached bytes.
            await catalog.ApplyPosterSizeAsync(8,false);
            await WaitFor(()=>PosterImage.State.Item3>decodes);
            await Task.Delay(60);
            observations["final_decoded_state"]=PosterImage.CacheSize;
            Ensure(handler.Counts.Values.All(x=>x==1),"larger-poster-redecodes-cached-bytes-without-repeat-download");
            posters.Clear();PosterImage.ClearDecoded();
            // Clearing both caches, as at an account change, must leave the second field of each
            // size tuple at zero.
            Ensure(posters.Size.Item2==0 && PosterImage.State.Item2==0,"account-boundary-purges-byte-and-decoded-memory");
            File.WriteAllText(Program.PosterCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=true,checks,observations,server_requests=0,scope="synthetic native UI-thread viewport/scroll/decode and mock HTTP; no physical input or desktop pixels"})+"\n");
        }
        catch(Exception e)
        {
            Environment.ExitCode=1;
            File.WriteAllText(Program.PosterCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=false,stage=Program.Stage,completed_checks=checks,observations,failure_type=e.GetType().Name})+"\n");
        }
        finally{window.Close();}
    }
    async Task RedesignActualScene(string stage)
    {
        // Reads the profile from the local application data folder directly rather than through
        // DevProfile.Root.
        string profile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NORREVEL","Windows.Dev");
        device=File.ReadAllText(Path.Combine(profile,"device-id.txt")).Trim();
        var login=SecureLoginStore.Read(profile,device)??throw new InvalidDataException();
        if(string.IsNullOrWhiteSpace(login.Token))throw new InvalidDataException();
        remembered=login;api=Client(Endpoint(login.Server),login.Token);
        using var me=await ReadDetail(api,"auth/me",scope!.Token);
        isAdmin=me.RootElement.TryGetProperty("is_admin",out var admin)&&admin.ValueKind==JsonValueKind.True;
        // liveAllowed is only changed when live_tv is present. Otherwise it keeps its earlier
        // value, which then drives the Live TV tab below.
        if(me.RootElement.TryGetProperty("live_tv",out var liveTv)){liveAllowed=liveTv.TryGetProperty("enabled",out var enabled)&&enabled.ValueKind==JsonValueKind.True;}
        await LoadLibraries(epoch,scope!.Token);ShowConnected();
        // Every tab is enabled except Live TV, which follows liveAllowed.
        foreach(var item in tabs)item.Value.IsEnabled=item.Key!="Live TV"||liveAllowed;
        if(stage=="realhome")
        {
            // The home scene ends here without the one-second settle delay used by the other
            // stages.
            tab="홈";ApplyPageLayout(tab);SelectTopTab(tab);await LoadApprovedHome(contentGeneration,true);
            return;
        }
        // Takes the first TV library with no peer; First throws when there is none.
        var first=registry.First(x=>x.Kind=="tv"&&x.Peer is null);
        using var listing=await ReadDetail(api,$"libraries/{first.Id}/shows?limit=1",scope.Token);
        // Only one show is requested, and it opens the details page for the scene.
        var row=CatalogView.Parse(listing.RootElement.EnumerateArray().First(),new ImageSession(api,api.BaseAddress),contentGeneration,false);
        tab="시리즈";ApplyPageLayout(tab);SelectTopTab(tab);await OpenDetails(row,false);
        if(stage=="realdate")
        {
            // For up to four episodes, records the caption and summary length. When a summary is 1
            // to 79 characters long and starts with a digit, it also records each character's
            // UTF-16 code.
            var dates=detailEpisodes.Take(4).Select(x=>new{caption=x.Caption,summary_length=x.Summary.Length,date_shape=x.Summary.Length is > 0 and < 80 && char.IsDigit(x.Summary[0]) ? x.Summary.Select(c=>(int)c).ToArray() : null}).ToArray();
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("NORREVEL_REDESIGN_WORK") ?? DevProfile.Root,"date-shape.json"),JsonSerializer.Serialize(dates));
        }
        // Applies to every stage except the home scene, leaving the details page time to settle.
        await Task.Delay(1000);
    }
}
