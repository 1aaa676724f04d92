/*
 * Backs up a SQL Server database with the sqlpackage command-line tool, uploads the package file
 * through FolderOneDriveUploaderTask, then deletes the local copy. BackupDatabaseTask builds a
 * BackupDatabaseConfig from its parameter and runs one BackupDatabaseTaskBase instance twice:
 * first a schema-only dacpac extract, then a bacpac export. On Windows the tool is downloaded and
 * unzipped into the temp folder only when it is missing, and on Linux a fixed install path is
 * used. The two upload tasks pass their settings to UploadArtifactTaskBase, which hands them to
 * the same uploader.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Microsoft.SqlServer.Management.Smo;
using Python.Runtime;
using System.Text.Json;

namespace consoletasks;

internal class BackupDatabaseTask : ITask
{
    public async Task RunAsync(string parameter)
    {
        var config = parameter.FromBase64().FromJSONObject<BackupDatabaseConfig>();
        var task = new BackupDatabaseTaskBase();
        task.DatabaseName = config.DatabaseName;
        task.TargetRuntimeConfigID = config.TargetRuntimeConfigID;
        task.ConnectionString = config.ConnectionString;
        // Only Format changes between the two runs, and the package file name includes Format, so
        // the dacpac is uploaded and deleted before the bacpac is written.
        task.Format = "dacpac";
        await task.RunAsync(null);
        task.Format = "bacpac";
        await task.RunAsync(null);
    }
}

internal class BackupDatabaseConfig
{
    public string DatabaseName { get; set; }

    public string TargetRuntimeConfigID { get; set; }

    public string ConnectionString { get; set; }
}

internal class BackupDatabaseTaskBase : ITask
{
    public string? Format { get; set; }

    public string SqlPackageUrl { get; set; } =
        "https://download.microsoft.com/download/c/4/4/c44fb3d0-8845-428f-be30-795f39b6834c/sqlpackage-win7-x64-en-US-15.0.5164.1.zip";

    public string DatabaseName { get; set; }

    public string TargetRuntimeConfigID { get; set; }

    public string ConnectionString { get; set; }

    public async Task RunAsync(string? parameter)
    {
        // FileInfo only splits the URL: for a URL ending in /tool.zip, Name is tool.zip, so the
        // archive is saved as temp/tool.zip and unpacked to temp/tool.
        var sqlpackage = new FileInfo(SqlPackageUrl);
        var tempFolder = Path.GetTempPath();
        var subfolder = Path.GetFileNameWithoutExtension(sqlpackage.Name);
        var fileName = Path.Combine(tempFolder, sqlpackage.Name);
        var folderName = Path.Combine(tempFolder, subfolder);
        var exepath = Path.Combine(folderName, "sqlpackage.exe");
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform
                .Linux))
        {
            exepath = "/root/.claude/sqlpackage-linux-x64/sqlpackage";
        }
        else
        {
            // Download and extraction happen only when sqlpackage.exe is absent, so the second run
            // and later backups reuse the unpacked tool.
            if (!File.Exists(exepath))
            {
                Utils.GetWebClient().DownloadFile(SqlPackageUrl, fileName);

                if (!Directory.Exists(folderName)) Directory.CreateDirectory(folderName);

                System.IO.Compression.ZipFile
                    .ExtractToDirectory(fileName, folderName);
            }
        }

        // For database Sales and Format dacpac this gives temp/Sales.dacpac, and a file left by an
        // earlier run is removed so sqlpackage writes a fresh one.
        var packageFile = Path.Combine(tempFolder, $"{DatabaseName}.{Format}");
        if (File.Exists(packageFile)) File.Delete(packageFile);
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(exepath) { UseShellExecute = false };
            // ArgumentList passes each switch as a separate argument, so a connection string
            // containing spaces reaches sqlpackage as one value.
            startInfo.ArgumentList.Add($"/TargetFile:{packageFile}");
            // Any Format other than dacpac is treated as an export, and turning off
            // ExtractAllTableData keeps the dacpac schema-only.
            startInfo.ArgumentList.Add(Format == "dacpac" ? "/Action:Extract" : "/Action:Export");
            startInfo.ArgumentList.Add($"/SourceConnectionString:{ConnectionString}");
            if (Format == "dacpac")
                startInfo.ArgumentList.Add("/p:ExtractAllTableData=False");
            using var process = System.Diagnostics.Process.Start(startInfo);
            // A failed export stops the run before anything is uploaded or deleted.
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception($"sqlpackage exited with {process.ExitCode}");
        }

        await new FolderOneDriveUploaderTask
        {
            SourceFolder = packageFile,
            SkipMediaIndex = true,
            TargetRuntimeConfigID = TargetRuntimeConfigID,
            TargetFolder = "Database/IXREVIK"
        }.RunAsync(null);
        // This line is reached only when the upload does not throw, so a failed upload leaves the
        // package in the temp folder.
        if (File.Exists(packageFile)) File.Delete(packageFile);
    }
}

internal class UploadArtifactTaskBase : ITask
{
    public string? ArtifactFolder { get; set; }

    public string? TargetRuntimeConfigID { get; set; }

    public bool SkipMediaIndex { get; set; }

    public async Task RunAsync(string parameter)
    {
        await new FolderOneDriveUploaderTask()
        {
            SourceFolder = ArtifactFolder,
            SkipMediaIndex = SkipMediaIndex,
            TargetFolder = TargetFolder,
            TargetRuntimeConfigID = TargetRuntimeConfigID,
        }.RunAsync(null);
    }


    /// <summary>
    /// This default applies only when a caller leaves TargetFolder alone, and
    /// UploadYoutubeChannelVideoTask always assigns its own value, even null.
    /// </summary>
    public string TargetFolder { get; set; } = "artifacts";
}

internal class UploadYoutubeChannelVideoTask : ITask
{
    public bool SkipMediaIndex { get; set; }
    public string TargetFolder { get; set; }
    public string ArtifactFolder { get; set; }
    public string TargetRuntimeConfigID { get; set; }

    public async Task RunAsync(string parameter)
    {
        await new UploadArtifactTaskBase()
        {
            TargetFolder = TargetFolder,
            SkipMediaIndex = SkipMediaIndex,
            ArtifactFolder = ArtifactFolder,
            TargetRuntimeConfigID = TargetRuntimeConfigID,
        }.RunAsync(null);
    }
}

internal class UploadArtifactTask : ITask
{
    public string ArtifactFolder { get; set; }

    public string TargetRuntimeConfigID { get; set; }

    public async Task RunAsync(string parameter)
    {
        // The parameter is split on commas: for cfg1,out/build the config ID is cfg1 and the
        // folder is out/build, and without a comma both get the whole string.
        await new UploadArtifactTaskBase
        {
            ArtifactFolder = parameter.Split(',').Last(),
            TargetRuntimeConfigID = parameter.Split(',').First(),
            SkipMediaIndex = true
        }.RunAsync(null);
    }
}

internal class DebugTask : ITask
{
    public async Task RunAsync(string parameter)
    {
    }
}
