using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;

namespace PrintiDTouch_TC.WebServer
{
    /// <summary>
    /// Creating this object starts the Kestrel host on port 55555 without waiting; that port
    /// matches the one RunPrinter registers with the printer. A failure to start is written to
    /// the log.
    /// </summary>
    class Main
    {
        public Main()
        {
            WebHost.CreateDefaultBuilder(null).UseStartup<Startup>().UseKestrel(serverOptions =>
                {
                }).UseUrls("http://0.0.0.0:55555/").Build().StartAsync().ContinueWith(t =>
                    Logger.Log("Erro iniciando servidor web: " + t.Exception.InnerException.Message), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
