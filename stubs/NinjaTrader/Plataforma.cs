/*
 * STAND-IN for the parts of NinjaTrader 8 the add-on is loaded by: not NinjaTrader's code. Globals
 * holds the user folder and the far date; AddOnBase is the add-on base class, with public entry
 * points through which a host drives its states and windows; ControlCenter is a plain window with
 * the New and Tools menus the add-on hangs its entry from.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NinjaTrader.Core
{
	public static class Globals
	{
		public static string UserDataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NinjaTrader 8");
		public static readonly DateTime MaxDate = new DateTime(2099, 12, 1);
	}
}

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Active, Terminated }

	public abstract class AddOnBase
	{
		public State State { get; private set; }
		public string Name { get; set; }
		public string Description { get; set; }

		protected virtual void OnStateChange() { }
		protected virtual void OnWindowCreated(Window window) { }
		protected virtual void OnWindowDestroyed(Window window) { }

		// lo que hace el anfitrión: cambiar de estado y avisar de cada ventana
		public void SetState(State s) { State = s; OnStateChange(); }
		public void WindowCreated(Window window) { OnWindowCreated(window); }
		public void WindowDestroyed(Window window) { OnWindowDestroyed(window); }
	}
}

namespace NinjaTrader.Gui.Tools
{
	public class NTMenuItem : MenuItem { }
}

namespace NinjaTrader.Gui
{
	public class ControlCenter : Window
	{
		MenuItem newMenuItem = new MenuItem { Header = "New" };
		MenuItem toolsMenuItem = new MenuItem { Header = "Tools" };

		public ControlCenter()
		{
			Title = "Control Center";
			Width = 600; Height = 200;
			var menu = new Menu();
			menu.Items.Add(newMenuItem);
			menu.Items.Add(toolsMenuItem);
			var panel = new DockPanel();
			DockPanel.SetDock(menu, Dock.Top);
			panel.Children.Add(menu);
			Content = panel;
		}
	}
}
