/*
 * Turns JSON replies into album and track records and builds display strings for artwork links and
 * audio quality. Page, Albums and Tracks all pass through Rows, which keeps usable rows and hands
 * each one's id, title and element to a builder. Album lists are sorted by release text and track
 * lists by disc, number and id.
 */
using System.Globalization;
using System.Text.Json;
namespace Norrevel.Windows.Dev;
static class MusicParser
{
	static readonly HashSet<string> imageParameters=new(){"v","size","w","h","width","height","src"};
	internal static MusicAlbumPage Page(JsonElement body)=>body.ValueKind is not JsonValueKind.Object||!body.TryGetProperty("items",out var items)||items.ValueKind is not JsonValueKind.Array?throw new InvalidDataException():new MusicAlbumPage(Rows(items,static(id,title,row)=>Album(id,title,row)),CatalogRules.Number(body,"next_offset"));
	/// <summary>
	/// The sort key is released_at, or else the year as text, or else empty. Keys compare ordinally
	/// in descending order, so rows with an empty key come last.
	/// </summary>
	internal static List<MusicAlbum> Albums(JsonElement body)=>[.. Rows(body,static(id,title,row)=>{var released=CatalogRules.String(row,"released_at");return (released is null||string.IsNullOrWhiteSpace(released)?CatalogRules.Number(row,"year")?.ToString()??"":released,Album(id,title,row));}).OrderByDescending(x=>x.Item1,StringComparer.Ordinal).Select(x=>x.Item2)];
	static MusicAlbum Album(long id,string title,JsonElement row)=>new(id,title,CatalogRules.String(row,"sort_title"),CatalogRules.Number(row,"year") is {} year?(int)year:null,Artwork(CatalogRules.String(row,"thumb_url")),CatalogRules.Number(row,"artist_id"),CatalogRules.String(row,"artist_title"),DateTimeOffset.TryParse(CatalogRules.String(row,"added_at"),CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var added)?added:null);
	/// <summary>
	/// Tracks with no disc sort first and tracks with no number sort last within their disc. Part
	/// and duration are kept only when positive.
	/// </summary>
	internal static List<MusicTrack> Tracks(JsonElement body)=>[.. Rows(body,static(id,title,row)=>new MusicTrack(id,title,string.IsNullOrWhiteSpace(CatalogRules.String(row,"track_code"))?null:CatalogRules.String(row,"track_code"),CatalogRules.Number(row,"disc_number"),CatalogRules.Number(row,"track_number"),CatalogRules.Number(row,"part_id") is >0 and var part?part:null,Double(row,"duration_sec") is > 0 and var duration?duration:null,CatalogRules.String(row,"artist_title")??CatalogRules.String(row,"artist"))).OrderBy(x=>x.Disc??long.MinValue).ThenBy(x=>x.Number??long.MaxValue).ThenBy(x=>x.Id)];
	/// <summary>A track can be played only when it has a part.</summary>
	internal static bool Playable(MusicTrack track)=>track.PartId is > 0;
	static List<T> Rows<T>(JsonElement list,Func<long,string,JsonElement,T> read)
	{
		// Only a body that is not an array throws. Unusable rows are skipped without an error.
		if(list.ValueKind is not JsonValueKind.Array)throw new InvalidDataException();
		var rows=new List<T>();
		// A row is kept only if it is an object with a title and an id above zero.
		foreach(var row in list.EnumerateArray())
		if(row.ValueKind is JsonValueKind.Object&&CatalogRules.Number(row,"id") is { } id&&CatalogRules.String(row,"title") is { } title&&id>0)rows.Add(read(id,title,row));
		return rows;
	}
	static double? Double(JsonElement row,string key)=>row.TryGetProperty(key,out var value)&&value.ValueKind is JsonValueKind.Number?value.GetDouble():null;
	internal static string? Artwork(string? raw)
	{
		// Relative links resolve against an https base and so pass, but the raw text is what gets
		// returned.
		if(string.IsNullOrWhiteSpace(raw)||!Uri.TryCreate(new Uri("https://music.invalid/"),raw,out var uri))return null;
		if(uri.Scheme!=Uri.UriSchemeHttps||uri.UserInfo.Length>0||uri.Fragment.Length>0)return null;
		// Every query name must be in the allowed set, and a src value may not hold '?', '@' or
		// '#'.
		foreach(var parameter in uri.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries))
		{
			var parts=parameter.Split('=',2);
			var name=Uri.UnescapeDataString(parts[0]);
			var value=Uri.UnescapeDataString(parts.Length>1?parts[1]:"");
			if(!imageParameters.Contains(name)||(name=="src"&&value.IndexOfAny(['?','@','#'])>=0))return null;
		}
		return raw;
	}
	internal static string? Quality(string? codec,int sampleRate,int bitrate)
	{
		if(codec?.ToLowerInvariant() is not {} name)return null;
		var format=name switch{"flac"=>"FLAC","mp3"=>"MP3","mp3float"=>"MP3","aac"=>"AAC","aac_latm"=>"AAC","alac"=>"ALAC","opus"=>"Opus","vorbis"=>"Vorbis",{ } s when s.StartsWith("pcm_",StringComparison.Ordinal)=>"PCM",_=>null};
		// For example, MP3 at 319500 gives (319500+500)/1000, which is "MP3 320kbps", and AAC and
		// ALAC are labelled M4A. FLAC at 44100 gives 44 plus "100" trimmed to "1", which is "FLAC
		// 44.1kHz", and 48000 gives "48kHz".
		return format==null?null:format is "MP3" or "AAC" or "ALAC" && bitrate>0?((format=="MP3"?"MP3":"M4A")+" "+((bitrate+500L)/1000L)+"kbps"):sampleRate<=0?null:format+" "+(sampleRate/1000)+((sampleRate%1000).ToString("000").TrimEnd('0') is {Length:>0} fraction?"."+fraction:"")+"kHz";
	}
}
