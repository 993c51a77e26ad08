/*
 * Runs a scripted self-check of the home screen inside the live shell window and records the
 * result as a JSON report. It first feeds generated ranking and episode data through the real
 * parsers and checks the output. Next it swaps in a counting image fetch, fills the home catalog
 * and reads the tile and header measurements the controls expose. It then resizes the window,
 * toggles live access and the update state, and captures the rendered root to a PNG. Each check
 * either adds its name to the list or throws, and the catch writes a failure report naming the
 * stage and the failed check.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Norrevel.Windows.Dev;
internal sealed partial class Shell {
 /// <summary>
 /// The header, home and tile evidence are declared outside the try so that the failure report can
 /// include whatever was captured before a check threw. The finally block always clears the update
 /// state and closes the window, whether the run passed or failed.
 /// </summary>
 public async Task CheckHomeStyle() { var checks=new List<string>(); object? header=null,home=null; object[]? tiles=null;
  // A failed check throws its own name as the message, and the catch reports that message as
  // failed_check. Names of passing checks collect in the order they ran.
  void Check(bool ok,string name){ if(!ok) throw new InvalidDataException(name); checks.Add(name); }
  try {
  Program.Stage="corrected-rank-order";
  // Builds fifteen ranked movies (Sample_title); items 2, 6, 10 and 14 are still in theaters.
  string json=JsonSerializer.Serialize(new{boards=new{overall=Enumerable.Range(1,15).Select(Sample_title).ToArray()}});
  using var document=JsonDocument.Parse(json); var entries=PopularityRules.Parse(document.RootElement,Array.Empty<LibraryRow>(),"overall");
  // The check requires the kept items to be renumbered 1 through 10 and their source positions to
  // be exactly this list. Items 2, 6, 10 and 14 must therefore be dropped, and with only ten entries
  // expected, item 15 is not among them.
  Check(entries.Select(item=>(long)item.Rank).SequenceEqual(Enumerable.Range(1,10).Select(rank=>(long)rank)) && entries.Select(item=>item.SourceRank).SequenceEqual(new long[]{1,3,4,5,7,8,9,11,12,13}),"filtered-OTT-order-displays-1-through-10");
  Program.Stage="home-poster-layout"; var poster=await StyleImage(168,252,true); var backdrop=await StyleImage(320,180,false);
  // Replaces the image fetch with a counting stub whose count is later reported as image_fetches.
  // A row whose aspect ratio truncates to 2 gets a 158-pixel-high image with the flag false. Every
  // other row gets a 252-pixel-high image with the flag true.
  int fetches=0; PosterImage.Fetch=(row,token)=>{Interlocked.Increment(ref fetches); return StyleImage((int)Math.Round(PosterImage.TargetSize(row).Width),(int)PosterImage.AspectRatio(row)==2?158:252,(int)PosterImage.AspectRatio(row)!=2);};
  // Live access has not been set at this point, so the Live TV tab must still be hidden even
  // though every tab has just been enabled.
  ShowConnected(); ApplyPageLayout("홈"); foreach(var tab in tabs.Values) tab.IsEnabled=true; SelectTopTab("홈"); Check(tabs["Live TV"].Visibility==Visibility.Collapsed,"live-hidden-before-access-is-known");
  liveAllowed=true; UpdateLiveTab(); long generation=BeginContent(); using var http=new HttpClient(); var session=new ImageSession(http,new Uri("https://fixture.invalid/"));
  using var episodeDocument=JsonDocument.Parse("""{"type":"episode","card_title":"포스터 작품","card_subtitle":"3화","show_thumb_url":"/poster","thumb_url":"/backdrop","percent":55}""");
  var basic=CatalogView.Parse(episodeDocument.RootElement,session,generation,true,null)with{Remaining="23분 남음"};
  using var missingPoster=JsonDocument.Parse("""{"item_type":"episode","thumb_url":"/backdrop"}""");
  // The poster must come from show_thumb_url and the landscape image from thumb_url. A document
  // with only thumb_url must leave the poster null instead of reusing the still.
  Check(basic.Poster=="/poster" && basic.Landscape=="/backdrop" && CatalogView.Parse(missingPoster.RootElement,session,generation,true,null).Poster is null,"episode-poster-field-is-separated-from-still-and-missing-poster");
  // The row sizes set the tile counts checked below: three continue cards, ten ranking posters and
  // two wide cards.
  catalog.Home([new("이어보기",[basic,basic with{Title="이어보기 두 작품"},basic with{Title="이어보기 세 작품"}],false,"continue"),new("인기 TOP 10",entries.Select(item=>Popular(basic,item)).ToArray(),false,"ranking"),new("최근 추가된 회차",[basic,basic with{Title="새 회차"}],false,"wide")]);
  // The delay and the layout pass let the rows render before their measured evidence is read.
  await Task.Delay(650); root.UpdateLayout();
  header=HeaderStyleEvidence; home=catalog.HomeSurface.LayoutEvidence; tiles=catalog.HomeSurface.TileStyleEvidence;
  // The tile evidence is round-tripped through JSON so that its properties can be read by name
  // whatever its runtime type.
  using(var tileJson=JsonDocument.Parse(JsonSerializer.Serialize(tiles))){ var values=tileJson.RootElement.EnumerateArray().ToArray();
   void CheckTiles(string kind,int count,double width,double height,bool shadow){ var matching=values.Where(item=>item.GetProperty("kind").GetString()==kind).ToArray();
    // Each column is its tile width plus 16. For example, a 132-pixel poster needs a 148-pixel
    // column.
    Check(matching.Length==count && matching.All(tile=>tile.GetProperty("width").GetDouble()==width && tile.GetProperty("height").GetDouble()==height && tile.GetProperty("column_width").GetDouble()==width+16 && tile.GetProperty("radius").GetInt32()==8 && tile.GetProperty("shadow").GetBoolean()==shadow),kind+"-12-pixel-shell"); }
   CheckTiles("continue",3,168,252,true); CheckTiles("poster",10,132,198,true); CheckTiles("wide",2,280,158,false); }
  using(var headerJson=JsonDocument.Parse(JsonSerializer.Serialize(header))){ var headerValues=headerJson.RootElement;
  Check(navigation.Children.OfType<Button>().Where(item=>item.Visibility==Visibility.Visible).Select(item=>(string)item.Content).SequenceEqual(new[]{"추천","시리즈","영화","라이브"})
        && AutomationProperties.GetName(tabs["홈"])=="추천" && tabs["음악"].Visibility==Visibility.Collapsed,"recommendation-label-and-visible-header-tabs");
  // The ranges leave room for rounding: a right inset of 47–49 and a header height of 56–57.
  bool toolLayout=headerValues.GetProperty("tools").GetInt32()==3
        && headerValues.GetProperty("right_inset").GetDouble() is >= 47 and <= 49
        && headerValues.GetProperty("brand_mark").GetDouble()==28
        && headerValues.GetProperty("height").GetDouble() is >= 56 and <= 57
        && headerValues.GetProperty("home_underline").GetBoolean();
  Check(toolLayout,"approved-symbol-underline-and-right-tools-render"); }
  // At 1600 pixels wide, the posters must stay capped at 168. The window then goes back to 1280 so
  // that the later bounds are measured at the normal size.
  window.AppWindow.Resize(new(1600,820)); await Task.Delay(150); root.UpdateLayout();
  var widerMetrics=(HomeMetrics)Application.Current.Resources["HomeMetrics"];
  Check(widerMetrics.PosterWidth==168 && widerMetrics.ContinueWidth==168,"wider-window-keeps-the-approved-home-poster-cap");
  window.AppWindow.Resize(new(1280,820)); await Task.Delay(150); root.UpdateLayout();
  Program.Stage="update-indicator-and-live-access"; var account=tabs["나"]; var avatar=(NavigationHeader.AccountAvatar)account.Content;
  var indicator=avatar.Children.OfType<Ellipse>().Single();
  // The account button's bounds are taken before the update state changes. They are compared
  // afterwards to show that the indicator does not move or resize the button.
  var accountRect=new global::Windows.Foundation.Rect(0,0,account.ActualWidth,account.ActualHeight);
  var boundsBefore=account.TransformToVisual(root).TransformBounds(accountRect);
  Check(indicator.Visibility==Visibility.Collapsed && AutomationProperties.GetName(account)=="내 설정","account-starts-without-update-indicator");
  liveAllowed=false; UpdateLiveTab();
  Check(tabs["Live TV"].Visibility==Visibility.Collapsed && !tabs["Live TV"].IsEnabled,"live-tab-hidden-without-access");
  liveAllowed=true; UpdateLiveTab();
  Check(tabs["Live TV"].Visibility==Visibility.Visible && tabs["Live TV"].IsEnabled,"live-tab-restored-with-access");
  SetUpdateReady(new UpdateArtifact("0.0.1",1,new Uri("https://fixture.invalid/"),0,new string('0',64)));
  // The remembered account name starts with "é", so the avatar must show the uppercase initial "É"
  // while the indicator stays visible.
  remembered=new(1,"https://fixture.invalid/","étoile","",null); root.UpdateLayout();
  var boundsWithIndicator=account.TransformToVisual(root).TransformBounds(new(0,0,account.ActualWidth,account.ActualHeight));
  Check(indicator.Visibility==Visibility.Visible && indicator.ActualWidth==9 && boundsBefore==boundsWithIndicator
        && avatar.Children.OfType<TextBlock>().Single().Text=="É"
        && AutomationProperties.GetName(account)=="내 설정, 업데이트 있음","update-indicator-overlays-stable-account-button-and-survives-initial-change");
  Program.Stage="new-style-single-capture"; var bitmap=new RenderTargetBitmap(); await bitmap.RenderAsync(root);
  // The rendered pixels are copied into a byte array, which the encoder later writes as
  // premultiplied BGRA8 at 96 DPI.
  var pixelSource=await bitmap.GetPixelsAsync(); byte[] bytes=new byte[(int)pixelSource.Length];
  using(var reader=DataReader.FromBuffer(pixelSource)) reader.ReadBytes(bytes);
  // The capture sits next to the report, at the report path with ".png" appended, and replaces any
  // earlier capture.
  var capturePath=Program.StyleCheck+".png";
  var folder=await StorageFolder.GetFolderFromPathAsync(System.IO.Path.GetDirectoryName(capturePath));
  var file=await folder.CreateFileAsync(System.IO.Path.GetFileName(capturePath),CreationCollisionOption.ReplaceExisting);
  using(var stream=await file.OpenAsync(FileAccessMode.ReadWrite)){var encoder=await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId,stream);
   encoder.SetPixelData(BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied,(uint)bitmap.PixelWidth,(uint)bitmap.PixelHeight,96,96,bytes);await encoder.FlushAsync();}
  // Clearing the update artifact must hide the indicator again and restore the button's plain
  // accessible name.
  SetUpdateReady(null);
  Check(indicator.Visibility==Visibility.Collapsed && AutomationProperties.GetName(account)=="내 설정","update-indicator-clears-with-artifact");
  // This report is written only after every check has passed, so success is fixed at true. The
  // checks list records each passed check in the order it ran.
  File.WriteAllText(Program.StyleCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=true,checks,header,layout=home,tiles,image_fetches=fetches,server_requests=0,capture=new{bitmap.PixelWidth,bitmap.PixelHeight},scope="new ranks/poster/header integration and app-owned XAML capture only; no physical input or replay of completed search/cache/server suites"})+"\n");
 } catch(Exception error){Environment.ExitCode=1; File.WriteAllText(Program.StyleCheck,JsonSerializer.Serialize(new{performed_by="Codex",success=false,stage=Program.Stage,checks,header,layout=home,tiles,failure_type=error.GetType().Name,failed_check=error is InvalidDataException?error.Message:null})+"\n");}
 finally { SetUpdateReady(null); window.Close(); } }
}
