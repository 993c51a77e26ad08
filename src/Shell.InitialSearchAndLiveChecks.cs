/*
 * Runs two developer self-checks on the shell and writes each outcome as one JSON line to a report
 * file. The search check runs the ported rule checks, then drives the real search page against an
 * in-memory HTTP handler and verifies result order, reuse of the title index and clearing on an
 * empty query. The live check starts a synthetic channel and records display facts, its ancestor
 * layout, a native frame and a XAML render, before and after a resize. Both set exit code 1 on any
 * exception and always close the window at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell
{
	/// <summary>
	/// Each Check call adds its outcome to the checks list, so a failure report shows how far the
	/// run got.
	/// </summary>
	private async Task CheckInitialSearch()
	{
		List<string> checks = new List<string>();
		try
		{
			try
			{
				// Program.Stage is set before each phase so the failure report can name the phase
				// that threw.
				Program.Stage = "initial-search-rules";
				await InitialSearchChecks.Core(checks);
				Program.Stage = "initial-search-native";
				ShowConnected();
				// Clearing the registry and adding exactly one local row gives the native search a
				// single known library to route through.
				registry.Clear();
				registry.Add(new LibraryRow("local:1", "합성", "tv", 1L, null, "local", null, false));
				// fixtureApi is the message handler behind the HttpClient and counts list requests
				// in Lists.
				using (InitialSearchChecks.Api fixtureApi = new InitialSearchChecks.Api())
				{
					api = new HttpClient(fixtureApi)
					{
						BaseAddress = new Uri("https://fixture.invalid/")
					};
					isAdmin = false;
					await Navigate("검색");
					searchText.Text = "ㅁㅇㄷ";
					await SearchAll();
					Check(catalog.Cards.Items.Cast<CardRow>().Select((CardRow x) => x.ItemId).SequenceEqual(new long[3] { 2L, 1L, 3L }) && !catalog.IndexVisible, "native-search-routes-initial-query-to-title-index", checks);
					searchText.Text = "ㅌㅉ";
					await SearchAll();
					// Lists == 1 after two queries shows the second query reused the title index
					// built by the first instead of listing again.
					Check(catalog.Cards.Items.Count == 1 && ((CardRow)catalog.Cards.Items[0]).Title == "타짜" && fixtureApi.Lists == 1, "native-next-initial-query-reuses-index-and-keeps-double-consonant", checks);
					searchText.Text = "";
					await SearchAll();
					// An empty query passes if the old cards are removed or only hidden with
					// opacity 0.
					Check(catalog.Cards.Items.Count == 0 || catalog.Cards.Opacity == 0.0, "empty-query-clears-old-result", checks);
					File.WriteAllText(Program.SearchCheck, JsonSerializer.Serialize(new
					{
						performed_by = "Codex",
						success = true,
						checks = checks,
						server_requests = 0,
						list_requests = fixtureApi.Lists,
						scope = "ported Korean rules, memory index and synthetic native search routing; no physical input or desktop pixels"
					}) + "\n");
				}
			}
			catch (Exception ex)
			{
				// The failure report lists the completed checks and only the exception type name.
				Environment.ExitCode = 1;
				File.WriteAllText(Program.SearchCheck, JsonSerializer.Serialize(new
				{
					performed_by = "Codex",
					success = false,
					stage = Program.Stage,
					completed_checks = checks,
					failure_type = ex.GetType().Name
				}) + "\n");
			}
		}
		finally
		{
			// The window closes on both success and failure, which ends the run.
			window.Close();
		}
	}

	private async Task CheckLiveDisplay()
	{
		// LiveDisplayActual is tested before LiveClickOnly, so it wins when both are set.
		if (Program.LiveDisplayActual)
		{
			await CheckLiveDisplayActual();
			return;
		}
		if (Program.LiveClickOnly)
		{
			await CheckLiveClick();
			return;
		}
		// fixture stays null until its constructor succeeds, so the finally block disposes it only
		// if it was created.
		LiveFixture fixture = null;
		try
		{
			try
			{
				window.Title = "NORREVEL · Live surface check · synthetic";
				fixture = new LiveFixture(Program.LiveAssets);
				device = "fixture-device";
				api = Client(fixture.Origin, "fixture-live-token");
				liveAllowed = true;
				isAdmin = true;
				tab = "Live TV";
				LiveTestSilent = true;
				await LoadLivePage(contentGeneration);
				root.UpdateLayout();
				Program.Stage = "visible-live-start";
				await StartLiveChannel(liveChannels[0]);
				LiveSession session = liveSession;
				// A missing session, or one that is not ready or has no Native player, becomes an
				// InvalidDataException reported under the stage visible-live-start.
				if (session == null)
				{
					throw new InvalidDataException();
				}
				if (!session.Ready || session.Native == null)
				{
					throw new InvalidDataException();
				}
				await Task.Delay(600);
				root.UpdateLayout();
				object initial = session.DisplayFacts();
				List<object> ancestors = new List<object>();
				DependencyObject node = live.Video;
				// The walk climbs from the video element through each FrameworkElement parent and
				// stops at the first parent that is not one, or at null.
				while (node is FrameworkElement element)
				{
					ancestors.Add(new
					{
						type = element.GetType().Name,
						width = element.ActualWidth,
						height = element.ActualHeight,
						visibility = element.Visibility.ToString(),
						Opacity = element.Opacity
					});
					node = VisualTreeHelper.GetParent(node);
				}
				string framePath = Program.LiveDisplayCheck + ".video.png";
				// The native player writes its own frame to framePath, and File.Exists on that
				// path is reported as decoded_frame_exists.
				session.Native.Command("screenshot-to-file", framePath, "video");
				RenderTargetBitmap bitmap = new RenderTargetBitmap();
				await bitmap.RenderAsync(root);
				IBuffer buffer = await bitmap.GetPixelsAsync();
				byte[] pixels = new byte[buffer.Length];
				using (DataReader dataReader = DataReader.FromBuffer(buffer))
				{
					dataReader.ReadBytes(pixels);
				}
				string xamlPath = Program.LiveDisplayCheck + ".xaml.png";
				StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(xamlPath));
				// ReplaceExisting overwrites a PNG left from an earlier run.
				StorageFile file = await folder.CreateFileAsync(Path.GetFileName(xamlPath), CreationCollisionOption.ReplaceExisting);
				using (IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite))
				{
					BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
					encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96.0, 96.0, pixels);
					await encoder.FlushAsync();
				}
				// Facts are taken 500 ms after the resize to 1100 by 740 and again 100 ms later,
				// so both post-resize states are recorded.
				window.AppWindow.Resize(new SizeInt32(1100, 740));
				await Task.Delay(500);
				root.UpdateLayout();
				object resized = session.DisplayFacts();
				await Task.Delay(100);
				object after = session.DisplayFacts();
				File.WriteAllText(Program.LiveDisplayCheck, JsonSerializer.Serialize(new
				{
					performed_by = "Codex",
					success = true,
					stage = Program.Stage,
					initial = initial,
					resized = resized,
					after = after,
					ancestors = ancestors,
					decoded_frame_exists = File.Exists(framePath),
					scope = "visible app-owned synthetic Live fixture, native frame and XAML RenderTargetBitmap; no desktop pixels/physical input claimed"
				}) + "\n");
			}
			catch (Exception ex)
			{
				Environment.ExitCode = 1;
				File.WriteAllText(Program.LiveDisplayCheck, JsonSerializer.Serialize(new
				{
					performed_by = "Codex",
					success = false,
					stage = Program.Stage,
					failure_type = ex.GetType().Name,
					facts = liveSession?.DisplayFacts()
				}) + "\n");
			}
		}
		finally
		{
			// Cleanup runs in both outcomes: live playback stops and the fixture is disposed
			// before windowCloseReady is set and the window closes.
			LiveTestSilent = false;
			await StopLive(false, "stopped");
			if (fixture != null)
			{
				await fixture.DisposeAsync();
			}
			windowCloseReady = true;
			window.Close();
		}
	}
}
