using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace PrintiDTouch_TC.WebServer
{
    /// <summary>
    /// Creating this object starts the Kestrel host on port 55555 without waiting; that port
    /// matches the one RunPrinter registers with the printer.
    /// </summary>
    class Main
    {
        public Main()
        {
            WebHost.CreateDefaultBuilder(null).UseStartup<Startup>().UseKestrel(serverOptions =>
                {
                }).UseUrls("http://0.0.0.0:55555/").Build().StartAsync();
        }
    }
}
