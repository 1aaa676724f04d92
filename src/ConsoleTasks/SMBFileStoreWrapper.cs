/*
 * Adapts an SMBLibrary ISMBFileStore to ISMBFileStoreWrapper. It forwards the maximum read size,
 * file closing and ranged reads straight to the wrapped store, so callers see the store's own
 * limits and results.
 */
using SMBLibrary;
using SMBLibrary.Client;
using bosxixi.Toolkit14;

namespace consoletasks;

public class SMBFileStoreWrapper : ISMBFileStoreWrapper
{
    private readonly ISMBFileStore fileStore;

    public SMBFileStoreWrapper(ISMBFileStore fileStore)
    {
        this.fileStore = fileStore;
    }

    public uint MaxReadSize => fileStore.MaxReadSize;
    public void CloseFile(object handle)
    {
        fileStore.CloseFile(handle);
    }

    public NTStatusWrapper ReadFile(out byte[] data, object handle, long offset, int maxCount)
        => fileStore.ReadFile(out data, handle, offset, maxCount);
}
