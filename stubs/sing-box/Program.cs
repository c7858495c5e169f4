// Stand-in for the sing-box core (sing-box-win10.exe / sing-box-win7.exe), which can't be had
// here. "run -c <config>" reads the config that ConfigGenerator wrote. A tun inbound fails as the
// real core fails on a machine without the Wintun driver; otherwise it logs that it started, with
// its inbound's listen address and the route's final outbound, and runs until it is stopped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace SingBoxStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int configIndex = Array.IndexOf(args, "-c") + 1;
            if (args.Length == 0 || args[0] != "run" || configIndex == 0 || configIndex >= args.Length)
            {
                Console.Error.WriteLine("FATAL[0000] usage: sing-box run -c <config>");
                return 1;
            }

            List<Dictionary<string, object>> inbounds;
            Dictionary<string, object> route;
            try
            {
                var config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(args[configIndex]));
                inbounds = ((IEnumerable)config["inbounds"]).Cast<Dictionary<string, object>>().ToList();
                route = (Dictionary<string, object>)config["route"];
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("FATAL[0000] decode config at " + args[configIndex] + ": " + ex.Message);
                return 1;
            }

            var tun = inbounds.FirstOrDefault(i => (string)i["type"] == "tun");
            if (tun != null)
            {
                Console.Error.WriteLine("FATAL[0000] start service: start inbound/tun[" + tun["tag"] +
                    "]: configure tun interface: wintun: load library: The specified module could not be found.");
                return 1;
            }

            var inbound = inbounds.First();
            Console.Error.WriteLine("INFO[0000] inbound/" + inbound["type"] + "[" + inbound["tag"] + "]: tcp server started at " +
                inbound["listen"] + ":" + inbound["listen_port"]);
            Console.Error.WriteLine("INFO[0000] router: final outbound: " + route["final"]);
            Console.Error.WriteLine("INFO[0000] sing-box started");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
