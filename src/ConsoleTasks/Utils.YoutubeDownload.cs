using YoutubeExplode;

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
            /// Stores the trailer of the item unless it is stored already. The item's known trailer video is
            /// taken; downloadMissing also searches YouTube for one when the item has none yet. A parameter
            /// that is a number caps the video height.
            /// </summary>
            public static async Task DownloadItem(string parameter, string item, bool downloadMissing)
            {
                var imdbId = item?.Trim();
                if (imdbId.IsEmptyItems()) return;
                if ((await TrailerUrl(imdbId!).GetUrlStringAsync()) != null)
                {
                    Log($"Trailer stored: {imdbId}");
                    return;
                }

                var title = (await $"https://cloud.toolkit.example/api/imdb/title?id={imdbId}".GetUrlStringAsync())
                    .FromJSONObject<Newtonsoft.Json.Linq.JObject>();
                var videoId = (string?)title?["TrailerVideoId"];
                if (videoId.IsEmptyItems() && downloadMissing && title != null)
                {
                    await foreach (var video in youtube!.Search.GetVideosAsync($"{title["Title"]} {title["Year"]} trailer"))
                    {
                        videoId = video.Id;
                        break;
                    }
                }
                if (videoId.IsEmptyItems())
                {
                    Log($"No trailer: {imdbId}");
                    return;
                }

                var manifest = await youtube!.Videos.Streams.GetManifestAsync(videoId!);
                var maxHeight = int.TryParse(parameter, out var h) ? h : int.MaxValue;
                var stream = manifest.GetMuxedStreams().Where(c => c.VideoQuality.MaxHeight <= maxHeight)
                    .OrderByDescending(c => c.VideoQuality.MaxHeight).FirstOrDefault();
                if (stream == null)
                {
                    Log($"No stream: {imdbId} {videoId}");
                    return;
                }
                using var content = new MemoryStream();
                await youtube.Videos.Streams.CopyToAsync(stream, content);
                await http.PostAsync(TrailerUrl(imdbId!) + $"&videoId={videoId}", new ByteArrayContent(content.ToArray()));
                Log($"Trailer stored: {imdbId} {videoId} {stream.VideoQuality.Label}");
            }
        }
    }
}
