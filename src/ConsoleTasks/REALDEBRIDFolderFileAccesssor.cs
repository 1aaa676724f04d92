/*
 * Browses a Real-Debrid account as a folder tree and adds torrents to it. An empty root path
 * yields two child folders, "downloads" and "torrents". The torrents folder yields one child per
 * torrent, each carrying its Torrent object. File listing either maps the account's downloads or
 * unrestricts each link of a downloaded torrent into HttpNamedStream items. Each public async
 * operation first calls EnsureClientAsync, and child folders reuse the parent's client.
 * DownloadAsync tries three ways to add a torrent and then selects only its largest file.
 */
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit14;
using MonoTorrent;
using Newtonsoft.Json;
using RDNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace consoletasks
{
    public class REALDEBRIDFolderFileAccesssor : IFolderFileAccesssor, IMediaFolderItem
    {
        /// <summary>
        /// These OAuth values are read only by EnsureClientAsync; the constructor that takes a
        /// client leaves them null.
        /// </summary>
        private string client_id;
        private string client_secret;
        private string access_token;
        private string refresh_token;   
        private readonly string _rootPath;

        public string MediaFolderPath => _rootPath;

        public bool IsFolder => true;

        public string MediaItemName => _rootPath;
        public REALDEBRIDFolderFileAccesssor(string client_id, string client_secret, string access_token, string refresh_token, string path)
        {
            this.client_id = client_id;
            this.client_secret = client_secret;
            this.access_token = access_token;
            this.refresh_token = refresh_token;
            this._rootPath = path;
        }
        /// <summary>
        /// Used for child folders so they share the parent's already authenticated client instead
        /// of logging in again.
        /// </summary>
        public REALDEBRIDFolderFileAccesssor(RdNetClient client, string path)
        {
            this.Client = client;
            this._rootPath = path;
        }
        public ContentSource ContentSource => ContentSource.REALDEBRID;

        public object Source => _rootPath;

        public string Name => _rootPath;

        public bool CacheImageAllLoadCompleted { get; set; } = false;

        public RdNetClient Client { get; private set; }

        /// <summary>
        /// Set only through the object initializer in GetMediaFolderItemsAsync, so it is null on
        /// the root, downloads and torrents nodes.
        /// </summary>
        public Torrent Torrent { get; private set; }

        public async Task<IReadOnlyList<IMediaFileItem?>> GetMediaFileItemsAsync()
        {
            await EnsureClientAsync();

            // Download entries already hold a direct URL, so the callback just returns it. An
            // empty list falls through, and since Torrent is null on this node the method returns
            // null.
            if (_rootPath == "downloads")
            {
                var list = await Client.Downloads.GetAsync();
                if (list.IsNotEmptyItems())
                {
                    return list.Select(c =>
                    {
                        return new HttpNamedStream(c.DownloadUrl, (ulong)c.Filesize, c.Filename)
                        {
                            UrlCallback = async () => { return c.DownloadUrl; }
                        };
                    }).ToArray();
                }
            }
            // Only torrent children reach this branch. Links are unrestricted one at a time, one
            // API call each, and any status other than "downloaded" throws with the torrent
            // serialized as JSON.
            if (Torrent != null)
            {
                if (Torrent.Status == "downloaded")
                {
                    List<HttpNamedStream> httpNamedStreams = new();
                    foreach (var c in Torrent.Links)
                    {
                        var checkresult = await Client.Unrestrict.LinkAsync(c);
                        httpNamedStreams.Add(new HttpNamedStream(checkresult.Download, (ulong)checkresult.Filesize, checkresult.Filename)
                        {
                            UrlCallback = async () =>
                            {
                                return checkresult.Download;
                            }
                        });
                    }

                    return httpNamedStreams;
                }
                else
                {
                    throw new InvalidOperationException(Torrent.ToJSONString(true));
                }
            }

            // The root node, the torrents node and an empty downloads list all return null rather
            // than an empty list.
            return null;
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            await EnsureClientAsync();

            // For an empty root path, the two fixed child folders are created with the same
            // client.
            if (_rootPath.IsEmptyItems())
            {
                return new REALDEBRIDFolderFileAccesssor[] {new REALDEBRIDFolderFileAccesssor(this.Client, "downloads"),
                new REALDEBRIDFolderFileAccesssor(this.Client,"torrents")};
            }

            if (_rootPath == "torrents")
            {
                var result = await Client.Torrents.GetAsync();
                // An empty torrent list falls through to the null return below.
                if (result.IsNotEmptyItems())
                {
                    return result.Select(c => new REALDEBRIDFolderFileAccesssor(this.Client, c.Filename)
                    {
                        Torrent = c
                    }).ToArray();
                }
            }
            return null;
        }

        /// <summary>
        /// Three attempts run in order, each only when the earlier ones produced no
        /// TorrentAddResult: raw magnet text, then a 301/302 redirect whose Location is a magnet,
        /// then downloaded bytes that parse as a .torrent file.
        /// </summary>
        public async Task<string> DownloadAsync(string link)
        {
            await EnsureClientAsync();
            if (link.IsNotEmptyItems())
            {
                TorrentAddResult? added = null;
                if (IsMagnetLink(link))
                {
                    added = await Client.Torrents.AddMagnetAsync(link);
                }

                if (added == null)
                {
                    var p_url = await GetMagnetRedirectUrl(link);
                    if (p_url.IsNotEmptyItems())
                    {
                        added = await Client.Torrents.AddMagnetAsync(p_url);
                    }
                }

                if (added == null)
                {
                    var btfile = await GetRedirectUrlAsync(link);
                    if (btfile.IsNotEmptyItems() && IsTorrentFile(btfile))
                    {
                        added = await Client.Torrents.AddFileAsync(btfile);
                    }
                }

                if (added != null)
                {
                    var info = await Client.Torrents.GetInfoAsync(added.Id);
                    // Files are sorted by size, largest first, and only the first is selected. For
                    // example, files of 700 MB, 20 MB and 1 KB select only the 700 MB file's id
                    // and return its path. Equal sizes keep their listed order.
                    var allfile = info.Files.OrderByDescending(c => c.Bytes);

                    await Client.Torrents.SelectFilesAsync(added.Id, allfile.Take(1).Select(c => c.Id.ToString()).ToArray());

                    // Returns null when the torrent reports no files.
                    return allfile.FirstOrDefault()?.Path;
                }
            }

            return null;
        }

        public bool IsMagnetLink(string url)
        {
            if (url.IsNotEmptyItems())
            {
                // The parsed link is discarded; only whether parsing succeeded matters.
                var result = MagnetLink.TryParse(url, out var match);
                if (result)
                {

                    return true;
                }
            }

            return false;
        }

        public bool IsTorrentFile(byte[] torrentBytes)
        {
            if (torrentBytes.IsNotEmptyItems())
            {
                // As with magnets, only parse success is used; the loaded torrent is dropped.
                var result = MonoTorrent.Torrent.TryLoad(torrentBytes, out var match);
                if (result)
                {
                    return true;
                }
            }

            return false;
        }

        private async Task EnsureClientAsync()
        {
            if (Client == null)
            {
                Client = new RdNetClient();
                Client.UseOAuthAuthentication(client_id, client_secret, access_token, refresh_token);
                // The token is refreshed once, when the client is created; later calls reuse that
                // client as is.
                await Client.Authentication.RefreshTokenAsync();
            }
        }

        private async Task<string> GetMagnetRedirectUrl(string url)
        {
            using HttpClient httpClient = new HttpClient();
            using var response = await httpClient.GetAsync(url);

            if (response.StatusCode == HttpStatusCode.Moved // 301
                || response.StatusCode == HttpStatusCode.Found) // 302
            {
                // The redirect target is returned only if it parses as a magnet link; any other
                // status or target gives null.
                var _url = response.Headers.Location.ToString();
                if (IsMagnetLink(_url))
                {
                    return _url;
                }
            }
            return null;
        }

        /// <summary>
        /// Follows at most one 301/302 by hand, then returns the body bytes of a successful
        /// response, or null otherwise.
        /// </summary>
        internal static async Task<byte[]> GetRedirectUrlAsync(string url)
        {
            using HttpClient httpClient = new();
            var response = await httpClient.GetAsync(url);

            if (response.StatusCode == HttpStatusCode.Moved // 301
                || response.StatusCode == HttpStatusCode.Found) // 302
            {
                var _url = response.Headers.Location.ToString();

                // The first response is disposed before the variable is reused for the redirected
                // request.
                response.Dispose();
                response = await httpClient.GetAsync(_url);
            }

            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsByteArrayAsync();
            }

            return null;
        }

    }
}
