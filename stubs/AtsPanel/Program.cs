// Stands in for the ATS alarm panel (a device): `AtsPanel <port> [settings.json]` serves the
// panel on 127.0.0.1 at that port until Ctrl+C; the settings default to panel.json beside it.
using System;
using System.IO;
using System.Threading;

namespace Stubs.AtsPanel
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string settings = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "panel.json");
            using (var stop = new ManualResetEventSlim())
            using (var server = new PanelServer(PanelModel.Load(settings), int.Parse(args[0])))
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                Console.WriteLine($"Stand-in panel listening on 127.0.0.1:{server.Port}; Ctrl+C stops it.");
                stop.Wait();
            }
        }
    }
}
