/*
 * Connects to an SMB server over direct TCP using settings from a string dictionary, then lists
 * one directory on a share. CreateClient returns a logged-in client or null. GetFiles takes that
 * client, connects to the named share, opens the directory and reads its entries without "." and
 * "..". It returns them with the file store, which stays connected so the caller can go on to read
 * the listed files. The extension methods sort entries into folders and files by the Directory
 * attribute.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using SMBLibrary;
using SMBLibrary.Client;
namespace consoletasks
{
    public static class SMB2ClientPortable
    {

        public static bool IsFolder(this FileDirectoryInformation info)
        {
            return info.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory);
        }

        public static bool IsFile(this FileDirectoryInformation info)
        {
            // Every entry that is not a directory is a file, whatever its Archive attribute.
            return !info.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory);
        }

        public static SMB2Client CreateClient(Dictionary<string, string> pairs)
        {
            // When pairs is null, every setting below is null.
            var id = pairs?.TryGetValue("ID");
           var hostname = pairs?.TryGetValue("HostName");
           var username = pairs?.TryGetValue("UserName");
           var password = pairs?.TryGetValue("Password");
           var shared = pairs?.TryGetValue("Path");
           var domainName = pairs?.TryGetValue("DomainName");

            SMB2Client client = new SMB2Client();
            // If the connection fails, nothing needs closing, so null is returned at once.
            if (client.Connect(hostname, SMBTransportType.DirectTCPTransport))
            {
                // A missing domain is sent as an empty string.
                var status = client.Login(domainName ?? string.Empty, username, password);
                if (status == NTStatus.STATUS_SUCCESS)
                {
                    return client;
                }
                // A failed login disconnects before returning null, so no open connection is left
                // behind.
                client.Disconnect();
            }
            return null;
        }


        public static (FileDirectoryInformation[] collection, ISMBFileStore fileStore) GetFiles(SMB2Client Client,
            string shared, string path)
        {
            var fileStore = Client.TreeConnect(shared, out NTStatus status);
            if (status == NTStatus.STATUS_SUCCESS && fileStore != null)
            {
                // FILE_OPEN with FILE_DIRECTORY_FILE opens only an existing directory, read-only;
                // a missing path or a plain file gives a non-success status.
                status = fileStore.CreateFile(out var handle, out var fileStatus, path, AccessMask.GENERIC_READ
                    , 0, ShareAccess.Read, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, null);
                if (status == NTStatus.STATUS_SUCCESS)
                {
                    // The "*" pattern asks for every entry; the handle can be closed next because
                    // the listing is already held in files.
                    fileStore.QueryDirectory(out var files, handle, "*", FileInformationClass.FileDirectoryInformation);
                    fileStore.CloseFile(handle);
                    // When the listing is empty or the open fails, the result is (null, null) and
                    // the tree is disconnected.
                    if (files.IsNotEmptyItems())
                    {
                        // OfType keeps only directory-information entries, and the two filters
                        // drop the self and parent entries.
                        return (files.OfType<FileDirectoryInformation>()
                            .Where(c => c.FileName !=
                                        ".").Where(c => c.FileName != "..")
                            .ToArray(), fileStore);
                    }
                }
            }
            // fileStore is null here when the share connection returned none.
            fileStore?.Disconnect();
            return (null, null);
        }
    }
}
