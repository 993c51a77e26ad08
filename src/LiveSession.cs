/*
 * Runs one live channel from ticket request to teardown. Load asks the server for a stream ticket,
 * routes it through a local relay into a new native engine, waits for a video surface and restores
 * track choices. A 250 ms UI timer drives Tick, which reports presence and reconnects on stalls.
 * Fail and End stop playback. The load semaphore keeps a reload and the final teardown from
 * touching the engine, panel and relay at once.
 */
using System;
using System.Net.Http;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Windows.System;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using WindowsGrid=Microsoft.UI.Xaml.Controls.Grid;
namespace Norrevel.Windows.Dev;
internal sealed partial class LiveSession{
 /// <summary>
 /// The session owns api and disposes it at the end of EndCore, so the client cannot be shared past
 /// End.
 /// </summary>
 private readonly HttpClient api;private readonly LiveCanvas view;private readonly string device;internal long ChannelId{get;}
 private readonly Func<bool> allowed;private readonly bool silent;private readonly CancellationTokenSource activity=new();private readonly SemaphoreSlim load=new(1);
 private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer timer;private VodNative native;private VodPanel bridge;private LiveRelay relay;private ClientWebSocket socket;
 private Task control;private Task endTask;private readonly SemaphoreSlim sending=new(1);private readonly Stopwatch lifetime=Stopwatch.StartNew();
 private bool ending,reconnecting,ticking,paused,destroyingNative;private long socketEpoch;internal bool Ready{get;private set;}
 private int recoveryInterval=15;private DateTime lastPresence=DateTime.MinValue,advanced=DateTime.UtcNow;
 internal bool Ended=>ending&&native==null&&!destroyingNative;private bool subtitlesOff;private VodTrack subtitleChoice;
 internal int RelayRequests=>relay?.Requests??0;internal long RelayBytes=>relay?.Bytes??0;
 internal VodNative Native=>native;
 internal int Loads,ControlConnections,PresenceMessages,Renewals,LastMediaFailure;private int recoveryMax;
 private double lastPosition;internal string Failure="",Stage="created";internal Action<string> StopRequested;

 /// <summary>
 /// Must run on a thread with a dispatcher queue, because the timer is created from the current
 /// thread's queue.
 /// </summary>
 internal LiveSession(HttpClient api,LiveCanvas view,string device,long channel,Func<bool> allowed,bool silent=false){
  this.api=api;this.view=view;this.device=device;ChannelId=channel;this.allowed=allowed;this.silent=silent;
  timer=Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
  timer.Interval=TimeSpan.FromMilliseconds(250);timer.Tick+=async(_,_)=>await Tick();
 }

 private bool Current=>!ending&&!activity.IsCancellationRequested&&allowed();

 /// <summary>
 /// The control loop and timer start before the first connection, so presence ticks run while the
 /// first load is still pending.
 /// </summary>
 internal async Task Start(){
  control=ControlLoop();
  timer.Start();
  await Reconnect(true);
 }

 /// <summary>
 /// The only way to Load. An explicit selection (start, resume, the same channel pressed again)
 /// asks for a plain ticket once and lets a failure escape; otherwise a recovery ticket is asked
 /// for every recoveryInterval seconds until one load works or recoveryMax seconds have passed.
 /// A call while another reconnect runs does nothing.
 /// </summary>
 private async Task Reconnect(bool explicitSelection){
  if(reconnecting||!Current)return;
  reconnecting=true;
  try{
   var deadline=DateTime.UtcNow.AddSeconds(recoveryMax>0?recoveryMax:600);
   while(true){
    try{await Load(!explicitSelection);return;}
    catch(Exception e)when(e is not OperationCanceledException&&!explicitSelection&&Current&&DateTime.UtcNow.AddSeconds(recoveryInterval)<deadline){}
    view.Status.Text="방송 연결을 다시 시도합니다…";
    await Task.Delay(TimeSpan.FromSeconds(recoveryInterval),activity.Token);
   }
  }finally{reconnecting=false;}
 }

