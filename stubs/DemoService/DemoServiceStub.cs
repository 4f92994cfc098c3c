// A plain stand-in for the maker's demo service, which checks demo keys (a trial licence) and
// places the scripted calls on the phone network; neither is rebuilt here. It answers every
// request as a refused demo key (401), always: no key, setting or switch gets past it.
//
// Run: dotnet run --project stubs/DemoService -- PORT
// then start the program with DIALSCRIPT_API_URL=http://127.0.0.1:PORT
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DemoService;

public static class DemoServiceStub
{
    private static readonly byte[] RefusedKey = Encoding.UTF8.GetBytes("{\"error\":\"This demo key isn't valid.\"}");

    public static int Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("Usage: DemoService PORT");
            return 2;
        }
        Start(port);
        Console.WriteLine($"Demo service stand-in on http://127.0.0.1:{port}/ - every demo key is refused.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Listens on 127.0.0.1 at the port until the returned listener is stopped.</summary>
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(() => ServeAsync(listener));
        return listener;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }   // the listener was stopped

            try
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = RefusedKey.Length;
                await context.Response.OutputStream.WriteAsync(RefusedKey);
                context.Response.Close();
            }
            catch (Exception) { context.Response.Abort(); }   // the caller went away
        }
    }
}
