/*
 * Main reads the command-line options to choose the port and the resource set, then starts the
 * background listening and request-handling threads and runs the send loop on its own thread. When
 * that loop returns, Main ends and the background threads stop with the process.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using System.Resources;
using DebugServerConsole.Language;

namespace DebugServerConsole
{
    class Program
    {
        public static DebugServer Server;
        public static ResourceManager Resource;
        private static void Main(string[] args)
        {
            foreach (string arg in args)
            {
                // Example: "-port4000" leaves "4000" after the five-character prefix and sets the
                // port, while "-port=4000" leaves "=4000", which fails to parse, so the default
                // port stays.
                if (arg.StartsWith("-port"))
                {
                    int port;
                    if(int.TryParse(arg.Substring(5), out port))
                    {
                        ProtocolHelper.Port = port;
                    }
                }
                else if (arg == "-en")
                {
                    Resource = new ResourceManager(typeof(ResourceEn).Namespace + ".ResourceEn", typeof(ResourceEn).Assembly);
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");
                }
            }

            // Without "-en" the ResourceZh strings are used and the UI culture is left unchanged.
            if (Resource == null)
            {          
                Resource = new ResourceManager(typeof(ResourceZh).Namespace + ".ResourceZh", typeof(ResourceZh).Assembly);
            }

            Thread listen = new Thread(ProtocolHelper.Listen);
            listen.Name = "Listen Thread";
            listen.IsBackground = true;
            listen.Start();
            
            // Server has to exist before the handler thread starts, because that thread passes
            // every received message to Program.Server.
            Server = new DebugServer();
            Thread requestThread = new Thread(ProtocolHelper.HandlerRequest);
            requestThread.Name = "Handler Thread";
            requestThread.IsBackground = true;
            requestThread.Start();
            ProtocolHelper.Send();
        }
    }
}