 /// <summary>
 /// Keeps the control socket ("ws/playback", bearer header, no query) open while the session is
 /// current, reconnecting after 1, 2, 4 … 30 s. A fresh connection sends presence on the next
 /// tick. "live_session_reset" reopens the channel with a recovery ticket; "force_stop" fails
 /// the session, whose StopRequested handler then ends it while the socket still carries the stop
 /// message. Messages naming another channel are ignored.
 /// </summary>
 private async Task ControlLoop(){
  var delay=1;
  while(Current){
   var epoch=socketEpoch;
   var ws=new ClientWebSocket();
   ws.Options.KeepAliveInterval=TimeSpan.FromSeconds(20);
   if(api.DefaultRequestHeaders.Authorization is{} auth)ws.Options.SetRequestHeader("Authorization",auth.ToString());
   ws.Options.SetRequestHeader("X-Device-Id",device);
   try{
    var uri=VodSource.SafeUri(api.BaseAddress,"ws/playback",true);
    using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(activity.Token)){
     timeout.CancelAfter(TimeSpan.FromSeconds(10));
     await ws.ConnectAsync(new UriBuilder(uri){Scheme=uri.Scheme=="https"?"wss":"ws"}.Uri,timeout.Token);
    }
    if(epoch!=socketEpoch)return;
    socket=ws;ControlConnections++;lastPresence=DateTime.MinValue;delay=1;
    while(await Receive(ws,activity.Token) is{} message){
     using(message){
      var root=message.RootElement;
      if(CatalogRules.Number(root,"channel_id") is{} channel&&channel!=ChannelId)continue;
      var type=CatalogRules.String(root,"type");
      if(type=="live_session_reset")_=SafeReconnect(false);
      else if(type=="force_stop")Fail("force-stop");
     }
    }
   }catch(OperationCanceledException)when(activity.IsCancellationRequested){}
   catch{}
   finally{
    if(ReferenceEquals(socket,ws))socket=null;
    ws.Dispose();
   }
   try{await Task.Delay(TimeSpan.FromSeconds(delay),activity.Token);}catch(OperationCanceledException){return;}
   delay=Math.Min(delay*2,30);
  }
 }

 /// <summary>
 /// One text message of up to 64 KiB, or null when the server closes the socket.
 /// </summary>
 private static async Task<JsonDocument> Receive(ClientWebSocket ws,CancellationToken ct){
  var bytes=new List<byte>();var buffer=new byte[8192];WebSocketReceiveResult result;
  do{
   result=await ws.ReceiveAsync(buffer,ct);
   if(result.MessageType==WebSocketMessageType.Close)return null;
   if(result.MessageType!=WebSocketMessageType.Text||bytes.Count+result.Count>65536)throw new InvalidDataException();
   bytes.AddRange(buffer.Take(result.Count));
  }while(!result.EndOfMessage);
  return JsonDocument.Parse(bytes.ToArray());
 }

 private async Task Load(bool recovery){
  // Waiting with the activity token lets End's cancellation release a caller still queued behind
  // another load.
  await load.WaitAsync(activity.Token);
  LiveRelay localRelay=null;
  try{
   if(!Current)return;
   Ready=false;
   view.SetPlaying(false);
   view.Status.Text=recovery?"방송 연결을 복구하고 있습니다…":"방송을 준비하고 있습니다…";
   // Captures the audio track playing now, matched by comparing its id with the engine's "aid"
   // string, before the engine is destroyed.
   var preferredAudio=native==null?null:
    VodSession.ReadTracks(native).FirstOrDefault(x=>x.Type=="audio"&&x.Id.ToString()==native.Read("aid"));
   // The relay is cancelled before the engine goes away and disposed only after it.
   relay?.Cancel();
   await DestroyNative();
   if(relay!=null){await relay.DisposeAsync();relay=null;}
   Stage="issue-ticket";
   // The body is {"recovery":true} or {"recovery":false}, so the server can tell a renewal from a
   // first start.
   using var request=new StringContent(JsonSerializer.Serialize(new{recovery}),Encoding.UTF8,"application/json");
   using var response=await api.PostAsync("schedule/"+ChannelId+"/ticket",request,activity.Token);response.EnsureSuccessStatusCode();
   var json=await response.Content.ReadAsStringAsync(activity.Token);using var document=JsonDocument.Parse(json);
   var root=document.RootElement;
   var ticket=CatalogRules.String(root,"ticket");var endpoint=CatalogRules.String(root,"stream_endpoint");
   // An empty ticket, a ticket longer than 16000 characters, or a missing endpoint aborts the
   // load.
   if(string.IsNullOrEmpty(ticket)||ticket.Length>16000||string.IsNullOrEmpty(endpoint))
    throw new InvalidDataException();
   if(root.TryGetProperty("recovery",out var policy)&&policy.ValueKind==JsonValueKind.Object){
    // A retry_interval of 1 becomes 3 and 120 becomes 60. A missing value gives 15, and a missing
    // max_wait gives 600.
    recoveryInterval=(int)Math.Clamp(CatalogRules.Number(policy,"retry_interval")??15,3,60);
    recoveryMax=(int)Math.Clamp(CatalogRules.Number(policy,"max_wait")??600,1,600);
   }
   var baseUrl=VodSource.SafeUri(api.BaseAddress,endpoint,true);
   // An endpoint query "a=1" becomes "a=1&ticket=…". With no query the result is just "ticket=…".
   var uri=new UriBuilder(baseUrl){Query=(baseUrl.Query.Length>0?baseUrl.Query.TrimStart('?')+"&":"")+"ticket="+Uri.EscapeDataString(ticket)}.Uri;
   Stage="native-init";
   // Kept in a local until the load succeeds, so the finally block can dispose it on any failure.
   localRelay=new LiveRelay(api.BaseAddress,ChannelId,uri);
   native=new VodNative(Path.Combine(AppContext.BaseDirectory,"engine"),silent,true);
   bridge=new VodPanel(view.Video);Resize();
   native.Command(new[]{"set","volume",view.Volume.Value.ToString(CultureInfo.InvariantCulture)});
   // The 75 s deadline, polled every 40 ms, allows about 1875 checks.
   native.Command(new[]{"loadfile",localRelay.Url,"replace"});Loads++;if(recovery)Renewals++;Stage="wait-video";var loadDeadline=DateTime.UtcNow.AddSeconds(75);
   while(DateTime.UtcNow<loadDeadline){
    activity.Token.ThrowIfCancellationRequested();
    if(!Current)return;
    var bad=native.PollEndError();
    if(bad<0)throw new IOException();
    if(native.Loaded>0){
     var swapchain=native.Read("display-swapchain");
     // Ready requires both a nonzero swapchain handle and a positive video width. A handle alone
     // does not count.
     if(swapchain!=null&&long.TryParse(swapchain,NumberStyles.Integer,CultureInfo.InvariantCulture,out var value)&&value!=0&&Number("video-params/w")>0){
      bridge.Set(new IntPtr(value));Ready=true;
      break;
     }
    }
    await Task.Delay(40,activity.Token);
   }
   if(!Ready)throw new TimeoutException();
   var tracks=VodSession.ReadTracks(native);
   if(preferredAudio!=null){
    var audio=tracks.FirstOrDefault(x=>x.Same(preferredAudio));
    if(audio!=null)native.Command(new[]{"set","aid",audio.Id.ToString()});
   }
   var menu=SubtitlePolicy.Menu(tracks,Array.Empty<ServerSubtitle>());
   // A remembered subtitle is matched again in the new menu. If it is gone, the default entry is
   // used.
   var preferred=subtitleChoice!=null?SubtitlePolicy.Match(menu,subtitleChoice)??SubtitlePolicy.Default(menu):SubtitlePolicy.Default(menu);
   native.Command(new[]{"set","sid",subtitlesOff?"no":preferred?.Id.ToString()??"no"});
   // Ownership moves to the field, which keeps the finally block from disposing the working relay.
   relay=localRelay;localRelay=null;
   // Resets the stall baseline so Tick's 30 s window starts from the attach.
   paused=false;Resize();native.Command(new[]{"set","pause","no"});advanced=DateTime.UtcNow;lastPosition=Number("time-pos");
   view.Tracks(native);view.Pause.Content="Ⅱ";view.livePaused=false;
   view.SetPlaying(true);Stage="attached";
   view.Status.Text="LIVE";
   await Send("progress","playing");
  }finally{
   // The nested finally releases the load lock even if disposal throws.
   try{if(localRelay!=null){LastMediaFailure=localRelay.FailureStatus;await localRelay.DisposeAsync();}}
   finally{load.Release();}
  }
 }

 /// <summary>
 /// Sizes are in physical pixels: 1000 DIPs at scale 1.5 gives 1500, and 30 DIPs is raised to 64.
 /// </summary>
 internal void Resize(){
  if(native==null)return;
  var scale=view.XamlRoot?.RasterizationScale??1;
  var width=(int)Math.Clamp(view.Video.ActualWidth*scale,64,7680);
  var height=(int)Math.Clamp(view.Video.ActualHeight*scale,64,4320);
  native.Command(new[]{"set","d3d11-composition-size",width+"x"+height});
 }

 internal async Task Pause(){
  if(!Ready||native==null||reconnecting)return;
  // Resuming does not unpause. It reconnects with a fresh ticket.
  if(paused){await SafeReconnect(true);return;}
  paused=true;native.Command(new[]{"set","pause","yes"});view.Pause.Content="▶";view.livePaused=true;view.Wake();await Send("progress","paused");
 }

 /// <summary>
 /// Audio must exist in the current menu. A subtitle id of 0 turns subtitles off, and other
 /// subtitles are accepted only when listed and SubtitlePolicy.Korean accepts their language.
 /// </summary>
 internal void Track(VodTrack track){
  if(!Current||!Ready||native==null)return;
  var tracks=SubtitlePolicy.Menu(VodSession.ReadTracks(native),Array.Empty<ServerSubtitle>());
  if(track.Type=="audio"&&tracks.Any(x=>x.Type=="audio"&&x.Id==track.Id))native.Command(new[]{"set","aid",track.Id.ToString()});
  else if(track.Type=="sub"&&(track.Id==0||tracks.Any(x=>x.Type=="sub"&&x.Id==track.Id&&SubtitlePolicy.Korean(track.Language)))){subtitlesOff=track.Id==0;subtitleChoice=subtitlesOff?null:track;native.Command(new[]{"set","sid",subtitlesOff?"no":track.Id.ToString()});}
 }

 /// <summary>
 /// A diagnostic snapshot. current_chain_matches is true only when the panel is bound to the
 /// engine's present swapchain handle.
 /// </summary>
 internal object DisplayFacts()=>new{ready=Ready,stage=Stage,panel_width=view.Video.ActualWidth,panel_height=view.Video.ActualHeight,
  video_width=Number("video-params/w"),video_height=Number("video-params/h"),time_pos=Number("time-pos"),current_vo=native?.Read("current-vo"),
  composition_size=native?.Read("d3d11-composition-size"),surface_bound=(bridge?.Attached??IntPtr.Zero)!=IntPtr.Zero,
  current_chain_matches=long.TryParse(native?.Read("display-swapchain"),NumberStyles.Integer,CultureInfo.InvariantCulture,out var swapchain)&&bridge?.Attached is{} b&&b.ToInt64()==swapchain,
  vo_frames=native?.Read("vo-delayed-frame-count"),render_frames=native?.Read("estimated-frame-number")};

 /// <summary>
 /// A missing engine, an unparsable value, NaN or infinity all read as 0.
 /// </summary>
 private double Number(string key)=>double.TryParse(native?.Read(key),NumberStyles.Float,CultureInfo.InvariantCulture,out var value)&&double.IsFinite(value)?value:0;

 /// <summary>
 /// The ticking flag drops timer ticks that arrive while a slower tick is still awaiting.
 /// </summary>
 private async Task Tick(){
  if(ticking||ending)return;ticking=true;
  try{
   if(!allowed()){Fail("live-access");return;}
   // Presence goes out at most every 5 s and reports "buffering" while not ready.
   if(DateTime.UtcNow-lastPresence>=TimeSpan.FromSeconds(5)){lastPresence=DateTime.UtcNow;await Send("progress",Ready?paused?"paused":"playing":"buffering");}
   if(!Ready||native==null||reconnecting||paused)return;
   var bad=native.PollEndError();
   var position=Number("time-pos");
   // Moves under 0.1 s count as no progress, so a position frozen for 30 s triggers a reconnect.
   if(Math.Abs(position-lastPosition)>.1){lastPosition=position;advanced=DateTime.UtcNow;}
   if((bad is<0)||native.Read("eof-reached")=="yes"||DateTime.UtcNow-advanced>TimeSpan.FromSeconds(30))
    await SafeReconnect(false);
  }catch(OperationCanceledException){}catch{Fail("live-playback");}finally{ticking=false;}
 }

 /// <summary>
 /// An existing Failure reason is kept rather than replaced with "live-source".
 /// </summary>
 internal async Task SafeReconnect(bool explicitSelection){
  try{await Reconnect(explicitSelection);}
  catch(OperationCanceledException){}catch{Fail(Failure.Length>0?Failure:"live-source");}
 }

 private void Fail(string reason){
  // After End has begun, failures are ignored, so StopRequested fires only for live sessions.
  if(ending)return;
  Failure=reason;Ready=false;
  try{native?.Command(new[]{"set","pause","yes"});}catch{}
  StopRequested?.Invoke(reason);
 }

 private async Task DestroyNative(){
  // The panel is unbound and disposed before the engine is destroyed.
  var panel=bridge;bridge=null;
  try{panel?.Set(IntPtr.Zero);}catch{Failure="cleanup";}finally{panel?.Dispose();}
  var engine=native;native=null;if(engine==null)return;destroyingNative=true;
  // Disposal runs off the UI thread. destroyingNative keeps Ended false until it finishes.
  try{await Task.Run(engine.Dispose);}finally{destroyingNative=false;}
 }

 /// <summary>
 /// Repeated calls share one teardown task.
 /// </summary>
 internal Task End()=>endTask??=EndCore();

 private async Task EndCore(){
  // Setting ending first makes Current false and lets Send pass only the "stop" message, which
  // goes out before cancellation.
  ending=true;timer.Stop();
  try{native?.Command(new[]{"set","pause","yes"});}catch{}
  await Send("stop","stopped");
  activity.Cancel();socketEpoch++;
  // Waits for any in-progress Load to leave before the engine and relay are torn down.
  await load.WaitAsync();
  try{
   relay?.Cancel();await DestroyNative();
   if(relay!=null){await relay.DisposeAsync();relay=null;}
  }finally{load.Release();}
  if(control!=null)try{await control.WaitAsync(TimeSpan.FromSeconds(2));}catch{}
  api.Dispose();Ready=false;
 }

 /// <summary>
 /// Lock waits of up to 2 s and sends of up to 3 s keep presence from blocking. Errors are
 /// swallowed, and PresenceMessages counts only sends that completed.
 /// </summary>
 private async Task Send(string type,string state){
  if(!await sending.WaitAsync(TimeSpan.FromSeconds(2)))return;
  try{
   if(socket?.State!=WebSocketState.Open||(ending&&type!="stop"))return;
   using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(3));
   await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new{type,channel_id=ChannelId,state,device_id=device,device_name=Shell.DeviceLabel,platform="general",player="libmpv"}),
    WebSocketMessageType.Text,true,timeout.Token);PresenceMessages++;
  }catch{}finally{sending.Release();}
 }
}
