/*
 * Warms the next item by downloading and discarding up to two 2 MiB byte ranges of its media, and
 * checks the server-issued playback source that supplies the address. Read skips the part already
 * playing and items the user partly watched, parses the source with VodSource.Parse, and refuses
 * any address outside the client's own server. It then has Range fetch the head and, only for
 * Matroska files longer than one chunk, the tail. Any failure or cancellation ends the warm-up
 * quietly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Norrevel.Windows.Dev;

/// <summary>Bounds passive next-item warm-up to at most two 2 MiB server ranges (4 MiB in total).</summary>
internal static class VodWarmup
{
    const int Chunk = 2 * 1024 * 1024;
    internal static async Task Read(VodPrepared prepared, long playingPart, long library, CancellationToken ct)
    {
        if (prepared.PartId == playingPart || ct.IsCancellationRequested) return;
        try
        {
            using var progress = await prepared.Client.GetAsync($"watch-progress?library_view_id={library}", ct);
            progress.EnsureSuccessStatusCode();
            using var saved = JsonDocument.Parse(await progress.Content.ReadAsStringAsync(ct));
            // An entry for this item with a positive position and completed not set to true means
            // it is partly watched, so the warm-up stops; a missing completed field counts as
            // unfinished.
            foreach (var entry in DetailWire.Array(saved.RootElement,"items"))
                if (CatalogRules.Number(entry,"metadata_item_id")==prepared.MetadataId && CatalogRules.Number(entry,"position_ms") is >0 &&
                    (!entry.TryGetProperty("completed",out var completed) || completed.ValueKind!=JsonValueKind.True)) return;
            var source = VodSource.Parse(prepared.Decision.GetProperty("playback_source"), prepared.Client.BaseAddress);
            // Scheme, host and port must all match the client's base address, so a different port
            // or plain http also stops the warm-up.
            if (source.Uri.GetLeftPart(UriPartial.Authority)!=prepared.Client.BaseAddress.GetLeftPart(UriPartial.Authority)) return;
            var (length, matroska) = await Range(prepared.Client, source, new(0,Chunk-1), ct);
            // A failed head fetch returns (0, false), so no tail is requested. new(null, Chunk) is
            // a suffix range for the last 2 MiB: for a 5 MiB file it covers bytes 3,145,728 to
            // 5,242,879.
            if (matroska && length > Chunk && !ct.IsCancellationRequested) await Range(prepared.Client, source, new(null,Chunk), ct);
        }
        catch (OperationCanceledException){}
        catch{} // warm-up never changes selection or playback state
    }
    static async Task<(long length, bool matroska)> Range(HttpClient client, VodSource source, RangeHeaderValue range, CancellationToken ct)
    {
        // Each range gets ten seconds on top of the caller's token; when that time runs out, Read
        // catches it as a cancellation.
        using var time=CancellationTokenSource.CreateLinkedTokenSource(ct); time.CancelAfter(TimeSpan.FromSeconds(10));
        using var request=new HttpRequestMessage(HttpMethod.Get,source.Uri);
        foreach(var header in source.Headers) request.Headers.TryAddWithoutValidation(header.Key,header.Value);
        request.Headers.Range=range; request.Headers.TryAddWithoutValidation("Accept-Encoding","identity");
        using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,time.Token);
        // Any status other than 206, including a 200 that would send the whole file, is dropped
        // before the body is read.
        if(response.StatusCode!=System.Net.HttpStatusCode.PartialContent) return default;
        // The total file size comes from Content-Range; it is 0 when that header is absent or the
        // size is unknown.
        var length=response.Content.Headers.ContentRange?.Length ?? 0;
        var matroska=response.Content.Headers.ContentType?.MediaType?.Contains("matroska",StringComparison.OrdinalIgnoreCase)==true;
        await using var stream=await response.Content.ReadAsStreamAsync(time.Token);
        var buffer=new byte[16384]; var remaining=Chunk; var first=true;
        // Reads at most Chunk bytes in 16 KiB pieces and throws them away. Only the first read is
        // scanned for the text matroska, which a Matroska header carries as its document type.
        while(remaining>0){var count=await stream.ReadAsync(buffer.AsMemory(0,Math.Min(buffer.Length,remaining)),time.Token); if(count==0)break; if(first)matroska|=Encoding.Latin1.GetString(buffer,0,count).Contains("matroska",StringComparison.OrdinalIgnoreCase); first=false; remaining-=count;}
        return (length,matroska);
    }
}

/// <summary>Parsed immutable server-issued address and capability; headers are never logged or shown.</summary>
internal sealed record VodSource(Uri Uri, IReadOnlyDictionary<string,string> Headers, string Status, string Generation, string? Context,
    string? Ticket, string? Refresh, int RefreshAfter){
 /// <summary>
 /// Parse lets only a ready source leave the API origin, so a proxy or preparing source is known
 /// to be the server's own stream; VodRelay keeps unfinished bodies open only for those.
 /// </summary>
 internal bool Verified => Status is "proxy" or "preparing";
 /// <summary>
 /// Resolves value against origin. Throws InvalidDataException for overlong text, user info, a
 /// fragment, or any scheme other than https, with http allowed only for loopback hosts; apiOnly
 /// also requires origin's scheme and authority.
 /// </summary>
 internal static Uri SafeUri(Uri origin,string value,bool apiOnly=false){if(value.Length>32768|| !Uri.TryCreate(origin,value,out var uri)||uri.UserInfo.Length>0||uri.Fragment.Length>0||(uri.Scheme!="https"&&(uri.Scheme!="http"||!uri.IsLoopback))||(apiOnly&&(uri.Scheme!=origin.Scheme||uri.Authority!=origin.Authority)))throw new InvalidDataException();return uri;}
 /// <summary>
 /// A headers object is checked name by name and replaces any earlier headers; names that differ
 /// only in case make Add throw. Without that object, the previous headers are reused only when
 /// both carry the same non-empty credential_generation; otherwise parsing fails.
 /// </summary>
 internal static VodSource Parse(JsonElement e,Uri origin,VodSource? previous=null){var status=CatalogRules.String(e,"status")??"";if(status is not ("proxy" or "preparing" or "ready"))throw new InvalidDataException();var generation=CatalogRules.String(e,"credential_generation")??"";var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);if(e.TryGetProperty("headers",out var h)&&h.ValueKind==JsonValueKind.Object){foreach(var p in h.EnumerateObject()){var v=p.Value.GetString()??throw new InvalidDataException();if(p.Name.Length==0||p.Name.Length>128||p.Name.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-')||v.Length>16384||v.Any(char.IsControl)||p.Name.ToLowerInvariant() is "host" or "connection" or "proxy-authorization" or "content-length" or "range")throw new InvalidDataException();headers.Add(p.Name,v);}}else if(previous!=null&&generation.Length>0&&previous.Generation==generation){foreach(var p in previous.Headers)headers.Add(p.Key,p.Value);}else throw new InvalidDataException();
 // Only a ready source may point outside the origin's scheme and authority.
 var url=CatalogRules.String(e,"media_url")??CatalogRules.String(e,"url")?? throw new InvalidDataException();var uri=SafeUri(origin,url);if(status!="ready"&&(uri.Scheme!=origin.Scheme||uri.Authority!=origin.Authority))throw new InvalidDataException();
 // A missing context token keeps the previous one; refresh_after_sec is clamped to 0 to 3600, and
 // an absent value gives 0.
 return new(uri,headers,status,generation,CatalogRules.String(e,"playback_context_token")??previous?.Context,CatalogRules.String(e,"stream_ticket"),CatalogRules.String(e,"refresh_endpoint"),(int)Math.Clamp(CatalogRules.Number(e,"refresh_after_sec")??0,0,3600));}
}
