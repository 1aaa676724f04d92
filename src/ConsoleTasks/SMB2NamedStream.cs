/*
 * Presents one file on an SMB share as a named media item for the player. It holds the file-store
 * wrapper, the file name, the size and a callback that supplies the file handle. Each
 * OpenReadAsync call builds a new SeekableSMB2Stream over these values and invokes the callback
 * again for that stream.
 */
using SMBLibrary.Client;
using System;
using System.IO;
using System.Threading.Tasks;
using bosxixi.Toolkit14;

namespace consoletasks;
public  class SMB2NamedStream : bosxixi.ScorpioPlayer.Core.INamedRandomAccessStream, IMediaFileItem, IMediaItem
{
    private readonly ISMBFileStoreWrapper _smbFile;
    private readonly string _name;

    public object Parent { get; set; }

    public bosxixi.ScorpioPlayer.Core.ContentSource ContentSource => bosxixi.ScorpioPlayer.Core.ContentSource.PlayList;

    public bool IsAvailable => true;

    public object Source => _smbFile;

    public ulong? Size { get; set; }

    private readonly Func<object> handle;

    public SMB2NamedStream(ISMBFileStoreWrapper smbFile, long size, string filename, Func<object> handleCallback)
    {
        _smbFile = smbFile;
        _name = filename;
        this.handle= handleCallback;
        this.Size = (ulong)size;
    }

    public string Name => _name;

    /// <summary>
    /// Includes the leading dot: "movie.mkv" gives ".mkv", and DisplayName gives "movie".
    /// </summary>
    public string FileType => new FileInfo(Name).Extension;

    public string ContentType => bosxixi.ScorpioPlayer.Core.Extension.GetContentType(FileType);

    public string DisplayName => Path.GetFileNameWithoutExtension(Name);

    public long MediaFileSize => (long)Size.GetValueOrDefault();

    public string MediaItemName => Name;

    public bool IsFolder => false;

    public async Task<Stream> OpenReadAsync()
    {
        // A null callback makes the stream get a null handle.
        return new SeekableSMB2Stream(_smbFile, MediaFileSize, Name, handle?.Invoke());
    }

    public async Task<object> OpenReadObjectAsync()
    {
        return await OpenReadAsync();
    }
}
