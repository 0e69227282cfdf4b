// Stand-in for the AMP host's SDK (ModuleShared): running tasks, the file download and zip extraction helpers.
// Written from the plug-in's calls.
using System.IO.Compression;
using Newtonsoft.Json;

namespace ModuleShared
{
    public enum TaskState { Running, Completed, Error }

    public class RunningTask(string title)
    {
        private readonly TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public string Title { get; } = title;
        public TaskState State { get; private set; } = TaskState.Running;
        public string Status { get; private set; } = string.Empty;
        public float ProgressPercent { get; set; }

        /// <summary>Completes when the task has ended, for the host to await.</summary>
        [JsonIgnore]
        public Task Ended => ended.Task;

        public RunningTask RunAsync(Func<RunningTask, Task> work)
        {
            _ = Task.Run(async () =>
            {
                try { await work(this); }
                catch (Exception ex) { End(TaskState.Error, ex.Message); }
                End(TaskState.Completed, Status);
            });
            return this;
        }

        /// <summary>Ends the task; the first end counts.</summary>
        public void End(TaskState state, string status)
        {
            if (State != TaskState.Running)
                return;
            State = state;
            Status = status;
            ended.TrySetResult();
        }

        public static RunningTask FailureReason(string reason)
        {
            RunningTask task = new(reason);
            task.End(TaskState.Error, reason);
            return task;
        }
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string title);
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        public List<RunningTask> Tasks { get; } = [];

        public RunningTask CreateTask(string title)
        {
            RunningTask task = new(title);
            lock (Tasks)
                Tasks.Add(task);
            return task;
        }
    }

    public static class Utilities
    {
        private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

        public static async Task<bool> DownloadFileWithProgressAsync(string url, string path, RunningTask? task,
            bool timeout = true, string? userAgent = null)
        {
            using CancellationTokenSource cancel = new(timeout ? TimeSpan.FromSeconds(100) : Timeout.InfiniteTimeSpan);
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            if (userAgent != null)
                request.Headers.UserAgent.ParseAdd(userAgent);

            using HttpResponseMessage response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
            if (!response.IsSuccessStatusCode)
                return false;

            long? total = response.Content.Headers.ContentLength;
            await using Stream source = await response.Content.ReadAsStreamAsync(cancel.Token);
            await using FileStream file = File.Create(path);
            byte[] buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancel.Token)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancel.Token);
                done += read;
                if (task != null && total > 0)
                    task.ProgressPercent = 100f * done / total.Value;
            }
            return true;
        }

        public static Task ExtractZipArchiveAsync(string archive, string destination, List<string>? trackExtractedFiles = null) =>
            Task.Run(() =>
            {
                using ZipArchive zip = ZipFile.OpenRead(archive);
                foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Name.Length > 0))
                {
                    string target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, true);
                    trackExtractedFiles?.Add(Path.GetRelativePath(destination, target));
                }
            });

        public static void AddIfNotContains<T>(this List<T> list, T item)
        {
            if (!list.Contains(item))
                list.Add(item);
        }
    }
}
