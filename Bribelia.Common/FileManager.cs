/*
 * Keeps a local on-disk cache of server files and their thumbnails, stored in folders derived from
 * each file's version number. PeriodicUpdateAsync replaces the in-memory catalog with the server's
 * list and keeps only those "already on disk" records whose version still matches. DownloadFiles
 * queues what is missing, records the versions to keep, and turns clean-up on. BackgroundTask then
 * runs two loops. One drains the queue and downloads files, resuming partial ones. The other
 * deletes repository files whose version is not in the kept set. Path lookups answer only for the
 * kinds the current DownloadMode allows.
 */
using Bribelia.Common.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Bribelia.Common
{
  public class FileManager
  {
    public FileManager(CommandManager commandManager)
    {
      this.commandManager = commandManager;
    }

    /// <summary>
    /// One catalog record from the "json/files" response; because every member is required, a
    /// record missing any field makes deserialization fail. Version doubles as the on-disk storage
    /// key, and Type is cast straight to FileType.
    /// </summary>
    [DataContract]
    private class FileInfo
    {
      [DataMember(Name = "id", IsRequired = true)]
      public int Id { get; set; }

      [DataMember(Name = "version", IsRequired = true)]
      public int Version { get; set; }

      [DataMember(Name = "name", IsRequired = true)]
      public string Name { get; set; }

      [DataMember(Name = "extension", IsRequired = true)]
      public string Extension { get; set; }
      
      [DataMember(Name = "size", IsRequired = true)]
      public long Size { get; set; }

      [DataMember(Name = "type", IsRequired = true)]
      public int Type { get; set; }

      [DataMember(Name = "thumbnail", IsRequired = true)]
      public bool HasThumbnail { get; set; }
    }

    /// <summary>
    /// Passed into DownloadFileAsync so DownloadTask can still read how many bytes the temp file
    /// holds after that call has thrown or been cancelled.
    /// </summary>
    private class DownloadInfo
    {
      public long Length { get; set; }
    }

    public async Task PeriodicUpdateAsync(CancellationToken cancellationToken)
    {
      FileInfo[] files;

      using (JsonCommand<FileInfo[]> command = new JsonCommand<FileInfo[]>(HttpMethod.Get, "json/files", null))
        files = await commandManager.ExecuteWithResultAsync(command, cancellationToken);

      // Clean-up is switched off before knownVersions is emptied below, since a clean-up pass with
      // an empty kept set would delete every versioned file; DownloadFiles turns it back on.
      this.cleanUpActive.State = false;

      // The pending queue is dropped as well, so anything requested before this update must be
      // requested again through DownloadFiles.
      this.allFiles.Clear();
      this.pendingFiles.Clear();
      this.knownVersions.Clear();

      foreach (FileInfo file in files)
        this.allFiles.Add(file.Id, file);
    
      // An id survives only if the server still lists it at the same version, e.g. a record {5:
      // 12} is dropped when id 5 now has version 13, so GetFilePath will look for the new
      // version's path on disk.
      Dictionary<int, int> NewExistingFiles = new Dictionary<int, int>();

      foreach (KeyValuePair<int, int> item in this.existingFiles)
        if (this.allFiles.TryGetValue(item.Key, out FileInfo file) && item.Value == file.Version)
          NewExistingFiles.Add(item.Key, file.Version);

      this.existingFiles = NewExistingFiles;


      Dictionary<int, int> NewExistingThumbnails = new Dictionary<int, int>();

      foreach (KeyValuePair<int, int> item in this.existingThumbnails)
        if (this.allFiles.TryGetValue(item.Key, out FileInfo file) && item.Value == file.Version)
          NewExistingThumbnails.Add(item.Key, file.Version);

      this.existingThumbnails = NewExistingThumbnails;
    }

    /// <summary>
    /// Gate that CleanUpTask waits on: set by DownloadFiles, cleared by PeriodicUpdateAsync and
    /// ClearQueue.
    /// </summary>
    private AsyncCondition cleanUpActive = new AsyncCondition();

    /// <summary>
    /// Passes a null kept set, so every repository file whose path parses as a version is deleted.
    /// </summary>
    public static Task CleanUpAllFilesAsync(CancellationToken cancellationToken)
    {
      return Task.Run(() => CleanUpTaskWorker(null, cancellationToken), cancellationToken);
    }

    private DownloadMode downloadMode;
    private CommandManager commandManager;

    private Dictionary<int, FileInfo> allFiles = new Dictionary<int, FileInfo>();
    /// <summary>
    /// Maps id to the version confirmed on disk, letting path lookups skip File.Exists;
    /// existingThumbnails does the same for thumbnails.
    /// </summary>
    private Dictionary<int, int> existingFiles = new Dictionary<int, int>();
    private Dictionary<int, int> existingThumbnails = new Dictionary<int, int>();
    private AsyncQueue<FileInfo> pendingFiles = new AsyncQueue<FileInfo>();

    /// <summary>
    /// Versions that clean-up must not delete; duplicates may accumulate until the next update or
    /// ClearQueue.
    /// </summary>
    private List<int> knownVersions = new List<int>();

    /// <summary>
    /// Ids missing from the catalog are skipped silently. A version is recorded even when its file
    /// is already downloaded, so clean-up keeps it.
    /// </summary>
    public void DownloadFiles(IEnumerable<int> list)
    {
      foreach (int id in list)
        if (this.allFiles.TryGetValue(id, out FileInfo file))
        {
          if (!IsFileDownloaded(file))
            this.pendingFiles.Enqueue(file);

          this.knownVersions.Add(file.Version);
        }

      this.cleanUpActive.State = true;
    }

    public void DownloadAllFiles()
    {
      this.DownloadFiles(this.allFiles.Keys);
    }

    public void ClearQueue()
    {
      this.allFiles.Clear();
      this.pendingFiles.Clear();
      this.knownVersions.Clear();

      this.cleanUpActive.State = false;
    }

    public DownloadMode DownloadMode
    {
      get { return this.downloadMode; }

      set { this.downloadMode = value; }
    }

    /// <summary>
    /// Throws when the mode excludes files; returns null for an unknown id, an invalid extension or
    /// a file not yet on disk.
    /// </summary>
    public string GetFilePath(int id)
    {
      if (this.downloadMode == DownloadMode.FilesOnly || this.downloadMode == DownloadMode.ThumbnailsAndFiles)
      {
        if (this.allFiles.TryGetValue(id, out FileInfo file) && IsValidExtension(file.Extension))
        {
          // E.g. version 1234567 with extension "pdf" gives the data path
          // "repository\001\234\567.pdf".
          string path = GetBasePathForVersion(file.Version, createDirectory: false) + "." + file.Extension;

          if (this.existingFiles.ContainsKey(id))
            return path;
          
          // A file already on disk but not yet recorded, such as one saved in an earlier run, is
          // recorded here so later calls skip the disk check.
          if (File.Exists(path))
          {
            this.existingFiles.Add(id, file.Version);

            return path;
          }
        }
      }
      else
      {
        throw new InvalidOperationException("Downloading files is disabled");
      }

      return null;
    }

    public string GetThumbnailPath(int id)
    {
      if (this.downloadMode == DownloadMode.ThumbnailsOnly || this.downloadMode == DownloadMode.ThumbnailsAndFiles)
      {
        if (this.allFiles.TryGetValue(id, out FileInfo file) && file.HasThumbnail)
        {
          string path = GetBasePathForVersion(file.Version, createDirectory: false) + "-thumb.jpg";

          if (this.existingThumbnails.ContainsKey(id))
            return path;

          if (File.Exists(path))
          {
            this.existingThumbnails.Add(id, file.Version);

            return path;
          }
        }
      }
      else
      {
        throw new InvalidOperationException("Downloading thumbnails is disabled");
      }

      return null;
    }

    public FileType GetFileType(int id)
    {
      if (this.allFiles.TryGetValue(id, out FileInfo file))
        return (FileType)file.Type;

      return FileType.Unknown;
    }

    public string GetFileName(int id)
    {
      if (this.allFiles.TryGetValue(id, out FileInfo file))
        return file.Name;

      return null;
    }

    /// <summary>
    /// Returns 0 when nothing matches, because FirstOrDefault on int yields 0; with duplicate names
    /// the first in dictionary order wins.
    /// </summary>
    public int FindFileByName(string name)
    {
      return this.allFiles.Values.Where(file => file.Name == name).Select(file => file.Id).FirstOrDefault();
    }


    public event EventHandler<FileDownloadedEventArgs> FileDownloaded;
    public event EventHandler<FileDownloadedEventArgs> ThumbnailDownloaded;

    /// <summary>
    /// Completes only after both loops have stopped on cancellation.
    /// </summary>
    public Task BackgroundTask(CancellationToken cancellationToken)
    {
      return Task.WhenAll(DownloadTask(cancellationToken), CleanUpTask(cancellationToken));
    }
    
    private static string GetBasePathForVersion(int version, bool createDirectory = false)
    {
      // Splits the version into three groups of three digits: 1234567 becomes 001\234\567.
      // Versions of 1,000,000,000 or more give a four-digit first folder, which CleanUpTaskWorker
      // skips.
      string path = string.Format(System.Globalization.CultureInfo.InvariantCulture, "repository\\{0:D3}\\{1:D3}\\{2:D3}", version / 1000000, version / 1000 % 1000, version % 1000);
      return BaseApplication.GetDataPath(path, createDirectory);
    }

    private static bool IsValidExtension(string extension)
    {
      // Null counts as valid; otherwise the extension must contain no character that is illegal in
      // file names.
      return extension == null || extension.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }
    
    /// <summary>
    /// True only when every part the mode needs is recorded at the file's current version; a file
    /// without a thumbnail needs no thumbnail record.
    /// </summary>
    private bool IsFileDownloaded(FileInfo file)
    {
      if (this.downloadMode == DownloadMode.FilesOnly || this.downloadMode == DownloadMode.ThumbnailsAndFiles)
      {
        if (!this.existingFiles.TryGetValue(file.Id, out int version) || file.Version != version)
          return false;
      }

      if (this.downloadMode == DownloadMode.ThumbnailsOnly || this.downloadMode == DownloadMode.ThumbnailsAndFiles)
      {
        if (file.HasThumbnail)
        {
          if (!this.existingThumbnails.TryGetValue(file.Id, out int version) || file.Version != version)
            return false;
        }
      }

      return true;
    }
    
    private async Task DownloadTask(CancellationToken cancellationToken)
    {
      // This start-up delay ignores cancellation; a cancellation is then seen at the first
      // dequeue.
      await Task.Delay(TimeSpan.FromMilliseconds(200.0), CancellationToken.None);

      // A single temp file serves both thumbnail and file downloads, so it is deleted or replaced
      // before each use to avoid appending stale bytes.
      string tempPath = BaseApplication.GetDataPath("download.tmp", createDirectory: true);

      while (true)
      {
        try
        {
          FileInfo file = await this.pendingFiles.DequeueAsync(cancellationToken);

          string basePath = GetBasePathForVersion(file.Version, createDirectory: true);

          if ((this.downloadMode == DownloadMode.ThumbnailsOnly || this.downloadMode == DownloadMode.ThumbnailsAndFiles) && file.HasThumbnail)
          {
            string thumbnailPath = basePath + "-thumb.jpg";

            if (File.Exists(thumbnailPath))
            {
              this.existingThumbnails[file.Id] = file.Version;
            }
            else
            {
              if (File.Exists(tempPath))
                File.Delete(tempPath);

              await DownloadThumbnailAsync(file, tempPath, cancellationToken);

              File.Move(tempPath, thumbnailPath);

              this.existingThumbnails[file.Id] = file.Version;
              Log.Write(Severity.Information, "Thumbnail downloaded: {0}", thumbnailPath);

              OnThumbnailDownloaded(file.Id, thumbnailPath);
            }
          }

          if (this.downloadMode == DownloadMode.FilesOnly || this.downloadMode == DownloadMode.ThumbnailsAndFiles)
          {
            if (!IsValidExtension(file.Extension))
              throw new InvalidDataException("Invalid file extension: " + file.Extension);

            string filePath = basePath + "." + file.Extension;

            if (File.Exists(filePath))
            {
              this.existingFiles[file.Id] = file.Version;
              // continue skips the pacing delay at the bottom, so files already on disk are passed
              // through quickly.
              continue;
            }
            else
            {
              if (File.Exists(tempPath))
                File.Delete(tempPath);

              string partialPath = basePath + "-part." + file.Extension;

              // Moving the partial file into the temp path lets DownloadFileAsync append from its
              // current length.
              if (File.Exists(partialPath))
                File.Move(partialPath, tempPath);

              DownloadInfo downloadInfo = new DownloadInfo();

              Task downloadTask = DownloadFileAsync(file, tempPath, downloadInfo, cancellationToken);

              // Awaiting WhenAny waits for completion without rethrowing, so the bytes already
              // written are saved as a complete or partial file before await downloadTask surfaces
              // the error.
              await Task.WhenAny(downloadTask);

              // Recomputed because DownloadFileAsync may have replaced the file's version and
              // extension with newer ones reported by the server.
              basePath = GetBasePathForVersion(file.Version, createDirectory: true);

              // E.g. with Size 1000, a length of 1000 completes the file, 400 is kept as "-part"
              // for a later resume, and 0 just deletes the temp file.
              if (downloadInfo.Length == file.Size)
              {
                filePath = basePath + "." + file.Extension;
                File.Move(tempPath, filePath);

                this.existingFiles[file.Id] = file.Version;
                Log.Write(Severity.Information, "File downloaded: {0}", filePath);

                OnFileDownloaded(file.Id, filePath);
              }
              else if (downloadInfo.Length > 0)
              {
                partialPath = basePath + "-part." + file.Extension;
                File.Move(tempPath, partialPath);

                Log.Write(Severity.Information, "File partially downloaded: {0}", partialPath);
              }
              else
              {
                File.Delete(tempPath);
              }

              // Rethrows the download's exception after the bytes are saved; cancellation ends the
              // loop and other errors are logged.
              await downloadTask;
            }
          }          
        }
        catch (OperationCanceledException)
        {
          break;
        }
        catch (Exception ex)
        {
          Log.Write(ex);
        }

        try
        {
          // Pacing between queue items is shorter when only thumbnails are downloaded.
          if (this.downloadMode == DownloadMode.ThumbnailsOnly)
            await Task.Delay(TimeSpan.FromMilliseconds(200.0), cancellationToken);
          else
            await Task.Delay(TimeSpan.FromSeconds(2.0), cancellationToken);
        }
        catch (OperationCanceledException)
        {
          break;
        }
      }
    }

    private async Task DownloadThumbnailAsync(FileInfo file, string path, CancellationToken cancellationToken)
    {
      // FileMode.Create truncates, so a thumbnail is always fetched in full.
      using (FileStream stream = File.Open(path, FileMode.Create, FileAccess.Write, FileShare.Read))
      {
        string url = string.Format(System.Globalization.CultureInfo.InvariantCulture, "files/{0}/details/thumbnail/{1}", file.Id, file.Version);

        using (ThumbnailCommand command = new ThumbnailCommand(url))
        {
          await this.commandManager.ExecuteAsync(command, cancellationToken);
          await command.WriteToAsync(stream, cancellationToken);
        }
      }
    }

    private async Task DownloadFileAsync(FileInfo file, string path, DownloadInfo download, CancellationToken cancellationToken)
    {
      using (FileStream stream = File.Open(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
      {
        // OpenOrCreate plus seeking to the end gives the existing length, which becomes the resume
        // offset sent with the request.
        download.Length = stream.Seek(0, SeekOrigin.End);

        string url = string.Format(System.Globalization.CultureInfo.InvariantCulture, "files/{0}/details/download", file.Id);

        using (DownloadCommand command = new DownloadCommand(url, download.Length, file.Version, file.Extension, file.Size))
        {
          await this.commandManager.ExecuteAsync(command, cancellationToken);

          // The server may answer with a different version. The catalog entry is updated in place,
          // so allFiles sees the change, and the new version is added to the kept set.
          if (command.Version != file.Version)
          {
            if (!IsValidExtension(command.Extension))
              throw new InvalidDataException("Invalid file extension: " + command.Extension);

            file.Version = command.Version;
            file.Extension = command.Extension;
            file.Size = command.Size;
            this.knownVersions.Add(command.Version);
          }

          // If the server starts at a different offset than requested, the file is cut to that
          // offset so the stream position matches, e.g. requested 400 but served from 0 truncates
          // to 0.
          if (command.Position != download.Length)
          {
            download.Length = command.Position;
            stream.SetLength(command.Position);
          }

          try
          {
            await command.WriteToAsync(stream, cancellationToken);
          }
          finally
          {
            // Runs on failure too, reporting the bytes actually written so the caller can keep a
            // partial download.
            download.Length = stream.Position;
            stream.Flush(flushToDisk: true);
          }
        }
      }
    }

    private void OnFileDownloaded(int id, string path)
    {
      this.FileDownloaded?.Invoke(this, new FileDownloadedEventArgs(id, path));
    }

    private void OnThumbnailDownloaded(int id, string path)
    {
      this.ThumbnailDownloaded?.Invoke(this, new FileDownloadedEventArgs(id, path));
    }

    private async Task CleanUpTask(CancellationToken cancellationToken)
    {
      // Delay execution of the task to prevent it from executing immediately at application start-up
      await Task.Delay(TimeSpan.FromMilliseconds(200.0), CancellationToken.None);

      while (true)
      {
        // Blocks the task if nothing has to be cleaned up
        await this.cleanUpActive.WhenTrue(cancellationToken);

        // Copying on this thread gives the worker a fixed snapshot while other calls keep adding
        // to the list.
        HashSet<int> knownVersions = new HashSet<int>(this.knownVersions);

        await Task.Run(() => CleanUpTaskWorker(knownVersions, cancellationToken), cancellationToken);

        await Task.Delay(Settings.Default.CleanUpPeriod, cancellationToken);
      }
    }

    /// <summary>
    /// Walks every file under the repository and deletes each one whose relative path parses as a
    /// version not in knownVersions; paths that do not parse are left alone.
    /// </summary>
    private static void CleanUpTaskWorker(HashSet<int> knownVersions, CancellationToken cancellationToken)
    {
      string basePath = BaseApplication.GetDataPath(@"repository\", createDirectory: true);

      foreach (string path in Directory.EnumerateFiles(basePath, "*.*", SearchOption.AllDirectories))
      {
        cancellationToken.ThrowIfCancellationRequested();

        // E.g. "001\234\567-thumb.jpg" splits into "001", "234" and "567-thumb.jpg", and the first
        // three characters of the last part give version 1234567.
        string[] parts = path.Substring(basePath.Length).Split(new[] { '\\' });

        if (parts.Length != 3 || parts[0].Length != 3 || parts[1].Length != 3 || parts[2].Length < 3)
          continue;

        if (!int.TryParse(parts[0], out int p0) || !int.TryParse(parts[1], out int p1) || !int.TryParse(parts[2].Substring(0, 3), out int p2))
          continue;

        int version = p0 * 1000000 + p1 * 1000 + p2;

        if (knownVersions != null && knownVersions.Contains(version))
          continue;

        // A failed delete, such as a file still in use, is only logged so the scan continues.
        try
        {
          File.Delete(path);
          Log.Write(Severity.Information, "File deleted: {0}", path);
        }
        catch
        {
          Log.Write(Severity.Warning, "File not deleted: {0}", path);
        }
      }
    }
  }
}
