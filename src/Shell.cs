/*
 * Builds the main window's entire object graph in one constructor. It creates every control,
 * cache, cancellation source and timer first, then wires sign-in, search, catalog sorting and
 * initial-letter jumps, poster fetching, playback keys and back navigation to handlers defined in
 * other parts of the partial class. When the root grid loads, it either runs the one self-check
 * chosen by a Program flag or restores the saved sign-in. Closing the window cancels all work,
 * disposes the HTTP clients, empties the caches and exits the application. ResetCaches empties
 * every per-session cache, and the remembered property keeps the account tab's avatar initial
 * matched to the saved login.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.System;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
namespace Norrevel.Windows.Dev;
sealed partial class Shell
{
 internal Shell()
 {
  // Every field is assigned before the Initialize calls and handler wiring below, so those can
  // read collections and controls without null checks.
  window=new Window{Title="NORREVEL"};
  root=new Grid();
  body=new Grid();
  navigation=new StackPanel{Orientation=Orientation.Horizontal,Spacing=28,VerticalAlignment=VerticalAlignment.Center};
  server=new TextBox{Text="https://media.example",Visibility=Visibility.Collapsed,MinWidth=340};
  username=new TextBox{PlaceholderText="계정 이름",Header="아이디"};
  password=new PasswordBox{Header="비밀번호",PasswordRevealMode=PasswordRevealMode.Hidden};
  login=new Button{Content="로그인",HorizontalAlignment=HorizontalAlignment.Stretch,Height=46};
  message=new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=13};
  heading=new TextBlock{FontSize=32,FontWeight=FontWeights.SemiBold};
  subtitle=new TextBlock{Foreground=Theme.Mute,FontSize=14,TextWrapping=TextWrapping.Wrap};
  libraries=new LibrarySidebar();
  catalog=new CatalogView();
  posters=new PosterCache(134217728,2048,null,null);
  homeButton=new Button{Content="홈 화면",HorizontalAlignment=HorizontalAlignment.Stretch};
  // contentScope covers per-content work and is linked into poster fetches and jumps. scope is a
  // separate source that is cancelled only on close, together with api.
  contentScope=new CancellationTokenSource();
  visibleRows=new List<CardRow>();
  currentSort="added";
  regionLabel="전체";
  countries=Array.Empty<string>();
  viewChoices=new Dictionary<string,(string,string,string[])>();
  registry=new List<LibraryRow>();
  tabs=new Dictionary<string,Button>();
  reconnect=new Button{Content="다시 연결",Visibility=Visibility.Collapsed};
  searchPanel=new StackPanel{Orientation=Orientation.Horizontal,Spacing=12,Visibility=Visibility.Collapsed};
  searchText=new TextBox{PlaceholderText=SearchHint,Width=420,Padding=new Thickness(36,5,8,6)};
  searchButton=new Button{Content="찾기"};
  contentClients=new List<HttpClient>();
  scope=new CancellationTokenSource();
  device="";
  tab="홈";
  brandTaps=new List<DateTime>();
  updateLife=new CancellationTokenSource();
  activationTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(200)};
  browseFetches=new Dictionary<string,Task<BrowseFetch>>();
  browseMemory=new Dictionary<string,List<CardRow>>();
  spoilerRefresh=new SpoilerPosterTickets.RefreshGate();
  viewGenres=new Dictionary<string,string[]>();
  detailFailureStage="";
  detailFailureType="";
  detail=new DetailCanvas();
  detailLayer=new Grid{Visibility=Visibility.Collapsed};
  collectionLayer=new Grid{Visibility=Visibility.Collapsed};
  collectionCards=new LeanGridView{SelectionMode=ListViewSelectionMode.None,IsItemClickEnabled=true};
  collectionMetrics=(PosterMetrics)Application.Current.Resources["CollectionMetrics"];
  collectionScale=new Slider{Minimum=0,Maximum=8,StepFrequency=1,Width=120};
  collectionTitle=Text("",26);
  detailScroll=new List<(ScrollViewer,double,double)>();
  collectionScroll=new List<(ScrollViewer,double,double)>();
  detailEpisodes=new List<EpisodeRow>();
  detailSeasons=Array.Empty<SeasonRow>();
  learnedDurations=new Dictionary<string,double>();
  watchlistWrites=new HashSet<(HttpClient,long?,long)>();
  peoplePages=new Stack<PersonRoute>();
  vaultFavorites=new Dictionary<HttpClient,Task<ServerFavorites>>();
  vaultFavoriteWrites=new HashSet<(HttpClient,string,string)>();
  vaultUnavailable=new HashSet<HttpClient>();
  // -1 marks that no home content is cached yet. ResetCaches sets it back to -1.
  homeGeneration=-1;
  popularity=new PopularityFeed();
  live=new LiveCanvas();
  liveLayer=new Grid{Visibility=Visibility.Collapsed};
  liveChannels=Array.Empty<LiveChannel>();
  liveGroup=LivePreferences.Group();
  // The timer comes from the current thread's dispatcher queue, so this constructor must run on
  // the UI thread.
  guideClock=Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
  sportsEvents=Array.Empty<SportEvent>();
  sportBookings=new Dictionary<string,string>();
  sportNotified=new HashSet<string>();
  sportsLoadedAt=DateTime.MinValue;
  musicEpoch=-1;
  musicViews="";
  musicSync=new object();
  musicViewRows=Array.Empty<LibraryRow>();
  musicFrame=new Grid{Visibility=Visibility.Collapsed};
  musicMenuColumn=new ColumnDefinition{Width=new GridLength(0)};
  musicPanelColumn=new ColumnDefinition{Width=new GridLength(0)};
  playerPreference=new PlayerPreference(1,0,1,10,10,10,false,false,false,true,"white",false,0,100,true,false,false,false,100,0,"","",false);
  nextRemaining=10;
  vodLayer=new Grid{Visibility=Visibility.Collapsed};
  vod=new VodCanvas();
  titleIndex=new TitleSearchIndex();
  searchServerSlots=new Dictionary<Uri,SemaphoreSlim>();
  searchWarmAttempts=new Dictionary<string,long>();
  vaultWarmed=new HashSet<(HttpClient,string)>();
  // Program.Stage is updated at each phase ("shell-tree", "login-tree", "activate"), so it always
  // holds the last phase reached.
  Program.Stage="shell-tree";
  root.Background=Theme.Bg;
  root.Resources["ControlContentThemeFontFamily"]=Theme.Font;
  // There are three rows: auto-height chrome, a star-sized body, and an auto-height bottom row.
  // The chrome gets no row of its own and so sits in row 0. It is added after the body so it draws
  // on top of it.
  root.RowDefinitions.Add(new(){Height=GridLength.Auto});
  root.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});
  root.RowDefinitions.Add(new(){Height=GridLength.Auto});
  var chrome=BuildWindowChrome();
  // Home scrolling moves the header only while the 홈 tab is active and no detail page is open.
  catalog.HomeSurface.Scrolled=offset=>{if(tab=="홈"&&!detailOpen)HeaderScroll(offset);};
  InitializeContentPages();
  InitializeVod();
  InitializeLive();
  InitializeMusic();
  InitializeWindowExit();
  Grid.SetRow(body,1);
  root.Children.Add(body);root.Children.Add(chrome);
  window.Content=root;
  InitializeWindowPlacement();
  // Sign-in runs from the button or from Enter in the password box. Enter is marked handled so it
  // does not travel further.
  login.Click+=async(_,_)=>await Login();
  password.KeyDown+=async(_,e)=>{if(e.Key==VirtualKey.Enter){e.Handled=true;await Login();}};
  // closed is set first so that any poster request arriving afterwards returns null. Window
  // placement is saved before teardown. The cleanup steps run in order inside a try with an empty
  // catch, so an exception skips the remaining steps, but the finally block always exits the
  // application.
  window.Closed+=(_,_)=>{
   closed=true;
   WindowExitTrace?.Invoke("closed");
   SaveWindowPlacement();
   try{
    DismissLive();
    music?.Shutdown();
    DismissContentPages();
    searchDelay?.Stop();
    ResetCaches();
    epoch++;
    contentScope.Cancel();contentScope.Dispose();
    foreach(var client in contentClients)client.Dispose();
    viewClient?.Dispose();
    PosterImage.Fetch=null;
    scope.Cancel();scope.Dispose();api?.Dispose();
   }catch{}
   finally{Application.Current.Exit();}
  };
  root.Loaded+=async(_,_)=>{
   // The first non-null check flag in this chain wins, so at most one self-check runs per launch.
   // The Diagnostic branch writes a single JSON line and closes the window without any server
   // request. A normal launch only reaches the final else.
   if(Program.ReviewCheck!=null){if(Program.Review2)await CheckReview2();else await CheckReview1();}
   else if(Program.RedesignPerformance!=null)await CheckRedesignPerformance();
   else if(Program.Redesign!=null)await RedesignPreview();
   else if(Program.SubtitleCheck!=null)await CheckSubtitles();
   else if(Program.WindowExitCheck!=null)await CheckWindowExit();
   else if(Program.LiveDisplayCheck!=null)await CheckLiveDisplay();
   else if(Program.LivePlaybackCheck!=null)await CheckLivePlayback();
   else if(Program.LivePlaybackActual!=null)await CheckLivePlaybackActual();
   else if(Program.EpisodePlayCheck!=null)await CheckEpisodePlay();
   else if(Program.VodLiveCheck!=null)await CheckVodLive();
   else if(Program.VodCheck!=null){if(Program.VodScopeOnly)await CheckVodScope();else if(Program.VodFollowupOnly)await CheckVodFollowup();else await CheckVod();}
   else if(Program.DetailCheck!=null){if(Program.DetailCollectionOnly)await CheckDetailCollection();else if(Program.DetailFollowupOnly)await CheckDetailFollowup();else await CheckDetails();}
   else if(Program.DetailLiveCheck!=null)await CheckDetailLive();
   else if(Program.StyleCheck!=null)await CheckHomeStyle();
   else if(Program.LiveCheck!=null)await CheckApprovedLive();
   else if(Program.HomeCheck!=null)await CheckApprovedHome();
   else if(Program.SearchCheck!=null)await CheckInitialSearch();
    else if(Program.PosterCheck!=null)await CheckPosters();
    else if(Program.SurfaceCheck!=null)await CheckSurface();
    else if(Program.NavigationCheck!=null)await CheckNavigation();
    else if(Program.Diagnostic != null){File.WriteAllText(Program.Diagnostic, JsonSerializer.Serialize(new {performed_by="Codex",success=true,stage="native-login-loaded",xaml_root=root.XamlRoot!=null,server_requests=0,render_capture_repeated=false})+"\n");window.Close();}
   else if(Program.Capture!=null)await Capture(Program.Capture);
   else
   {
    // Live TV opens at launch only if the flag is set and the restored sign-in was granted access
    // with live TV allowed, which is when its tab is enabled.
    await RestoreLogin();
    ReviewTrace.Write("startup-focus",new{nav_visuals=tabs.Values.Count(x=>x.UseSystemFocusVisuals)});
    if(Program.OpenLiveOnLaunch && api!=null && tabs["Live TV"].IsEnabled)await Navigate("Live TV");
   }
  };
  // Choosing a library in the sidebar browses it with false, while a sort change passes true.
  libraries.Activate=row=>Browse(row,false);
  reconnect.Click+=async(_,_)=>await RestoreLogin();
  // Typing schedules a search, the button searches everything, and Enter searches and then moves
  // focus to a result.
  searchText.TextChanged+=(_,_)=>ScheduleSearch();
  var searchBox=new Grid();
  searchBox.Children.Add(searchText);
  // The search glyph sits over the text box's left padding (36). It is not hit-testable, so clicks
  // reach the box.
  searchBox.Children.Add(new FontIcon{Glyph="\uE721",FontFamily=new FontFamily("Segoe Fluent Icons"),FontSize=15,Foreground=Theme.Mute,IsHitTestVisible=false,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(12,0,0,0)});
  searchPanel.Children.Add(searchBox);
  searchPanel.Children.Add(searchButton);
  searchButton.Click+=async(_,_)=>await SearchAll();
  searchText.KeyDown+=async(_,e)=>{if(e.Key==VirtualKey.Enter){e.Handled=true;await SearchAndFocusResult();}};
  homeButton.Click+=async(_,_)=>await Navigate("홈");
  // PreviewKeyDown fires before KeyDown. Any key press turns system focus visuals on for the
  // navigation tabs before player input is handled.
  root.PreviewKeyDown+=async(_,e)=>{foreach(var tabButton in tabs.Values)tabButton.UseSystemFocusVisuals=true;await HandlePlayerInput(e);};
  // The handler is registered with handledEventsToo set to true, so the mouse back button
  // (XButton1) navigates back even when a child has already handled the press. All other buttons
  // are ignored.
  root.AddHandler(UIElement.PointerPressedEvent,new PointerEventHandler(async(_,e)=>{if(!e.GetCurrentPoint(root).Properties.IsXButton1Pressed)return;e.Handled=true;await GoBackAsync();}),true);
  root.KeyDown+=async(_,e)=>
  {
   // Key priority is as follows: Escape in live full screen, then any live session, then any VOD
   // session, then the page-level Escape handling.
   if(liveOpen&&e.Key==VirtualKey.Escape&&window.AppWindow.Presenter.Kind==AppWindowPresenterKind.FullScreen)
   {
    e.Handled=true;
    ToggleLiveFull();
    return;
   }
   // While a live session exists, every key returns here. Escape first leaves full screen;
   // otherwise it bumps liveChoice and stops playback.
   if(liveSession!=null)
   {
    if(e.Key==VirtualKey.Escape)
    {
     e.Handled=true;
     if(window.AppWindow.Presenter.Kind==AppWindowPresenterKind.FullScreen)ToggleLiveFull();
     else{liveChoice++;await StopLive(true,"stopped");}
    }
    return;
   }
   if(vodSession!=null)
   {
    if(e.Key==VirtualKey.Escape)
    {
     e.Handled=true;
     if(window.AppWindow.Presenter.Kind==AppWindowPresenterKind.FullScreen)ToggleVodFull();else await CloseVod(true,"stopped");
    }
    else if(!e.Handled&&e.OriginalSource is not Control&&e.Key==VirtualKey.Space)
    {
     e.Handled=true;
     vodSession.TogglePause();
    }
    return;
   }
   // Without a player, Escape closes the detail page first, then the collection, then steps back
   // in music. Failing all of those, it focuses the 홈 tab, or homeButton when another tab is
   // active.
   if(e.Key==VirtualKey.Escape)
   {
    if(detailOpen){e.Handled=true;await CloseDetails();}
    else if(collectionOpen){e.Handled=true;await CloseCollection();}
    else if(MusicBack()){e.Handled=true;}
    else if(api!=null){(tab=="홈"?tabs["홈"]:homeButton).Focus(FocusState.Programmatic);e.Handled=true;}
   }
  };
  catalog.Genre.Click+=async(_,_)=>await GenreMenu();
  catalog.Region.Click+=async(_,_)=>await RegionMenu();
  catalog.Sort.SelectionChanged+=async(_,_)=>
  {
   // changingSort suppresses this handler while Jump sets the index in code. Without this guard, a
   // jump would start a browse.
   if(changingSort||selectedView==null)return;
   // Index 1 maps to "title". Index 2 maps to "latest_episode" for tv views and "added" otherwise,
   // and anything else maps to "added". Title order is applied locally without a fetch, while the
   // other sorts browse again.
   currentSort=catalog.Sort.SelectedIndex switch{1=>"title",2=>selectedView.Kind=="tv"?"latest_episode":"added",_=>"added"};
   if(currentSort=="title")
   {
    SaveChoice();
    OrderTitles();
   }
   else await Browse(selectedView,true);
  };
  // A jump always switches to title order first, so the first card with a matching initial is the
  // earliest one in the list.
  catalog.Jump=async initial=>
  {
   if(selectedView==null)return;
   // The jump and content generations are captured so that only the newest jump reports failure.
   // For example, if jump 1 is still awaiting when jump 2 starts, jumpGeneration becomes 2,
   // request 1 no longer matches, and the first jump's failure stays silent.
   var request=++jumpGeneration;
   var content=contentGeneration;
   var cancellation=contentScope.Token;
   currentSort="title";
   changingSort=true;
   catalog.Sort.SelectedIndex=1;
   changingSort=false;
   SaveChoice();
   OrderTitles();
   var card=visibleRows.FirstOrDefault(x=>CatalogRules.Initial(x.Title)==initial);
   if(card is null)
   {
    // When nothing matches, the subtitle shows the card count together with the chosen initial.
    subtitle.Text=visibleRows.Count+"작품 · "+initial+"로 시작하는 작품이 없습니다.";
    return;
   }
   var jumped=await catalog.JumpToAsync(card,cancellation);
   if(request==jumpGeneration&&content==contentGeneration&&!jumped)subtitle.Text="초성 위치로 이동하지 못했습니다. 다시 선택해 주세요.";
  };
  // Any activation other than deactivation refreshes spoiler data if it is stale.
  window.Activated+=(_,e)=>{if(e.WindowActivationState!=WindowActivationState.Deactivated)RefreshSpoilerIfStale();};
  // A local not-found from the poster cache queues a quiet spoiler-list refresh on the window's
  // dispatcher.
  posters.OnLocalNotFound=(view,uri)=>window.DispatcherQueue.TryEnqueue(()=>RefreshSpoilerListQuietly(view));
  PosterImage.FetchSized=async(row,pixels,landscape,cancellation)=>
  {
   if(closed)return null;
   // Requests for non-live rows whose image set is no longer the active browse set return null,
   // which drops posters from views that have been replaced.
   if(!Live(row)&&row.Images!=activeBrowseImages)return null;
   // The linked token cancels when either the caller or the content scope cancels. It is disposed
   // when the fetch ends.
   using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,contentScope.Token);
   // Live rows carry their own client, while browse rows wait for the browse source's client.
   var client=Live(row)?row.Images!.Client:browseSource==null?null:await browseSource.Task.WaitAsync(linked.Token);
   // A poster is fetched only when the client has a base address with the same origin as the row's
   // images.
   if(client?.BaseAddress==null||!CatalogRules.SameOrigin(client.BaseAddress,row.Images!.Origin))return null;
   return await posters.Get(client,row.Images.Origin,row.ViewId,row.CurrentPoster,linked.Token,pixels,landscape);
  };
  catalog.CardClick+=async(_,e)=>{if(e.ClickedItem is CardRow row)await OpenDetails(row,false);};
  catalog.HomeSurface.HeroDetails=LoadHeroCopy;
  catalog.HomeSurface.Info=HomeInfo;
  catalog.HomeSurface.Play=HomePlay;
  catalog.HomeSurface.Hide=HomeHide;
  catalog.HomeSurface.More=HomeCollection;
  Program.Stage="login-tree";
  ShowLogin();
  Program.Stage="activate";
  window.Activate();
  window.AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory,"Assets","norrevel.ico"));
  PerfTrace.Watch(window.DispatcherQueue);
  StartUpdateCheck();
  if(!DevProfile.Testing)
   _=Task.Delay(3000).ContinueWith(_=>VodNative.Prewarm(Path.Combine(AppContext.BaseDirectory,"engine")),TaskScheduler.Default);
 }
 /// <summary>
 /// Clears every per-session cache when the window closes. Only spoiler rows are removed from
 /// registry; other library rows stay.
 /// </summary>
 void ResetCaches()
 {
  SourceAccess.Clear();
  DetailCache.Clear();
  homeMemory=null;
  homeGeneration=-1;
  browseMemory.Clear();
  spoilerRefresh.Clear();
  browseFetches.Clear();
  SpoilerAccess.Clear();
  registry.RemoveAll(x=>x.Spoiler);
  browsePrefetched=false;
  activeBrowseImages=null;
  catalog.Clear();
  posters.Clear();PosterImage.ClearDecoded();
  titleIndex.Clear();
  popularity.Clear();
 }
 /// <summary>
 /// Setting this value also updates the initial on the "나" tab's avatar when that tab exists and
 /// hosts an AccountAvatar. A null login passes a null username.
 /// </summary>
 SavedLogin? remembered{get=>rememberedLogin;set{rememberedLogin=value;if(tabs.TryGetValue("나",out var account)&&account.Content is NavigationHeader.AccountAvatar avatar)avatar.SetInitial(value?.Username);}}
 /// <summary>
 /// Builds a wrapping text block at the given size, 14 by default.
 /// </summary>
 static TextBlock Text(string text,double size=14)=>new(){Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap};
}
