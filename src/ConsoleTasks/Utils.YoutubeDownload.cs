using YoutubeExplode;
using YoutubeExplode.Videos.Streams;

namespace consoletasks
{
    static partial class Utils
    {
        /// <summary>
        /// Fetches the trailers of media items from YouTube and stores them in the trailer store.
        /// Each index line is an item's IMDb id.
        /// </summary>
        public static class YoutubeDownload
        {
            static YoutubeClient? youtube;

            static string TrailerUrl(string imdbId) => $"https://{Consts.MFuncHostName}/api/trailers?id={Uri.EscapeDataString(imdbId)}";

            public static void Init()
            {
                youtube ??= new YoutubeClient();
            }

            /// <summary>
            /// Fetches the item's trailer (the best muxed stream of the first YouTube result for "Title Year trailer") and
            /// stores it in place of the stored one; an item with no stored trailer yet is fetched only when downloadMissing.
            /// </summary>
            public static async Task DownloadItem(string parameter, string item, bool downloadMissing)
            {
                var imdbId = item?.Trim();
                if (imdbId.IsEmptyItems()) return;
                using (var stored = await http.GetAsync(TrailerUrl(imdbId!), HttpCompletionOption.ResponseHeadersRead))
                    if (!stored.IsSuccessStatusCode && !downloadMissing)
                    {
                        Log($"No trailer yet: {imdbId}");
                        return;
                    }

                var title = await GetBasic(imdbId!);
                string? videoId = null;
                if (title != null)
                    await foreach (var video in youtube!.Search.GetVideosAsync($"{title.Title} {title.Year} trailer"))
                    {
                        videoId = video.Id;
                        break;
                    }
                if (videoId == null)
                {
                    Log($"No trailer: {imdbId}");
                    return;
                }

                var manifest = await youtube!.Videos.Streams.GetManifestAsync(videoId);
                var stream = manifest.GetMuxedStreams().TryGetWithHighestVideoQuality();
                if (stream == null)
                {
                    Log($"No stream: {imdbId} {videoId}");
                    return;
                }
                using var content = new MemoryStream();
                await youtube.Videos.Streams.CopyToAsync(stream, content);
                (await http.PostAsync(TrailerUrl(imdbId!) + $"&videoId={videoId}", new ByteArrayContent(content.ToArray()))).EnsureSuccessStatusCode();
                Log($"Trailer stored: {imdbId} {videoId} {stream.VideoQuality.Label}");
            }
        }
    }
}
