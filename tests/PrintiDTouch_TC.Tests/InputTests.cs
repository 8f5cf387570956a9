/*
 * Calls InputController directly with a built HttpContext whose remote address acts as the
 * printer's IP. It checks that key and mouse events reach the row with that IP, and that an
 * unknown IP or event type gets an error result. It also checks that the log reports a web server
 * that cannot start.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using PrintiDTouch_TC.WebServer;
using Xunit;

namespace PrintiDTouch_TC.Tests
{
    public class InputTests
    {
        static IActionResult Post(string from, string json)
        {
            var context = new DefaultHttpContext();
            // The controller picks the row only by Connection.RemoteIpAddress, so setting it
            // chooses which row gets the event.
            context.Connection.RemoteIpAddress = IPAddress.Parse(from);
            var controller = new InputController { ControllerContext = new ControllerContext { HttpContext = context } };
            return controller.Input(JObject.Parse(json));
        }

        [Fact]
        public void EventsFromAPrinterReachItsRow()
        {
            // Load resets the row list before the two rows are added.
            TCConfiguration.Load();
            TCConfiguration.thinClients.Add(new ThinClient("127.0.0.2", "software.sh"));
            TCConfiguration.thinClients.Add(new ThinClient("127.0.0.3", "software.sh"));

            Assert.IsType<OkResult>(Post("127.0.0.3", "{\"type\":\"key\",\"keyCode\":65}"));
            Assert.Contains("Tecla: 65 para o IP: 127.0.0.3", Logger.getLog());
            Assert.IsType<OkResult>(Post("127.0.0.2", "{\"type\":\"mouse\",\"button\":0,\"x\":640,\"y\":360}"));
            Assert.Contains("Mouse: 0 - 640 - 360 para o IP: 127.0.0.2", Logger.getLog());

            Assert.IsType<NotFoundResult>(Post("127.0.0.9", "{\"type\":\"key\",\"keyCode\":65}"));
            // A known IP with a type other than key or mouse gives BadRequest.
            Assert.IsType<BadRequestResult>(Post("127.0.0.2", "{\"type\":\"scroll\"}"));
        }

        [Fact]
        public void ServerThatCannotStartSaysSoInTheLog()
        {
            // Another program already holds the port.
            var listener = new TcpListener(IPAddress.Any, 55555);
            // Port 55555 is the one the printers are told to post input to.
            listener.Start();
            try
            {
                new Main();
                // The log is polled for up to ten seconds rather than checked once.
                Assert.True(SpinWait.SpinUntil(() => Logger.getLog().Contains("Erro iniciando servidor web"), 10000));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
