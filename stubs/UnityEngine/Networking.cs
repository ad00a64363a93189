// Stand-in for Unity's web requests (namespace UnityEngine.Networking): real HTTP through HttpClient in the background,
// so that frames go on while a request runs.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    public enum Result
    {
        InProgress,
        Success,
        ConnectionError,
        ProtocolError,
        DataProcessingError
    }

    private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    private readonly HttpRequestMessage message;
    private Task transfer;
    private long received;
    private long length;
    private int? frameSeenEnded;

    public DownloadHandler downloadHandler = new DownloadHandler();
    public int timeout;

    public Result result { get; private set; }
    public string error { get; private set; }

    private UnityWebRequest(string uri)
    {
        message = new HttpRequestMessage(HttpMethod.Get, uri);
    }

    public static UnityWebRequest Get(string uri)
    {
        return new UnityWebRequest(uri);
    }

    public void SetRequestHeader(string name, string value)
    {
        message.Headers.TryAddWithoutValidation(name, value);
    }

    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        // Each call starts a new background transfer; Unity throws InvalidOperationException when
        // a request is sent a second time, which this stub does not check.
        transfer = Task.Run(Transfer);
        return new UnityWebRequestAsyncOperation(this);
    }

    // A request that has ended is done from the frame after the first one that sees it ended,
    // so that frame still reads its full progress.
    public bool isDone
    {
        get
        {
            if (transfer == null || !transfer.IsCompleted)
            {
                return false;
            }
            frameSeenEnded ??= Player.FrameCount;
            return Player.FrameCount > frameSeenEnded;
        }
    }

    public float downloadProgress => transfer != null && transfer.IsCompleted ? 1 : length > 0 ? (float)Interlocked.Read(ref received) / length : 0;

    private async Task Transfer()
    {
        try
        {
            using (CancellationTokenSource cancel = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan))
            using (HttpResponseMessage response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token))
            {
                length = response.Content.Headers.ContentLength ?? 0;
                using (Stream body = await response.Content.ReadAsStreamAsync(cancel.Token))
                using (Stream target = downloadHandler.Open())
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    while ((read = await body.ReadAsync(buffer, cancel.Token)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read);
                        Interlocked.Add(ref received, read);
                    }
                }
                if ((int)response.StatusCode >= 400)
                {
                    error = $"HTTP/{response.Version} {(int)response.StatusCode} {response.ReasonPhrase}";
                    result = Result.ProtocolError;
                }
                else
                {
                    result = Result.Success;
                }
            }
        }
        catch (Exception exception)
        {
            error = exception.Message;
            result = Result.ConnectionError;
        }
    }

    public void Dispose()
    {
        message.Dispose();
    }
}

public class UnityWebRequestAsyncOperation : AsyncOperation
{
    private readonly UnityWebRequest request;

    internal UnityWebRequestAsyncOperation(UnityWebRequest request)
    {
        this.request = request;
    }

    public override bool isDone => request.isDone;
}

// The buffer that UnityWebRequest.Get sets.
public class DownloadHandler
{
    private readonly MemoryStream buffer = new MemoryStream();

    public string text => Encoding.UTF8.GetString(buffer.ToArray());

    internal virtual Stream Open()
    {
        return buffer;
    }
}

public class DownloadHandlerFile : DownloadHandler
{
    private readonly string path;

    public DownloadHandlerFile(string path)
    {
        this.path = path;
    }

    internal override Stream Open()
    {
        return File.Create(path);
    }
}
