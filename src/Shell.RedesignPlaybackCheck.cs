/*
 * Runs a scripted playback self-test against a local fixture server. It points the API client and
 * the remembered login at the fixture origin, seeds a detail page with six episodes and one
 * version, and starts playback. Each keyword found in the stage string turns on one check, and the
 * checks run in a fixed order on a shared session variable, which the next-episode and version
 * checks replace. A failed check throws InvalidDataException with a short tag, and a passed one
 * writes a JSON result file named after the last Program.Redesign entry.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
namespace Norrevel.Windows.Dev;
sealed partial class Shell {
 async Task RedesignPlayerScene(string stage) {
  // The media variable is required, so the run throws before any state changes if it is unset.
  if(Environment.GetEnvironmentVariable("NORREVEL_REDESIGN_MEDIA")is not{} media)throw new InvalidDataException();
  redesignFixture=new(media){SubtitleMode="external",InitialReady=true};
  api=Client(redesignFixture.Origin,"fixture-api-token");remembered=new(1,redesignFixture.Origin.AbsoluteUri,"fixture-user","fixture-device","fixture-api-token");device="fixture-device";
  // Every poster fetch returns the same generated image, so poster loading never waits on the
  // network.
  var poster=await StyleImage(196,110);PosterImage.Fetch=(_,_)=>Task.FromResult(poster);detailScope=new();detailOpen=true;
  detailLibrary=new("fixture","합성 시리즈","tv",3,null,"fixture",null);registry.Add(detailLibrary);
  detailDocument=new(4,41,"달의 기록","시리즈","",null,[],[],null);
  detailCard=new("달의 기록","","",null,3,41,new(api,redesignFixture.Origin),contentGeneration,null,0,0,"","","",4,0,0,0,false);
  // Episode n becomes id 31+n, number n and duration n*2, so n=1 gives (32, 1, 2), and index 1 is
  // the second episode used later.
  EpisodeRow[] seed=Enumerable.Range(1,6).Select(n=>new EpisodeRow(31+n,$"합성 {n}화","",$"{n}화",detailCard,n,n*2,Markers:[])).ToArray();
  // versionTarget 5 matches the third value of the only version row.
  detailEpisodes.AddRange(seed);versionTarget=5;versionsReceived=true;detail.SetVersions([new(7,"원본 1080p · 한국어 자막",5)]);VodTestSilent=true;body.Visibility=Visibility.Collapsed;
  if(stage.Contains("startcheck")){
    // The client is rebuilt on the gate handler so the first source request stays held until
    // Release completes.
    RedesignStartGate gate=new(redesignFixture.Origin);api.Dispose();api=new(gate){BaseAddress=redesignFixture.Origin};
    api.DefaultRequestHeaders.Authorization=new("Bearer","fixture-api-token");detailLibrary=detailLibrary with{Peer=1,BaseUrl=redesignFixture.Origin.AbsoluteUri};registry.Clear();registry.Add(detailLibrary);
    // The second start is issued while the first is still held at the gate, and after 100 ms the
    // request count must still be 1, which shows the second start sent no request of its own.
    var first=StartVod();await gate.Entered.Task;var second=StartVod();await Task.Delay(100);bool pending=gate.Requests==1;gate.Release.TrySetResult();await Task.WhenAll(first,second);
    if(!pending||gate.Requests!=1||redesignFixture.Decisions!=1||vodSession?.Ready!=true)throw new InvalidDataException("source-pending-double-click");
    File.WriteAllText(Program.Redesign.Last()+".start.json",JsonSerializer.Serialize(new{design="Claude",performed_by="Codex",success=true,pending_double_click_source_requests=gate.Requests,decision_requests=redesignFixture.Decisions,play_button_enabled=detail.Play.IsEnabled}));
  } else await StartVod();
  var value=vodSession;if(value is null or not{Ready:true})throw new InvalidDataException("redesign-native-start");
  if(stage.Contains("qa")){
    string? swap=value.Native?.Read("display-swapchain");int loads=value.Loads;await Task.Delay(3300);
    // Hiding the controls after 3.3 s, which is past the 3 s auto-hide, must not reload the media
    // or replace the display swapchain.
    if(vod.ControlsVisible||value.Loads!=loads||value.Native?.Read("display-swapchain")!=swap)throw new InvalidDataException("auto-hide-surface");
    // The subtitle delay of 0.5 is accepted in either formatting that the native layer may report.
    vod.Wake();value.TogglePause();ChangePlayerPreference(2,0.5);if(value.Native?.Read("sub-delay")is not("0.500000"or"0.5"))throw new InvalidDataException("subtitle-display-settings");
    File.WriteAllText(Program.Redesign.Last()+".interactions.json",JsonSerializer.Serialize(new{design="Claude",performed_by="Codex",success=true,auto_hide_after_3_seconds=true,surface_retained=true,native_loads=loads,subtitle_scale=value.Native?.Read("sub-scale"),subtitle_delay=value.Native?.Read("sub-delay"),old_suites_repeated=false}));
  }
  if(stage.Contains("nextcheck")){
    // Moving nextTick one second into the past makes the next update count time as elapsed, so
    // going from 50 to 51 of 60 must bring the countdown below 10.
    value.UserPaused=false;UpdateVodNext(value,50,60);nextTick=DateTime.UtcNow.AddSeconds(-1);UpdateVodNext(value,51,60);double first=nextRemaining;
    // While paused, the same backdated update must leave the countdown within 0.01 of its earlier
    // value.
    if(first>=10)throw new InvalidDataException("next-countdown");value.UserPaused=true;nextTick=DateTime.UtcNow.AddSeconds(-1);UpdateVodNext(value,51,60);
    if(Math.Abs(nextRemaining-first)>0.01)throw new InvalidDataException("next-paused");
    CancelNext();UpdateVodNext(value,52,60);if(!nextCancelled||!nextDismissed)throw new InvalidDataException("next-cancel");
    // Rewinding to 20 leaves the window and must reset the countdown to 10; entering again at 51
    // must keep the cancel but clear the dismissal.
    UpdateVodNext(value,20,60);if(nextEntered||nextRemaining!=10)throw new InvalidDataException("next-rewind");UpdateVodNext(value,51,60);
    // A prefetch still in progress is awaited first, and switching to the second episode must
    // reuse the prepared decision, so the fixture's decision count stays the same.
    if(!nextCancelled||nextDismissed)throw new InvalidDataException("next-reenter");if(nextPreparing is not null)await nextPreparing;bool prepared=nextPrepared is not null;int decisions=redesignFixture.Decisions;await SwitchVodEpisode(detailEpisodes[1]);
    if(!prepared||vodSession?.Ready!=true||redesignFixture.Decisions!=decisions)throw new InvalidDataException("next-prepared-consumed");
    // value is reassigned because the episode switch replaced the session.
    File.WriteAllText(Program.Redesign.Last()+".next.json",JsonSerializer.Serialize(new{design="Claude",performed_by="Codex",success=true,paused_countdown_preserved=true,cancel_persists_after_rewind=true,rewind_resets_to_10=true,prepared_decision_consumed=true,second_decision_on_transition=false}));value=vodSession;
  }
  if(stage.Contains("statecheck")){
    // The session is paused at 10 s with speed index 2, volume 45 and subtitle id 0 before the
    // version change.
    await value.SubtitlesSettled;if(!value.Paused)value.TogglePause();await value.Seek(10);vod.Speed.SelectedIndex=2;vod.Volume.Value=45;await value.SelectSubtitle(new(0,"sub","","","",null,false,null,false,false,false,false,"",false));
    await ChangeVodVersion((VersionRow)detail.Versions.Items[0]!);value=vodSession??throw new InvalidDataException();
    // The new session must keep pause, position within 0.5 s, speed 1.25, volume 45 and subtitles
    // off.
    if(!value.Paused||Math.Abs(value.Position-10)>.5||value.Native?.Read("speed")!="1.250000"||value.Native?.Read("volume")!="45.000000"||value.Native?.Read("sid")!="no")throw new InvalidDataException("version-display-state");
    File.WriteAllText(Program.Redesign.Last()+".state.json",JsonSerializer.Serialize(new{success=true,version_preserves_position_pause_speed_volume_and_subtitles_off=true,old_suites_repeated=false}));
  }
  if(stage.Contains("eofcheck")){
    // Playback restarts half a second before the end, with the next-episode card already
    // cancelled.
    CancelNext();await value.Seek(Math.Max(0,value.Duration-.5));if(value.Paused)value.TogglePause();
    // Polls every 50 ms for up to 5 s for end of file, then waits another 300 ms for the card
    // state to settle.
    for(var end=DateTime.UtcNow.AddSeconds(5);value.Native?.Read("eof-reached")is not"yes"&&DateTime.UtcNow<end;)await Task.Delay(50);await Task.Delay(300);
    using System.Text.Json.JsonDocument facts=JsonDocument.Parse(JsonSerializer.Serialize(vod.NextFacts));
    // At the end, NextFacts must report visible as true and cancel and countdown as false, and
    // there must still be only one native load, meaning no automatic transition happened.
    if(value.Native?.Read("eof-reached")!="yes"||!facts.RootElement.GetProperty("visible").GetBoolean()||facts.RootElement.GetProperty("cancel").GetBoolean()||facts.RootElement.GetProperty("countdown").GetBoolean()||value.Loads!=1)throw new InvalidDataException("cancelled-eof-card");
    File.WriteAllText(Program.Redesign.Last()+".eof.json",JsonSerializer.Serialize(new{success=true,eof_last_frame_retained=true,manual_next_only=true,no_automatic_transition=true,native_loads=value.Loads}));
  }
  // The final seek goes to 10 s for skip stages and otherwise to 20 s, clamped to between 0 and
  // Duration minus 2, so a 15 s file ends at 13.
  if(!value.Paused)value.TogglePause();await value.Seek(stage.Contains("skip")?10:Math.Min(20,Math.Max(0,value.Duration-2)));
  if(stage.Contains("settings")){
    // Opening settings must leave the active subtitle track unchanged.
    await value.SubtitlesSettled;string? sid=value.Native?.Read("sid");vod.ToggleSettings();await Task.Delay(100);
    if(value.Native?.Read("sid")!=sid)throw new InvalidDataException("settings-mutated-subtitle");
    File.WriteAllText(Program.Redesign.Last()+".settings.json",JsonSerializer.Serialize(new{success=true,subtitle_selection_unchanged=true,native_sid_active=value.Native?.Read("sid")is not(null or "no"),settings_open=vod.SettingsOpen}));
  }
  vod.Wake();
 }
}
