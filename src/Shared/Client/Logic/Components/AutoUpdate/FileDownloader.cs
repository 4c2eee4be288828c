using System;
using System.IO;
using System.Net.Http;
using Shared.Utility.Thread;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    /// <summary>
    /// Downloads a file into the destination folder in the background, under the name the URL
    /// ends with, then raises OnDownloadCompleted with its path or OnDownloadErrored.
    /// </summary>
    public class FileDownloader
    {
        private readonly string _destination;

        public FileDownloader(string destination)
        {
            _destination = destination;
        }

        public event Action<string> OnDownloadCompleted;

        public event Action<Exception> OnDownloadErrored;

        public void Download(string url)
        {
            LongThread.Run(() =>
            {
                string path;
                try
                {
                    Directory.CreateDirectory(_destination);
                    SetFolderPermission(_destination);
                    // The name is the last segment of the URL path, without query or fragment. A
                    // file of that name already in the folder is overwritten.
                    path = Path.Combine(_destination, Path.GetFileName(new Uri(url).LocalPath));
                    using (var client = new HttpClient {Timeout = TimeSpan.FromSeconds(TimeoutSettings.DefaultTimeouts.DownloadTimeout)})
                    {
                        // The whole body is held in memory before it is written. A timeout or a
                        // failure status throws and is reported through OnDownloadErrored.
                        File.WriteAllBytes(path, client.GetByteArrayAsync(url).GetAwaiter().GetResult());
                    }
                }
                catch (Exception e)
                {
                    OnDownloadErrored?.Invoke(e);
                    return;
                }
                // This is raised outside the try, so an exception from a completed handler is
                // never reported as a download error.
                OnDownloadCompleted?.Invoke(path);
            }, "File download");
        }

        /// <summary>
        /// Hook for subclasses; it runs after the folder exists and before any file is written into
        /// it.
        /// </summary>
        public virtual void SetFolderPermission(string path)
        {
        }
    }
}
