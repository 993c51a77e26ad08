/*
 * Builds the vault's "continue watching" shelf by asking each distinct source for its recent
 * playback positions in parallel. Positions that are unwatched, already started and held by a
 * browsable series view become cards, merged newest first. A revision counter and an access
 * re-check drop results that arrive after a newer load or after the vault closed. Play, info and
 * hide first confirm the card still belongs to a visible, unchanged vault view. The rest are
 * self-checks: a live initial-consonant search run that writes a JSON report, subtitle-detection
 * rules asserted through a callback, and a visual-tree walker.
 */
using System.Text;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;

namespace Norrevel.Windows.Dev;

internal sealed partial class Shell {
  private async Task LoadVaultResume(CancellationToken cancellation) {
    vaultResumeRequested = true;
    // Each call takes a new revision, so after the awaits only the latest call may touch the
    // shelf, and a slow earlier load cannot overwrite a newer one.
    var revision = ++vaultResumeRevision;
    var started = System.Diagnostics.Stopwatch.GetTimestamp();
    try {
      // Views are grouped by SourceId so each source is requested once, even when several views
      // share it; any view in the group may claim a position.
      var results = await Task.WhenAll(VaultViews().GroupBy(view => view.SourceId).Select(async group => {
        // The first view only supplies the source id for the request URL.
        var view = group.First();
        // Network, read and JSON failures, and timeouts that are not the caller's cancellation,
        // give an empty set for this source only, so one bad source does not empty the shelf; the
        // caller's cancellation reaches the outer catch.
        try {
          using var response = await api!.GetAsync($"libraries/{view.SourceId}/positions/recent?limit=24&enrich=1", cancellation).ConfigureAwait(false);
          if (!response.IsSuccessStatusCode) {
            return Array.Empty<(CardRow Card, DateTimeOffset Updated)>();
          }
          using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false));
          // Per source, this keeps only positions that are not watched, have start_sec above zero,
          // carry a content_key and sit in a series-browsable view by title and key. From these it
          // keeps the 12 with the highest resume percent, a missing Resume counting as 0; with 30
          // qualifying positions, 18 are dropped.
          return document.RootElement.GetProperty("positions").EnumerateArray()
            .Where(item => !CatalogRules.Bool(item, "watched") && CatalogRules.Integer(item, "start_sec") > 0
              && item.TryGetProperty("content_key", out _)
              && group.Any(current => current.CanBrowse("series") && current.Contains(CatalogRules.String(item, "depicted_title"), CatalogRules.String(item, "content_key"))))
            .Select(item => {
              // This repeats the filter's predicate, so the null branch is only a guard.
              var owner = group.FirstOrDefault(current => current.CanBrowse("series") && current.Contains(CatalogRules.String(item, "depicted_title"), CatalogRules.String(item, "content_key")));
              // Updated comes from updated_at and is used only for the later ordering across
              // sources.
              return owner is null ? (null, default) : (Card: CatalogView.CardFromTitle(owner, item, false), Updated: AuthClient.Time(CatalogRules.String(item, "updated_at")));
            })
            .Where(value => value.Card is not null)
            .OrderByDescending(value => value.Card!.Resume?.Percent ?? 0)
            .Take(12)
            .Select(value => (Card: value.Card!, Updated: value.Item2))
            .ToArray();
        }
        catch (HttpRequestException) { return []; }
        catch (IOException) { return []; }
        catch (JsonException) { return []; }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return []; }
      }));
      // Re-checked after the awaits: a cancelled call, a closed vault or a newer revision leaves
      // the shelf untouched.
      if (cancellation.IsCancellationRequested || !SpoilerAccess.IsOpen || revision != vaultResumeRevision) {
        return;
      }
      // The final order is by update time across all sources; the percent ordering above only
      // chose which 12 per source survive.
      var cards = results.SelectMany(rows => rows).OrderByDescending(row => row.Updated).Select(row => row.Card).ToArray();
      catalog.SetVaultResume(cards, PlayVaultResume);
      PerfTrace.Duration("보관함 이어보기 응답·표시 준비", started);
    }
    catch (OperationCanceledException) {
      // The caller's cancellation ends the load silently, with no shelf change and no timing.
      return;
    }
  }
  /// <summary>
  /// A card is actionable only while details are closed, vault search is visible, and its view
  /// still exists with an access value equal to card.Images.Client. A card built under a different
  /// access state therefore no longer matches.
  /// </summary>
  private bool VaultResumeLive(CardRow card) => !detailOpen && catalog.VaultSearchVisible && VaultViews().Any(view => view.Id == card.ViewId && SpoilerAccess.For(view) == card.Images.Client);
  private async Task PlayVaultResume(CardRow card) {
    if (!VaultResumeLive(card)) {
      return;
    }
    // The card is restamped with the current contentGeneration rather than the one it was loaded
    // under.
    await HomePlay(card with { Generation = contentGeneration });
  }
  private async Task VaultResumeInfo(CardRow card) {
    if (VaultResumeLive(card)) {
      await OpenDetails(card with { Generation = contentGeneration }, false);
    }
  }
  private async Task HideVaultResume(CardRow card) {
    // The card is kept when HideContinue reports failure.
    if (!VaultResumeLive(card) || !await HideContinue(card)) {
      return;
    }
    // The vault may have closed during the await, so the card is removed only while it is still
    // open.
    if (SpoilerAccess.IsOpen) {
      catalog.RemoveVaultResume(card);
    }
  }
  /// <summary>
  /// Returns the parsed body, or null on a failed status, transport, read or JSON error, or a
  /// timeout. The caller disposes the document, and the caller's own cancellation propagates.
  /// </summary>
  private static async Task<JsonDocument?> ReadVaultObject(HttpClient client, string path, CancellationToken cancellation) {
    try {
      using var response = await client.GetAsync(path, cancellation).ConfigureAwait(false);
      return response.IsSuccessStatusCode
        ? JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false)) : null;
    }
    catch (HttpRequestException) { return null; }
    catch (IOException) { return null; }
    catch (JsonException) { return null; }
    catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return null; }
  }

  private async Task CheckInitialLiveOnly() {
    var observations = new Dictionary<string, object?>();
    // The stage goes into the failure report to show how far the run got.
    var stage = "restore-without-home";
    try {
      device = File.ReadAllText(Path.Combine(DevProfile.Root, "device-id.txt")).Trim();
      remembered = SecureLoginStore.Read(DevProfile.Root, device);
      // A missing token throws, so the report names the restore stage.
      if (remembered?.Token is null) {
        throw new InvalidOperationException();
      }
      api = Client(Endpoint(remembered.Server), remembered.Token);
      using (var response = await api.GetAsync("auth/me")) {
        response.EnsureSuccessStatusCode();
        using var auth = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The session must report "ok" here, otherwise the run fails as unauthorized.
        if (CatalogRules.String(auth.RootElement, "norrevel_access") != "ok") {
          throw new UnauthorizedAccessException();
        }
        isAdmin = auth.RootElement.GetProperty("is_admin").GetBoolean();
        ShowConnected();
        // Libraries load before navigation so the registry counts below are filled.
        await LoadLibraries(epoch, scope!.Token);
        await Navigate("검색");
        observations["catalogue_views"] = registry.Count;
        observations["catalogue_kinds"] = registry.GroupBy(x => x.Kind).ToDictionary(g => g.Key, g => g.Count());
        stage = "initial-query-only";
        // The first query is the initial-consonant form of a fixed title.
        searchText.Text = KoreanSearch.Choseong("킬러들의 쇼핑몰");
        await SearchAll();
        // A placeholder object keeps the key in the report even when the status is null; it
        // serializes as an empty object.
        observations["first_search_status"] = initialSearchStatus ?? new object();
        observations["first_query_results"] = catalog.Cards.Items.Count;
        var indexEntries = titleIndex.Entries;
        observations["indexed_titles"] = indexEntries.Length;
        observations["known_continue_title_in_index"] = indexEntries.Any(x => KoreanSearch.Normalize(x.Title) == KoreanSearch.Normalize("킬러들의 쇼핑몰"));
        // Picks the first indexed title whose consonant form passes IsInitial and has at least 3
        // characters; an empty index, or no such title, fails the run.
        var target = indexEntries.FirstOrDefault(x => KoreanSearch.IsInitial(KoreanSearch.Choseong(x.Title)) && KoreanSearch.Choseong(x.Title).Length >= 3)
          ?? throw new InvalidDataException();
        stage = "indexed-title-query";
        searchText.Text = KoreanSearch.Choseong(target.Title);
        await SearchAll();
        var cards = catalog.Cards.Items.Cast<CardRow>().ToArray();
        // Success needs a result card whose normalized title equals the target's.
        var targetFound = cards.Any(x => KoreanSearch.Normalize(x.Title) == KoreanSearch.Normalize(target.Title));
        observations["indexed_title_found"] = targetFound;
        observations["second_query_results"] = cards.Length;
        observations["cached_views"] = titleIndex.Count;
        // The report holds only counts and flags, one JSON line with a trailing newline.
        File.WriteAllText(Program.LiveCheck, JsonSerializer.Serialize(new {
          performed_by = "Codex",
          success = targetFound,
          observations,
          scope = "narrow failed real consonant-search sample; home/ranking/continue and completed rule suites not repeated; no title values or credentials saved"
        }) + "\n");
        if (!targetFound) {
          Environment.ExitCode = 1;
        }
      }
    }
    catch (Exception exception) {
      // Any exception, including a failed auth status, sets exit code 1 and records only the
      // stage, observations and exception type name.
      Environment.ExitCode = 1;
      File.WriteAllText(Program.LiveCheck, JsonSerializer.Serialize(new { performed_by = "Codex", success = false, stage, observations, failure_type = exception.GetType().Name }) + "\n");
    }
  }

  /// <summary>
  /// Wraps one Dialogue text in a minimal UTF-8 ASS script. Its Title header also holds Hangul, so
  /// the non-Korean cases require a non-match despite it.
  /// </summary>
  internal static byte[] AssFixture(string dialogue) =>
    Encoding.UTF8.GetBytes(
      "[Script Info]\nTitle: 한국어\nScriptType: v4.00+\nPlayResX: 320\nPlayResY: 240\n" +
      "[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n" +
      "Style: Default,Arial,24,&H00FFFFFF,&H000000FF,&H00000000,&H00000000,0,0,0,0,100,100,0,0,1,2,0,2,10,10,10,1\n" +
      "[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n" +
      "Dialogue: 0,0:00:00.00,0:00:24.00,Default,,0,0,0,," + dialogue + "\n");

  /// <summary>
  /// Each check passes a condition and a label to require.
  /// </summary>
  private static void CheckAssKorean(Action<bool, string> require) {
    require(AssKorean.Matches(AssFixture("가나다라마바사아자차카타파하가나다라마바사, 가나다라마바사아자차카타파하가나다라마바사")), "ass-korean-dialogue");
    require(!AssKorean.Matches(AssFixture("This is a completely English dialogue line with no Korean.")), "ass-english-dialogue");
    require(!AssKorean.Matches(AssFixture("这是一段很长的中文对话，我们在这里测试字幕语言是否正确。")), "ass-chinese-dialogue");
    require(!AssKorean.Matches(AssFixture("これは日本語の字幕です。会話を読んで、日本語と分かります。")), "ass-japanese-dialogue");
    // Text inside braced override tags, \N breaks and Comment events must not count. Repeated
    // Hangul inside a tag fails, 21 Hangul before a tag passes, and Hangul only in a Comment line
    // fails.
    require(!AssKorean.Matches(AssFixture("{\\fn" + string.Concat(Enumerable.Repeat(ExampleHangul, 100)) + "}1234 \\N!")) &&
      AssKorean.Matches(AssFixture("가나다라마바사아자차카타파하가나다라마바사\\N{\\fn" + new string('Z', 100) + "}?! 123")) &&
      !AssKorean.Matches([.. AssFixture("English"), .. Encoding.UTF8.GetBytes("Comment: 0,0:00:00.00,0:00:24.00,Default,,0,0,0,,가나다라마바사아자차카타파하가나다라마바사")]),
      "ass-ignores-tags-line-breaks-and-non-dialogue");
    require(!AssKorean.Matches([]), "ass-empty");
    // A zero-filled input one byte over 4 MiB must be rejected.
    require(!AssKorean.Matches(new byte[4 * 1024 * 1024 + 1]), "ass-oversize");
    // A trailing 0xc3 leaves an incomplete UTF-8 sequence; that input, and a lone Dialogue line
    // with no script sections, must be rejected.
    byte[] invalid = [.. AssFixture(ExampleHangul), 0xc3];
    require(!AssKorean.Matches(invalid) && !AssKorean.Matches(Encoding.UTF8.GetBytes("Dialogue: 가나다라마바사아자차카타파하가나다라마바사")), "ass-malformed");
    // Takes the first hangul characters of ExampleHangul and appends that many 'A' letters.
    static byte[] Subtitle(int hangul, int letters) => AssFixture(ExampleHangul[..hangul] + new string('A', letters));
    // 19 Hangul fail, 20 Hangul with 46 Latin letters pass, and with 47 fail. So there is a
    // minimum count and a share limit: 20 of 66 letters is about 30.3%, 20 of 67 about 29.9%.
    require(!AssKorean.Matches(Subtitle(19, 0)) && AssKorean.Matches(Subtitle(20, 46)) && !AssKorean.Matches(Subtitle(20, 47)), "ass-both-thresholds");

    using var subtitles = JsonDocument.Parse(
      "[\r\n  {\"id\":1,\"lang_code\":\"en\",\"source\":\"external\",\"format\":\"ass\"},\r\n  {\"id\":2,\"lang_code\":\"und\",\"source\":\"external\",\"format\":\"ssa\"},\r\n  {\"id\":3,\"source\":\"external\",\"format\":\"ass\"},\r\n  {\"id\":4,\"lang_code\":\"und\",\"source\":\"external\",\"format\":\"srt\"},\r\n  {\"id\":5,\"lang_code\":\"und\",\"source\":\"external\",\"format\":\"vtt\"},\r\n  {\"id\":6,\"source\":\"external\",\"format\":\"pgs\"},\r\n  {\"id\":7,\"lang_code\":\"ko\",\"source\":\"external\",\"format\":\"srt\"}\r\n]");
    ServerSubtitle[] left = SubtitlePolicy.Catalog(subtitles.RootElement, 7L);
    // Ids 2 and 3 (language und or missing, format ass or ssa) need a Korean check; id 7, tagged
    // ko, is kept without one. English, und srt or vtt, and pgs tracks are dropped.
    require(left.Where(x => x.NeedsKoreanCheck).Select(x => x.Id).SequenceEqual([2L, 3L]) && left.Where(x => !x.NeedsKoreanCheck).Select(x => x.Id).SequenceEqual([7L]), "ass-catalog-candidates");
    var embedded = new ServerSubtitle(101, "embedded", "srt", "ko", 42, false, false, false);
    VodTrack[] tracks = [
      new(7, "sub", "und", "", "subrip", 42, false),
      new(8, "sub", "und", "[한국어]", "ssa", 43, External: true),
      new(9, "sub", "eng", "[한국어]", "ass", 44, false),
      new(10, "sub", "", "(Kor)", "ass", 45, false),
      new(11, "sub", "und", "Korea", "ass", 46, false),
      new(12, "sub", "und", "[한글]", "pgs", 47, false)];
    // With an embedded subtitle current, only tracks 8 and 10 must be listed. Track 8 must be
    // labelled by its title, and no default may be picked.
    var familyOnly = SubtitlePolicy.Menu(tracks, [embedded], embedded, true);
    require(familyOnly.Select(x => x.Id).SequenceEqual([8, 10]) && familyOnly[0].ToString() == "[한국어]" && SubtitlePolicy.Default(familyOnly) is null, "ass-embedded-title-manual-only");
    // With no server subtitles and a false flag the menu must be empty.
    require(SubtitlePolicy.Menu(tracks, [], null, false).Length == 0, "ass-live-unchanged");
    var verified = left.Where(x => x.Id == 2).ToArray();
    var fallback = SubtitlePolicy.Menu(tracks, verified, null, true);
    // A verified external subtitle becomes the default and the last entry, with the external
    // label.
    require(SubtitlePolicy.Default(fallback) is { External: true, SubtitleId: 2L } && fallback.Last().ToString() == "한국어 · 외부 자막", "ass-verified-external-fallback");
    var preference = SubtitlePolicy.Menu(tracks, [.. verified, .. left.Where(x => x.Id == 7)], null, true);
    // When the ko-tagged subtitle 7 is also offered, it must win over the verified id 2.
    require(SubtitlePolicy.Default(preference) is { External: true, SubtitleId: 7L }, "ass-tagged-korean-wins");
  }

  /// <summary>
  /// Yields a node, then each child subtree depth-first in child order; the nested iterators make
  /// the cost grow with tree depth.
  /// </summary>
  private static IEnumerable<DependencyObject> DetailTree(DependencyObject node) {
    yield return node;
    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) {
      foreach (var child in DetailTree(VisualTreeHelper.GetChild(node, i))) {
        yield return child;
      }
    }
  }
}
