using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace PrintiDTouch_TC.WebServer
{
    /// <summary>
    /// Answers the inputURL that RunPrinter registers: each printer posts its keyboard, mouse and
    /// touch here, and the row whose IP sent them hands them to its software.
    /// </summary>
    public class InputController : Controller
    {
        [HttpPost("/input")]
        public IActionResult Input([FromBody] JObject input)
        {
            string ip = HttpContext.Connection.RemoteIpAddress.ToString();
            ThinClient thinClient = TCConfiguration.thinClients.FirstOrDefault(tc => tc.IP == ip);
            if (thinClient == null) return NotFound();

            switch ((string)input["type"])
            {
                case "key":
                    thinClient.SendKeyToSW((int)input["keyCode"]);
                    return Ok();
                case "mouse":
                    thinClient.SendMouseToSW((int)input["button"], (double)input["x"], (double)input["y"]);
                    return Ok();
                default:
                    return BadRequest();
            }
        }
    }
}
