// Stand-in for the agreement-URL server, which is not here. It answers GET /api/agreementUrls with
// the links in agreementUrls.json beside this program, and 404 for any other path.
// Start: dotnet run --project stubs/AgreementUrls -- http://localhost:5075/
using System.Net;

namespace AgreementUrls;

public static class AgreementUrlsServer
{
    public static void Main(string[] args)
    {
        using var listener = Start(args.Length > 0 ? args[0] : "http://localhost:5075/");
        Console.WriteLine($"Serving {listener.Prefixes.First()}api/agreementUrls until stopped.");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on the prefix and answers each request on a background task until closed.</summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Answer(context);
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context)
    {
        var found = context.Request.HttpMethod == "GET" && context.Request.Url!.AbsolutePath == "/api/agreementUrls";
        var body = found ? File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "agreementUrls.json")) : [];
        context.Response.StatusCode = found ? 200 : 404;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }
}
