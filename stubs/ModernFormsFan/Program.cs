// Stand-in for a Modern Forms fan (a device): console program around FanStandIn.
// dotnet run --project stubs/ModernFormsFan -- 127.0.0.1 8080 [MAC] [name]
// Typed lines change the fan "at the fan": fanOn=false, fanSpeed=5, lightBrightness=20, silent=true; "state" prints it; an empty line quits.
using System;
using System.Net;
using System.Threading;

namespace Stubs.ModernForms
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2) { Console.WriteLine("usage: ModernFormsFan ADDRESS PORT [MAC] [NAME]"); return 1; }

			using (FanStandIn fan = new FanStandIn(IPAddress.Parse(args[0]), int.Parse(args[1])))
			{
				if (args.Length > 2) fan.Mac = args[2];
				if (args.Length > 3) fan.DeviceName = args[3];
				fan.onConsole = Console.WriteLine;
				fan.Start();

				string line;
				while ((line = Console.ReadLine()) != null && line.Trim() != string.Empty)
				{
					if (line.Trim() == "state") Console.WriteLine(fan.State());
					else { fan.Set(line); Console.WriteLine(fan.State()); }
				}
				if (line == null) Thread.Sleep(Timeout.Infinite);	// no console (started in the background): run until killed
			}
			return 0;
		}
	}
}
