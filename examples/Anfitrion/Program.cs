/*
 * Host example: does NinjaTrader's part for the add-on, through the NinjaTrader stand-in, and
 * nothing else. It lays out a connected simulation connection with three accounts and one
 * instrument, then starts LorroRaAddOn the way NinjaTrader does: SetDefaults, the Control Center
 * created and handed to OnWindowCreated, and on its close OnWindowDestroyed and Terminated. The
 * engine, the licence, the menu entry and the panel all come from the add-on itself. WPF does not
 * run on Mono, so this is built everywhere but runs on Windows only.
 */
using System;
using System.IO;
using System.Windows;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns.Altezo;

static class Anfitrion
{
	[STAThread]
	static void Main()
	{
		Globals.UserDataDir = Path.Combine(Path.GetTempPath(), "Anfitrion RZR");
		// la licencia se comprueba contra el servidor stand-in de esta máquina, nunca contra el real
		if (Environment.GetEnvironmentVariable("RZR_URL_LICENCIA") == null)
			Environment.SetEnvironmentVariable("RZR_URL_LICENCIA", "http://127.0.0.1:8765/pulse/check");
		var con = new Connection("Sim", ConnectionStatus.Connected);
		lock (Account.All)
			foreach (string n in new[] { "Sim101", "Sim102", "Sim103" }) Account.All.Add(new Account(n, Provider.Simulator, con));
		new Instrument("ES 03-27", 0.25, 50, 6000);

		var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
		var addOn = new LorroRaAddOn();
		addOn.SetState(State.SetDefaults);
		var cc = new ControlCenter();
		cc.Closed += (s, e) => { addOn.WindowDestroyed(cc); addOn.SetState(State.Terminated); };
		cc.Show();
		addOn.WindowCreated(cc);
		app.Run(cc);
	}
}
