// Stand-in for the Unity engine: asynchronous operations and UnityWebRequest over one shared HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
        private Action<AsyncOperation> handlers;

        internal AsyncOperation() { }

        public bool isDone { get; private set; }

        // A handler added after completion runs at once.
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) { value(this); } else { handlers += value; } }
            remove { handlers -= value; }
        }

        internal void Complete()
        {
            isDone = true;
            var run = handlers;
            handlers = null;
            try { run?.Invoke(this); }
            catch (Exception e) { Debug.LogError(e); }
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { internal UnityWebRequestAsyncOperation() { } }

    public class UploadHandler { internal byte[] data; internal UploadHandler() { } }

    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public class DownloadHandler
    {
        internal byte[] data;
        internal DownloadHandler() { }
        public string text => data is null ? "" : Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    // The request runs on the thread pool; its results and completion reach the game during a frame, on the main thread.
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly List<UnityWebRequest> finished = new List<UnityWebRequest>();
        private readonly string url, method;
        private readonly List<(string name, string value)> headers = new List<(string, string)>();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation operation;
        private int ending;
        private long readyFrame, answerCode;
        private byte[] answer;
        private Result answerResult;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public void SetRequestHeader(string name, string value) => headers.Add((name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call starts another request, where Unity throws InvalidOperationException
            // for a request already sent.
            operation = new UnityWebRequestAsyncOperation();
            if (timeout > 0) { cancel.CancelAfter(TimeSpan.FromSeconds(timeout)); }
            _ = Send();
            return operation;
        }

        private async Task Send()
        {
            long code = 0;
            byte[] body = null;
            var outcome = Result.ConnectionError;
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null) { message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]); }
                foreach (var (name, value) in headers)
                {
                    // Content-Type and the like belong to the content; the rest to the request.
                    if (!message.Headers.TryAddWithoutValidation(name, value)) { message.Content?.Headers.TryAddWithoutValidation(name, value); }
                }
                using var response = await client.SendAsync(message, cancel.Token).ConfigureAwait(false);
                code = (long)response.StatusCode;
                body = await response.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
                outcome = code >= 200 && code < 300 ? Result.Success : Result.ProtocolError;
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is InvalidOperationException || e is ArgumentException || e is FormatException)
            {
                outcome = Result.ConnectionError;
            }
            Finish(code, body, outcome, 0);
        }

        private void Finish(long code, byte[] body, Result outcome, long frame)
        {
            if (Interlocked.Exchange(ref ending, 1) == 1) { return; }
            answerCode = code;
            answer = body;
            answerResult = outcome;
            readyFrame = frame;
            lock (finished) { finished.Add(this); }
        }

        internal static void CompleteFinished()
        {
            List<UnityWebRequest> ready;
            lock (finished)
            {
                ready = finished.FindAll(request => request.readyFrame <= PlayerLoop.frame);
                finished.RemoveAll(request => request.readyFrame <= PlayerLoop.frame);
            }
            foreach (var request in ready)
            {
                request.responseCode = request.answerCode;
                request.result = request.answerResult;
                if (request.downloadHandler != null) { request.downloadHandler.data = request.answer; }
                request.operation.Complete();
            }
        }

        // Cancels; the operation completes with ConnectionError on the next frame.
        public void Abort()
        {
            if (operation is null || operation.isDone) { return; }
            cancel.Cancel();
            Finish(0, null, Result.ConnectionError, PlayerLoop.frame + 1);
        }

        /// <summary>
        /// Only aborts; Unity's Dispose also disposes the upload and download handlers by default.
        /// </summary>
        public void Dispose() => Abort();
    }
}
