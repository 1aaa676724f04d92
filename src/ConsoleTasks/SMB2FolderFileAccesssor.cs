/*
 * Browses an SMB server through SMBLibrary's SMB2 client, using a settings dictionary for the
 * connection and the starting path. The client and the share/path split are set up on the first
 * listing. Child folders receive the same client and a longer Path, so one connection serves the
 * whole tree. With no share chosen, the folder listing returns the server's shares. Otherwise the
 * directory is listed, and the result is subfolders or file streams whose handles open only when a
 * stream asks for one.
 */
namespace consoletasks;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SMBLibrary;
using SMBLibrary.Client;

using dalnefen.Toolkit;

using dalnefen.Toolkit14;

public class SMB2FolderFileAccesssor : IFolderFileAccesssor
{
    private readonly Dictionary<string, string> pairs;

    #region Properties

    /// <summary>
    /// Uses '/' to join the share and path segments and skips empty ones; for example, share
    /// "media" with Path ["a","b"] gives "media/a/b".
    /// </summary>
    public string MediaFolderPath => string.Join('/', TreeConnectPath.AsIEnumerableEX().Concat(Path ?? []).Where(c => c.IsNotEmptyItems()));
    public string MediaItemName => Name;
    public string FilePath { get; set; }
    public bool IsFolder => true;

    #endregion

    #region Methods

    /// <summary>
    /// A folder accessor has no single media file, so this returns null.
    /// </summary>
    public async Task<IMediaFileItem?> GetMediaFileItemAsync()
    {
        return null;
    }

    private void EnsureClient()
    {
        // Setup runs only while Client is null, so children created with a Client keep the
        // TreeConnectPath and Path they were given.
        if(Client == null)
        {
            Client = SMB2ClientPortable.CreateClient(pairs);
            // For example, "\media\music\" is trimmed to "media\music" and then becomes
            // "media/music", which gives share "media" and Path ["music"].
            var paths = pairs?.TryGetValue("Path")?.Trim('/').Trim('\\').Replace('\\', '/').Split('/').ToArray();
            TreeConnectPath = paths?.FirstOrDefault();
            Path = paths?.Skip(1).ToArray();
        }
    }

    #endregion

    #region Core

    public SMB2Client? Client { get; set; }
    public string? TreeConnectPath { get; set; }
    public string[]? Path { get; set; }

    public SMB2FolderFileAccesssor(Dictionary<string, string> pairs)
    {
        this.pairs = pairs;
    }

    /// <summary>
    /// SMB directory paths under the share are joined with backslashes; the path is empty at the
    /// share root.
    /// </summary>
    public string _currentPath => !Path.IsEmptyItems() ? string.Join('\\', Path) : string.Empty;
    public string Name => Path?.LastOrDefault() ?? TreeConnectPath;

    public async Task<IReadOnlyList<IMediaFileItem>?> GetMediaFileItemsAsync()
    {
        EnsureClient();
        // A failed connect or login leaves no client, and the listing fails.
        if (Client == null) return null;
        if (TreeConnectPath.IsNotEmptyItems())
        {
            return await Task.Factory.StartNew(() =>
            {
                // The file store from this listing stays connected because every stream and its
                // handle opener use it.
                var result = SMB2ClientPortable.GetFiles(Client, TreeConnectPath, _currentPath);
                if (result.Item1.IsNotEmptyItems())
                    return result.Item1.Where(c => SMB2ClientPortable.IsFile(c)).ToArray().Select(c => new SMB2NamedStream(new SMBFileStoreWrapper(result.Item2), c.EndOfFile, c.FileName, () =>
                    {
                        // FILE_OPEN with read access makes a missing file fail instead of being
                        // created, and any status other than success gives a null handle.
                        var status = result.Item2.CreateFile(out object handle, out FileStatus createStatus, string.Join('\\', (Path ?? []).Concat(c.FileName.AsIEnumerableEX())), SMBLibrary.AccessMask.GENERIC_READ | SMBLibrary.AccessMask.SYNCHRONIZE, SMBLibrary.FileAttributes.Normal, SMBLibrary.ShareAccess.Read, SMBLibrary.CreateDisposition.FILE_OPEN, SMBLibrary.CreateOptions.FILE_NON_DIRECTORY_FILE | SMBLibrary.CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null);
                        if (status != SMBLibrary.NTStatus.STATUS_SUCCESS)
                            return null;
                        return handle;
                    })).ToList();
                return null;
            });
        }
        // With no share chosen there are no files to list, so the result is an empty list rather
        // than null.
        return [];
    }

    public async Task<IReadOnlyList<IMediaFolderItem>?> GetMediaFolderItemsAsync()
    {
        EnsureClient();
        if (Client == null) return null;
        return await Task.Factory.StartNew(() =>
        {
            if (TreeConnectPath.IsEmptyItems())
            {
                // The returned status is not checked; only a non-empty share list produces
                // children.
                var shares = Client.ListShares(out var status);
                if (shares.IsNotEmptyItems())
                    return shares.Select(c => new SMB2FolderFileAccesssor(pairs) { TreeConnectPath = c, Client = Client }).ToArray();
            }
            else
            {
                var result = SMB2ClientPortable.GetFiles(Client, TreeConnectPath, _currentPath);
                // The folders keep only the client, so the tree connection of this listing is closed.
                result.Item2?.Disconnect();
                // Each subfolder becomes a child with this Path extended by its name.
                if (result.Item1.IsNotEmptyItems())
                    return result.Item1.Where(c => SMB2ClientPortable.IsFolder(c)).Select(c => new SMB2FolderFileAccesssor(pairs) { TreeConnectPath = TreeConnectPath, Client = Client, Path = (Path ?? []).Concat(c.FileName.AsIEnumerableEX()).ToArray() }).ToArray();
            }
            return null;
        });
    }

    #endregion
}
