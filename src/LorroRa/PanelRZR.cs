/*
 * The add-on's one window, built in code because NinjaTrader compiles .cs files only. While it is
 * visible a timer reads IControl.Fotografia twice a second and shows the snapshot: header, leader
 * row, counters and metrics, one row per follower and the latest events, newest first. Every
 * IControl command has its control, and a text a command returns is shown beside that control as
 * an error. The footer shows the licence state and takes a pasted key. OcultarAlCerrar turns the
 * user's close into a hide; CerrarDeVerdad closes it for real.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorroRa
{
	/// <summary>
	/// Shows a snapshot from IControl.Fotografia and sends the user's choices back through
	/// IControl's commands. Refrescar is called by a 500 ms DispatcherTimer, by the Loaded event
	/// and after several clicks. It stores the snapshot in foto and rewrites every control from it
	/// while volcando is set, so the selection handlers can tell those writes from the user's. Any
	/// string a command returns goes into the error text beside its control, and null or empty
	/// clears that text. While OcultarAlCerrar is set, a close is cancelled and turned into Hide
	/// until CerrarDeVerdad sets deVerdad.
	/// </summary>
	public class PanelRZR : Window
	{
		public bool OcultarAlCerrar;
		/// <summary>
		/// Set only by CerrarDeVerdad, so the Closing handler lets that one close through.
		/// </summary>
		private bool deVerdad;
		private readonly IControl c;
		private readonly DispatcherTimer reloj;
		/// <summary>
		/// Null until the first successful Refrescar; the pause click sends nothing while it is
		/// null.
		/// </summary>
		private Foto foto;
		// mientras se vuelcan los datos, los cambios de selección no son del usuario
		private bool volcando;

		private readonly TextBlock cabecera = new TextBlock(), filaLider = new TextBlock(), metricas = new TextBlock(),
			errGeneral = TextoError(), pie = new TextBlock { TextWrapping = TextWrapping.Wrap }, errClave = TextoError();
		private readonly ComboBox lider = new ComboBox { MinWidth = 120 };
		private readonly ComboBox modo = new ComboBox { Items = { "Copiar órdenes", "Copiar ejecuciones" } };
		private readonly ComboBox ajuste = new ComboBox { Items = { "Corregir", "Aplanar", "Solo avisar" } };
		private readonly Button pausa = new Button(), aplanar = new Button { Content = "Aplanar todas" };
		private readonly TextBox cierre = new TextBox { Width = 50 }, clave = new TextBox { Width = 220 };
		private readonly CheckBox cierreActivo = new CheckBox { Content = "Cierre armado", VerticalAlignment = VerticalAlignment.Center };
		private readonly StackPanel cuentas = new StackPanel(), eventos = new StackPanel();
		/// <summary>
		/// Keyed without regard to case, the same comparison Refrescar uses against Segs, so a
		/// follower whose name changes only in case keeps its row.
		/// </summary>
		private readonly Dictionary<string, Fila> filas = new Dictionary<string, Fila>(StringComparer.OrdinalIgnoreCase);

		public PanelRZR(IControl c)
		{
			this.c = c;
			Title = "RYZENREPLICATOR";
			Width = 900; Height = 700;

			// Refrescar sets SelectedItem on every tick, which raises SelectionChanged; without
			// the volcando guard, each refresh would send PonerLider again.
			lider.SelectionChanged += (s, e) => { if (!volcando && lider.SelectedItem != null) Mostrar(errGeneral, c.PonerLider((string)lider.SelectedItem)); };
			// The index is cast straight to Modo, so the item order must follow Modo's numeric
			// values; Refrescar does the reverse cast.
			modo.SelectionChanged += (s, e) => { if (!volcando && modo.SelectedIndex >= 0) c.PonerModo((Modo)modo.SelectedIndex); };
			ajuste.SelectionChanged += (s, e) => { if (!volcando && ajuste.SelectedIndex >= 0) c.PonerAjuste((Ajuste)ajuste.SelectedIndex); };
			// The new pause state is the opposite of the last snapshot, which can be up to 500 ms
			// old, and the refresh right after shows the result at once.
			pausa.Click += (s, e) => { if (foto != null) c.PonerPausa(!foto.Pausa); Refrescar(); };
			aplanar.Click += (s, e) => { c.AplanarTodas(); Refrescar(); };
			// The Apply button and the checkbox share this action, so ticking the box also sends
			// whatever time is in the text field. Click comes only from the user, so Refrescar
			// writing IsChecked does not resend it.
			Action aplicarCierre = () => Mostrar(errGeneral, c.PonerCierre(cierre.Text, cierreActivo.IsChecked == true));
			var ponerCierre = Boton("Aplicar", aplicarCierre);
			cierreActivo.Click += (s, e) => aplicarCierre();
			var guardarClave = Boton("Guardar licencia", () =>
			{
				string r = LicenciaRzr.PonerClave(clave.Text);
				Mostrar(errClave, r);
				// An empty result counts as success: only then is the box cleared and a licence
				// check started.
				if (r == "") { clave.Text = ""; LicenciaRzr.ComprobarEnHilo(true); }
			});

			var raiz = new StackPanel { Margin = new Thickness(8) };
			raiz.Children.Add(cabecera);
			raiz.Children.Add(Linea(new TextBlock { Text = "Líder:" }, lider, modo, ajuste, pausa, aplanar,
				new TextBlock { Text = "Cierre:" }, cierre, cierreActivo, ponerCierre, errGeneral));
			raiz.Children.Add(filaLider);
			raiz.Children.Add(metricas);
			raiz.Children.Add(new TextBlock { Text = "Cuentas", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 2) });
			raiz.Children.Add(cuentas);
			raiz.Children.Add(new TextBlock { Text = "Eventos", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 2) });
			raiz.Children.Add(eventos);
			raiz.Children.Add(pie);
			raiz.Children.Add(Linea(new TextBlock { Text = "Licencia:" }, clave, guardarClave, errClave));
			Content = new ScrollViewer { Content = raiz, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

			reloj = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
			// The timer keeps ticking while the window is hidden, but a hidden window never calls
			// Fotografia.
			reloj.Tick += (s, e) => { if (IsVisible) Refrescar(); };
			reloj.Start();
			Closing += (s, e) => { if (OcultarAlCerrar && !deVerdad) { e.Cancel = true; Hide(); } };
			// Stopping the timer here means a window closed by the user no longer ticks.
			Closed += (s, e) => reloj.Stop();
			Loaded += (s, e) => Refrescar();
		}

		public void CerrarDeVerdad()
		{
			deVerdad = true;
			reloj.Stop();
			Close();
		}

		// ---- volcado de la fotografía ----
		private void Refrescar()
		{
			Foto f;
			// If the snapshot throws, foto and every control keep their previous values.
			try { f = c.Fotografia(); } catch { return; }
			foto = f;
			// Cleared in finally, so an exception partway through cannot leave the user's
			// selection handlers switched off.
			volcando = true;
			try
			{
				cabecera.Text = "RYZENREPLICATOR " + f.Version + " · líder " + (f.Lider.Length > 0 ? f.Lider : "sin elegir")
					+ (f.LiderConectada ? " (conectada)" : " (sin conexión)") + (f.Pausa ? " · RÉPLICA EN PAUSA" : "")
					+ " · cierre " + f.Cierre + "–" + f.Reapertura + (f.CierreActivo ? " armado" : " desarmado") + (f.EnCierre ? " · EN CIERRE" : "")
					+ (f.PlanasForzadas ? " · TODAS APLANADAS" : "")
					+ (f.LicPendiente ? " · comprobando la licencia" : f.LicMotivo.Length > 0 ? " · licencia: " + f.LicMotivo : "");
				// Items are rebuilt only when the list differs, so an unchanged list does not
				// reset the dropdown every half second.
				if (!lider.Items.Cast<string>().SequenceEqual(f.CuentasLider))
				{
					lider.Items.Clear();
					foreach (string n in f.CuentasLider) lider.Items.Add(n);
				}
				// When no name matches Lider, the selection becomes null; the lider handler
				// ignores null.
				lider.SelectedItem = f.CuentasLider.FirstOrDefault(n => string.Equals(n, f.Lider, StringComparison.OrdinalIgnoreCase));
				modo.SelectedIndex = (int)f.Modo;
				ajuste.SelectedIndex = (int)f.Ajuste;
				pausa.Content = f.Pausa ? "Reanudar réplica" : "Pausar réplica";
				// A field with keyboard focus is left alone, so the timer cannot overwrite text
				// the user is typing.
				if (!cierre.IsKeyboardFocused) cierre.Text = f.Cierre;
				cierreActivo.IsChecked = f.CierreActivo;

				filaLider.Text = (f.Instrumento.Length > 0 ? f.Instrumento : "Sin instrumento") + " · posición " + f.LiderPos
					+ " a " + Num(f.LiderPrecio) + " · hoy " + Num(f.LiderHoy) + " · objetivo " + Num(f.LiderObjetivo)
					+ " · stop " + Num(f.LiderStop) + " · último " + Num(f.LiderUltimo);
				metricas.Text = "Replicadas " + f.Replicadas + " de " + f.Esperadas + " · rechazos sin resolver " + f.RechSinResolver
					+ " · saltadas " + f.Saltadas + " · ms media " + Num(f.MsMedia) + ", peor " + Num(f.MsPeor)
					+ " · últimos ms: " + (f.MsSerie.Length == 0 ? "—" : string.Join(" ", f.MsSerie.Select(Num)))
					+ "\nLlenados " + f.Fills + " · diferencia media " + Num(f.DifMedia) + " ticks · al mismo precio " + Num(f.PctMismo) + " %"
					+ " · divergencias " + f.Divergencias + (f.DivTexto.Length > 0 ? " (" + f.DivTexto + ")" : "");

				// ToList copies the stale names first, because removing from filas while
				// enumerating its Keys would throw.
				foreach (string n in filas.Keys.Where(n => !f.Segs.Any(s => string.Equals(s.Nombre, n, StringComparison.OrdinalIgnoreCase))).ToList())
				{ cuentas.Children.Remove(filas[n].Panel); filas.Remove(n); }
				foreach (FotoSeg s in f.Segs)
				{
					Fila fila;
					// A new name is appended at the end, so rows keep the order of first
					// appearance rather than the order of Segs.
					if (!filas.TryGetValue(s.Nombre, out fila)) { fila = NuevaFila(s.Nombre); filas[s.Nombre] = fila; cuentas.Children.Add(fila.Panel); }
					fila.Volcar(s);
				}

				// The event list is rebuilt from scratch each time. Tono -1 is red, 1 green, 2
				// orange, 3 steel blue and any other value black.
				eventos.Children.Clear();
				foreach (FotoEvento e in f.Eventos)
					eventos.Children.Add(new TextBlock
					{
						Text = e.Hora.ToString("HH:mm:ss") + "  " + e.Texto + (e.Meta.Length > 0 ? " — " + e.Meta : ""),
						Foreground = e.Tono == -1 ? Brushes.Red : e.Tono == 1 ? Brushes.Green : e.Tono == 2 ? Brushes.DarkOrange : e.Tono == 3 ? Brushes.SteelBlue : Brushes.Black,
						TextWrapping = TextWrapping.Wrap
					});
				pie.Text = LicenciaRzr.TextoEstado();
			}
			finally { volcando = false; }
		}

		// una fila por cuenta seguidora, con sus órdenes: pausa, tamaño y límite diario
		private Fila NuevaFila(string nombre)
		{
			var f = new Fila();
			// The button starts with no text; Volcar sets its caption. The handler uses Pausada
			// from the last Volcar to choose between Reanudar and Pausar.
			f.Pausar = Boton("", () =>
			{
				Mostrar(f.Error, f.Pausada ? c.Reanudar(nombre) : c.Pausar(nombre));
				Refrescar();
			});
			// The raw text goes to IControl, which does any parsing; an error it returns appears
			// in this row's error text.
			Button tam = Boton("Tamaño", () => Mostrar(f.Error, c.PonerTam(nombre, f.Tam.Text)));
			Button lim = Boton("Límite", () => Mostrar(f.Error, c.PonerLimite(nombre, f.Limite.Text)));
			f.Panel = Linea(f.Datos, f.Pausar, f.Tam, tam, f.Limite, lim, f.Error);
			return f;
		}

		private class Fila
		{
			public StackPanel Panel;
			public TextBlock Datos = new TextBlock { Width = 560, TextWrapping = TextWrapping.Wrap }, Error = TextoError();
			public Button Pausar;
			public TextBox Tam = new TextBox { Width = 60 }, Limite = new TextBox { Width = 70 };
			public bool Pausada;

			public void Volcar(FotoSeg s)
			{
				// Kept for the row's pause button, which needs the state from the last snapshot.
				Pausada = s.Pausada;
				Datos.Text = s.Nombre + (s.Conexion.Length > 0 ? " (" + s.Conexion + ")" : "") + (s.Demo ? " · demo" : "")
					+ " · " + s.Estado + (s.Pausada ? " · en pausa" : "")
					+ " · posición " + (s.ConDatos ? s.Pos + " / objetivo " + s.Objetivo : "—") + " · tamaño " + s.Tam
					+ " · hoy " + Num(s.Hoy) + (s.Limite > 0 ? " de −" + Num(s.Limite) : " sin límite")
					+ " · " + Num(s.Ms) + " ms · " + Num(s.DifTicks) + " ticks" + (s.Motivo.Length > 0 ? " · " + s.Motivo : "");
				Pausar.Content = s.Pausada ? "Reanudar" : "Pausar";
				if (!Tam.IsKeyboardFocused) Tam.Text = s.Tam;
				// A limit of zero or less shows an empty box. Otherwise up to two decimals are
				// shown, so 150.5 becomes "150.5" and 200 becomes "200".
				if (!Limite.IsKeyboardFocused) Limite.Text = s.Limite > 0 ? s.Limite.ToString("0.##", Rz.Es) : "";
			}
		}

		// ---- piezas ----
		private static string Num(double x) { return double.IsNaN(x) ? "—" : Rz.Num(x); }
		private static TextBlock TextoError() { return new TextBlock { Foreground = Brushes.Red, VerticalAlignment = VerticalAlignment.Center }; }
		/// <summary>
		/// Null is treated like an empty string, so a successful command clears an earlier error.
		/// </summary>
		private static void Mostrar(TextBlock t, string error) { t.Text = error ?? ""; }
		private static Button Boton(string texto, Action a)
		{
			var b = new Button { Content = texto, Padding = new Thickness(6, 1, 6, 1) };
			b.Click += (s, e) => a();
			return b;
		}
		private static StackPanel Linea(params UIElement[] hijos)
		{
			var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
			// Each child's existing margin is replaced by a 4-unit left gap, which spaces the row
			// evenly.
			foreach (UIElement h in hijos) { if (h is FrameworkElement) ((FrameworkElement)h).Margin = new Thickness(4, 0, 0, 0); p.Children.Add(h); }
			return p;
		}
	}
}
