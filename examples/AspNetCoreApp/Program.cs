// Example ASP.NET Core 2.3 application (Kestrel on 127.0.0.1) with the agent in it. The example does only what the
// CLR profiler would do: at the exit of the web host builder's service building it hands the service collection to
// AspNetCoreWebHostBuilderFactory (InvokeTracker at entry, FinishTracker at exit); the agent adds its startup filter
// and middleware and tracks every request. Usage: mono AspNetCoreApp.exe [port]
using System;
using DotNetAgent.Instrumenter.Factories.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace AspNetCoreApp
{
    public class Program
    {
        public static void Main(string[] args)
        {
            IWebHost host = CreateHost(args.Length > 0 ? int.Parse(args[0]) : 5080);
            host.Start();
            Console.WriteLine("Listening on http://127.0.0.1:{0}/ - press Enter to stop", args.Length > 0 ? args[0] : "5080");
            Console.ReadLine();
            host.StopAsync().Wait();
        }

        public static IWebHost CreateHost(int port)
        {
            return new WebHostBuilder()
                .UseKestrel()
                .UseUrls("http://127.0.0.1:" + port)
                .ConfigureServices(services =>
                {
                    // The profiler's hooks around the builder's service building.
                    object tracker = AspNetCoreWebHostBuilderFactory.InvokeTracker(null, "BuildCommonServices", "ASPNET_CORE");
                    AspNetCoreWebHostBuilderFactory.FinishTracker(tracker, "BuildCommonServices", services);
                })
                .Configure(app =>
                {
                    app.UseExceptionHandler(error => error.Run(context => context.Response.WriteAsync("<html><head></head><body>Sorry.</body></html>")));
                    app.Run(Respond);
                })
                .Build();
        }

        private static System.Threading.Tasks.Task Respond(HttpContext context)
        {
            switch (context.Request.Path.Value)
            {
                case "/":
                case "/orders":
                    context.Response.ContentType = "text/html";
                    return context.Response.WriteAsync("<html><head><title>Orders</title></head><body>Orders</body></html>");
                case "/fail":
                    throw new InvalidOperationException("The order book is closed.");
                default:
                    context.Response.StatusCode = 404;
                    return context.Response.WriteAsync("Not found");
            }
        }
    }
}
