/*
 * Copies a leader account's activity to follower accounts in one of two modes. In order mode each
 * leader order gets a Mapa with one twin order per follower, and the twin's name carries the map's
 * token. In execution mode each leader fill becomes a market order that moves every follower
 * toward its target position. Platform event handlers and the panel methods plan steps (Paso)
 * while holding the lock `cand`, then send them outside it, either inline or on a per-account
 * background lane for slow accounts. Pulso runs about once per second: it reads every account,
 * applies the license rule, the forced close, the daily loss limits and drift correction. A disk
 * thread writes the CSV audit queue and rewrites config.txt and estado.txt whenever they are
 * marked dirty. Arrancar must run first and Parar last.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace LorroRa
{
	/// <summary>
	/// Every mutable field is guarded by `cand`. Methods whose names end in L are only called while
	/// that lock is held, and calls into accounts happen outside it where the shown code allows.
	/// </summary>
	public sealed class Motor : IControl
	{
		/// <summary>
		/// A single send or change that takes longer than this, measured around that one call,
		/// moves the account onto its own lane.
		/// </summary>
		public const double UMBRAL_LENTO_MS = 25.0;
		/// <summary>
		/// A lane account goes back to inline sending only after this many consecutive sends below
		/// the slow threshold.
		/// </summary>
		public const int RAPIDAS_PARA_VOLVER = 20;
		/// <summary>
		/// A difference or an orphan twin has to persist for this many reconciliation pulses before
		/// the engine acts on it.
		/// </summary>
		public const int CHEQUEOS_ANTES = 2;
		/// <summary>
		/// Once an account has rejected this many of the engine's own orders with no fill in
		/// between, drift correction stops for it and it is reported as out of sync.
		/// </summary>
		public const int MAX_RECHAZOS_AJUSTE = 3;
		public const string TEXTO_NO_OPERABLE = "Esta cuenta no se puede operar";
		public const string TEXTO_LIC = "Pega tu licencia o compra fichas en licencias.example/replicador/licencia";

		// La cuenta "Backtest" no es operable: se excluye (proveedor y réplicas).
		public static bool EsCuentaPermitida(ICuenta c)
		{
			if (c == null) return false;
			if (string.Equals(c.Nombre, "Backtest", StringComparison.OrdinalIgnoreCase)) return false;
			return true;
		}

		// Demo = proveedor Simulator o Playback
		public static bool EsDemo(ICuenta c)
		{
			if (c == null) return false;
			string p = c.Proveedor ?? "";
			return p == "Simulator" || p == "Playback";
		}

		/// <summary>
		/// Thirteen columns, in exactly the order the 12-argument Csv overload appends them;
		/// changing one side without the other shifts every column.
		/// </summary>
		public const string CSV_CABECERA = "hora;evento;orden_lider;instrumento;cuenta;accion;cantidad;ms_envio;precio_lider;precio_cuenta;dif_ticks;ms_entre_fills;detalle";

		/// <summary>
		/// Single lock for maps, followers, counters and cfg. Lane queues use their own monitors,
		/// and disk flushing uses candDisco.
		/// </summary>
		private readonly object cand = new object();
		private readonly IProveedorCuentas prov;
		private readonly string dir;
		/// <summary>
		/// Injectable clock. It drives the session day, the close window, event times, CSV
		/// timestamps and the daily CSV file name.
		/// </summary>
		public System.Func<DateTime> Ahora = () => DateTime.Now;
		public Action<string> Traza;
		/// <summary>
		/// Pulso calls this without holding `cand`. An empty result means the license is fine and
		/// any other text is the reason it fails; an exception is logged and counts as fine.
		/// </summary>
		public System.Func<string> LicMotivo;     // null = sin comprobar
		public System.Func<bool>  LicPendiente;   // true = aún no llega el veredicto
		private string licMotivo = "";
		/// <summary>
		/// Latched copies of the last LicMotivo/LicPendiente results. Reanudar reads them, so it
		/// never calls the license functions itself.
		/// </summary>
		private bool licPend;
		private bool licAvisoAbierta;
		/// <summary>
		/// When false no disk thread is started, and files are only written by direct VolcarDisco
		/// calls, including the one in Parar.
		/// </summary>
		public bool DiscoEnHilo = true;

		private Config cfg = new Config();
		private ICuenta lider;
		private bool liderOk;
		private bool arrancado;
		/// <summary>
		/// Follower accounts currently connected, excluding the leader. RefrescarCuentas keeps them
		/// sorted by connection, then by name, which is also the order in which steps are planned.
		/// </summary>
		private readonly List<Seg> segs = new List<Seg>();
		/// <summary>
		/// Two indexes onto the same maps. porOrden is keyed by the leader's live order object;
		/// porToken is keyed by the token embedded in twin names, and it is the one that is
		/// persisted and survives restarts.
		/// </summary>
		private readonly Dictionary<IOrden, Mapa> porOrden = new Dictionary<IOrden, Mapa>();
		private readonly Dictionary<string, Mapa> porToken = new Dictionary<string, Mapa>();
		/// <summary>
		/// Leader position per instrument, built up from execution events and overwritten by the
		/// real position when no execution has arrived for 2 s.
		/// </summary>
		private readonly Dictionary<string, int> posCalc = new Dictionary<string, int>();

		// guardas (sesión, envíos, rechazos, latencia)
		private string diaActual = "";
		private DateTime ultReconc = DateTime.MinValue;
		/// <summary>
		/// Stopwatch timestamp of the last leader execution; 0 means none since the last reset.
		/// </summary>
		private long tUltEjec;
		private long contador;
		/// <summary>
		/// Prefix for new tokens, so tokens created by a later start never collide with tokens
		/// restored from estado.txt.
		/// </summary>
		private readonly string semilla;
		private bool enCierre;
		private bool planasForzadas;
		/// <summary>
		/// Account name to the session day on which it hit its daily limit. It is persisted, copied
		/// into a Seg when that account is detected, and cleared at each new session.
		/// </summary>
		private readonly Dictionary<string, string> fueraGuardado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Account name to (session day, realized P&amp;L at the start of that day), restored from
		/// estado.txt so "today" P&amp;L survives a restart.
		/// </summary>
		private readonly Dictionary<string, KeyValuePair<string, double>> baseGuardada = new Dictionary<string, KeyValuePair<string, double>>(StringComparer.OrdinalIgnoreCase);
		private double liderBase;
		private string liderBaseDia = "";
		private readonly HashSet<string> vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// 1 while a Pulso is running. It is set with Interlocked.Exchange so overlapping timer
		/// ticks skip instead of queueing.
		/// </summary>
		private int enPulso;
		private int esperadas, rechSinResolver, saltadas, divergencias, fills, fillsMismo;
		private double sumaDif;
		/// <summary>
		/// msPeor starts as NaN so that the first sample always becomes the worst.
		/// </summary>
		private double msSuma, msPeor = double.NaN;
		private int msN;
		/// <summary>
		/// Latencies of the latest 48 measured sends; once full it shifts left by one for each new
		/// sample.
		/// </summary>
		private readonly double[] msSerie = new double[48];
		private int msSerieN;
		private string divTexto = "";

		// líder para el panel
		private int liderPos;
		private double liderPrecio, liderHoy;
		private double liderObj = double.NaN, liderStop = double.NaN, liderUlt = double.NaN;
		private string instrPanel = "";
		private List<string> cuentasLider = new List<string>();

		// carriles lentos
		public void EsperarCarriles(int ms)
		{
			DateTime hasta = DateTime.UtcNow.AddMilliseconds(ms);
			while (DateTime.UtcNow < hasta)
			{
				bool libres = true;
				lock (cand)
				{
					foreach (Seg s in segs) if (Thread.VolatileRead(ref s.EnCarril) > 0) libres = false;
				}
				if (libres) return;
				Thread.Sleep(5);
			}
		}

		/// <summary>
		/// Multiply a Stopwatch tick difference by K to get milliseconds.
		/// </summary>
		private static readonly double K = 1000.0 / Stopwatch.Frequency;
		private readonly List<FotoEvento> eventos = new List<FotoEvento>();
		/// <summary>
		/// Lock-free queue, so Csv can be called from event handlers and lanes without `cand`. Only
		/// VolcarDisco drains it.
		/// </summary>
		private readonly ConcurrentQueue<string> csv = new ConcurrentQueue<string>();
		/// <summary>
		/// Rows already taken from csv that the last append could not write; they go first next time.
		/// </summary>
		private readonly StringBuilder csvPendiente = new StringBuilder();
		/// <summary>
		/// Dirty flags: set by any state change and cleared by VolcarDisco just before it
		/// serializes, so a change made during a write marks the file again. A failed write sets
		/// its flag again.
		/// </summary>
		private volatile bool estadoSucio, cfgSucia;
		private Thread hiloDisco;
		private volatile bool fin;
		/// <summary>
		/// Set after panel actions and at the end of each Pulso to wake the disk thread before its
		/// 1 s timeout.
		/// </summary>
		private readonly AutoResetEvent hayDisco = new AutoResetEvent(false);
		/// <summary>
		/// Serializes VolcarDisco between the disk thread and the final flush in Parar.
		/// </summary>
		private readonly object candDisco = new object();

		public Motor(IProveedorCuentas proveedor, string carpeta)
		{
			prov = proveedor;
			dir = carpeta;
			// Whole seconds since DateTime's epoch in base 36, so every start gets a different
			// token prefix.
			semilla = Base36(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond);
		}

		public string Carpeta { get { return dir; } }
		/// <summary>
		/// Lower-case base 36 with no sign. For example 36 becomes "10", and 0 or any negative
		/// value becomes "0".
		/// </summary>
		private static string Base36(long n)
		{
			if (n <= 0) return "0";
			StringBuilder sb = new StringBuilder();
			const string d = "0123456789abcdefghijklmnopqrstuvwxyz";
			while (n > 0) { sb.Insert(0, d[(int)(n % 36)]); n /= 36; }
			return sb.ToString();
		}
		/// <summary>
		/// Copies the delegate before calling it, and swallows handler exceptions so logging never
		/// breaks the caller.
		/// </summary>
		private void Log(string t) { try { Action<string> a = Traza; if (a != null) a(t); } catch { } }

		// ================================================================= arranque / parada
		public void Arrancar()
		{
			lock (cand)
			{
				if (arrancado) return;
				string ruta;
				try { Directory.CreateDirectory(dir); } catch { }
				// A failed read keeps the default Config and only logs the failure, so the engine
				// still starts.
				try { ruta = Path.Combine(dir, "config.txt"); if (File.Exists(ruta)) cfg = Config.Leer(File.ReadAllText(ruta, Encoding.UTF8)); } catch (Exception e) { Log("config: " + e.Message); }
				try { ruta = Path.Combine(dir, "estado.txt"); if (File.Exists(ruta)) LeerEstadoL(File.ReadAllText(ruta, Encoding.UTF8)); } catch (Exception e) { Log("estado: " + e.Message); }
				arrancado = true;
				fin = false;
				EvL(3, "RYZENREPLICATOR " + Rz.VERSION + " arrancado",
					porToken.Count > 0 ? porToken.Count + " órdenes en el mapa guardado" : "Sin órdenes pendientes guardadas");
			}
			if (DiscoEnHilo)
			{
				hiloDisco = new Thread(BucleDisco) { IsBackground = true, Name = "RZR-disco" };
				hiloDisco.Start();
			}
			Pulso();
		}

		/// <summary>
		/// Clearing arrancado first makes every handler and Pulso bail out. The event
		/// unsubscriptions happen outside the lock, then the lanes and the disk thread are stopped
		/// and a final flush writes both files, since both dirty flags were forced.
		/// </summary>
		public void Parar()
		{
			List<Seg> lista;
			ICuenta l;
			lock (cand)
			{
				if (!arrancado) return;
				arrancado = false;
				lista = new List<Seg>(segs);
				segs.Clear();
				l = lider; lider = null; liderOk = false;
				estadoSucio = true; cfgSucia = true;
			}
			if (l != null)
			{
				try { l.OrdenActualizada -= AlOrdenLider; l.Ejecutada -= AlEjecLider; } catch { }
			}
			foreach (Seg s in lista) Soltar(s);
			fin = true;
			hayDisco.Set();
			// Waits at most 2 s for the disk thread. The VolcarDisco that follows is serialized
			// with it by candDisco.
			try { if (hiloDisco != null) hiloDisco.Join(2000); } catch { }
			VolcarDisco();
		}
		/// <summary>
		/// Stops following one account. Fin ends its lane loop, and PulseAll wakes a lane blocked
		/// in Monitor.Wait so it sees Fin without waiting out its 500 ms timeout.
		/// </summary>
		private void Soltar(Seg s)
		{
			try { s.Cuenta.OrdenActualizada -= AlOrdenSeg; } catch { }
			s.Fin = true;
			Queue<Action> q = s.Cola;
			if (q != null) lock (q) { Monitor.PulseAll(q); }
		}

		// ================================================================= correspondencia
		// tamaño 0 no manda orden. El ratio en "fijo" se congela por cuenta+instrumento.
		private int EscalarL(Seg s, string instr, int q)
		{
			if (q <= 0) return 0;
			if (!s.C.Fijo) return Rz.Redondea(q * s.C.Valor);
			int pl; posCalc.TryGetValue(instr, out pl);
			double f;
			if (pl == 0 || !s.FFijo.TryGetValue(instr, out f)) { f = s.C.Valor / (pl == 0 ? q : Math.Abs(pl)); s.FFijo[instr] = f; }
			return Rz.Redondea(q * f);
		}
		/// <summary>
		/// Target follower position for a given leader position. In fixed mode the factor is frozen
		/// on first use and, unlike EscalarL, is not recomputed when the leader goes flat. Fixed 3
		/// first seen with a leader position of 2 gives f = 1.5, so a later leader position of 4
		/// passes 6 to Rz.Redondea.
		/// </summary>
		private int ObjetivoL(Seg s, string instr, int posLider)
		{
			if (posLider == 0) return 0;
			if (!s.C.Fijo) return Rz.Redondea(posLider * s.C.Valor);
			double f;
			if (!s.FFijo.TryGetValue(instr, out f)) { f = s.C.Valor / Math.Abs(posLider); s.FFijo[instr] = f; }
			return Rz.Redondea(posLider * f);
		}
		/// <summary>
		/// Global gate: the engine is started, the leader is connected, there is no global pause,
		/// no forced close window and no "flatten all".
		/// </summary>
		private bool ReplicandoL() { return arrancado && lider != null && liderOk && !cfg.Pausa && !enCierre && !planasForzadas; }
		/// <summary>
		/// Per-account gate: not paused, operable, not out on its daily limit, not flattened after
		/// a divergence, and not waiting on this instrument.
		/// </summary>
		private bool ElegibleL(Seg s, string instr)
		{
			return !s.C.Pausada && s.Permitida && !s.Fuera && !s.EsperaTodo && !s.Espera.Contains(instr);
		}
		private Seg SegDeL(ICuenta c)
		{
			// Matches by object reference, so a reconnected account with the same name but a new
			// object is not found here.
			for (int i = 0; i < segs.Count; i++) if (ReferenceEquals(segs[i].Cuenta, c)) return segs[i];
			return null;
		}
		private Seg SegPorNombreL(string n)
		{
			// Matches by name, ignoring case; this is how restored twins and replaced account
			// objects are found.
			for (int i = 0; i < segs.Count; i++) if (string.Equals(segs[i].C.Nombre, n, StringComparison.OrdinalIgnoreCase)) return segs[i];
			return null;
		}

		// ================================================================= órdenes de la líder
		public void AlOrdenLider(ICuenta c, EvOrden ev)
		{
			long t0 = Stopwatch.GetTimestamp();
			if (ev == null || ev.Orden == null) return;
			try
			{
				IOrden o = ev.Orden;
				// Orders named as the replicator's own are never copied back.
				if (Rz.EsNuestra(o.Nombre)) return;
				List<Paso> pasos = null;
				Mapa m = null;
				lock (cand)
				{
					if (!arrancado || !ReferenceEquals(c, lider)) return;
					if (cfg.Modo != Modo.Ordenes) return;     // en modo Ejecuciones nada se copia al leer la orden
					EstadoOrden est = ev.Estado;
					m = BuscarMapaL(o);
					bool repl = ReplicandoL();
					if (m == null)
					{
						// An unseen order is only adopted once it is past creation and not already
						// dead. One that is first seen Filled is copied with market twins, flagged
						// through comoMercado.
						if (est == EstadoOrden.Initialized || est == EstadoOrden.Unknown || est == EstadoOrden.Rejected
							|| est == EstadoOrden.Cancelled || Rz.Cancelando(est)) return;
						if (!repl) return;
						m = NuevoMapaL(o, ev, null);
						pasos = new List<Paso>();
						PlanAltasL(m, ev.Cantidad, est == EstadoOrden.Filled, pasos);
						// A fully filled first sighting marks the leader dead straight away, so
						// the map is removed as soon as its twins finish.
						if (est == EstadoOrden.Filled) { m.LiderViva = false; LiderLlenaL(m, ev, t0); }
						else if (est == EstadoOrden.PartFilled) LiderLlenaL(m, ev, t0);
					}
					else
					{
						if (est == EstadoOrden.Filled || est == EstadoOrden.PartFilled) LiderLlenaL(m, ev, t0);
						// The platform can assign the Id later than the first event; storing it
						// lets a restarted engine relink the order by Id.
						if (!string.IsNullOrEmpty(o.Id) && o.Id != m.IdLider) { m.IdLider = o.Id; estadoSucio = true; }
						pasos = PlanCambiosL(m, ev, repl);
					}
				}
				if (pasos != null && pasos.Count > 0) Ejecutar(pasos, t0, true);

				// Si la orden de la líder cambió mientras se enviaban las altas,
				// se replican esos cambios enseguida.
				if (pasos != null && pasos.Count > 0 && pasos[0].Tipo == 0)
				{
					// Sending the new twins can take time. The live order is read again
					// afterwards, and any difference from the stored quantity, limit or stop is
					// planned and sent at once without adding a latency sample.
					List<Paso> pasos2 = null;
					lock (cand)
					{
						EstadoOrden e = o.Estado;
						if (Rz.Viva(e) && !Rz.Cancelando(e) && e != EstadoOrden.Initialized && ReplicandoL())
							if (o.Cantidad != m.CantLider || o.Limite != m.Lim || o.Stop != m.Stop)
								pasos2 = PlanCambiosL(m, new EvOrden { Orden = o, Estado = e, Cantidad = o.Cantidad,
									Llenado = o.Llenado, Limite = o.Limite, Stop = o.Stop, PrecioMedio = o.PrecioMedio }, true);
					}
					if (pasos2 != null && pasos2.Count > 0) Ejecutar(pasos2, t0, false);
				}
			}
			catch (Exception e) { Log("AlOrdenLider: " + e); }
		}

		/// <summary>
		/// Records the leader's fill and average price. On the first Filled it stamps the time and
		/// writes CSV rows for twins that had already filled before the leader's event arrived.
		/// </summary>
		private void LiderLlenaL(Mapa m, EvOrden ev, long t)
		{
			m.LiderLlenado = ev.Llenado;
			m.LiderPrecio = ev.PrecioMedio;
			if (ev.Estado == EstadoOrden.Filled && m.TLiderFill == 0)
			{
				m.TLiderFill = t;
				foreach (Gemela g in m.G) FilaLlenadoL(m, g);
			}
		}

		// ================================================================= modo Ejecuciones
		public void AlEjecLider(ICuenta c, EvEjec x)
		{
			long t0 = Stopwatch.GetTimestamp();
			if (x == null || x.Cantidad == 0 || Rz.EsNuestra(x.NombreOrden)) return;
			try
			{
				List<Paso> pasos = null;
				lock (cand)
				{
					if (!arrancado || !ReferenceEquals(c, lider)) return;
					int pl;
					posCalc.TryGetValue(x.Instrumento, out pl);
					pl += x.Cantidad;
					posCalc[x.Instrumento] = pl;
					tUltEjec = t0; instrPanel = x.Instrumento;
					if (cfg.Modo != Modo.Ejecuciones || !ReplicandoL()) return;
					pasos = new List<Paso>();
					FotoEvento ev = EvL(0, (x.Cantidad > 0 ? "Compra " : "Venta ") + Math.Abs(x.Cantidad)
						+ " ejecutada a " + Rz.Num(x.Precio), "");
					int n = 0;
					for (int i = 0; i < segs.Count; i++)
					{
						Seg s = segs[i];
						if (!ElegibleL(s, x.Instrumento)) continue;
						int obj = ObjetivoL(s, x.Instrumento, pl);
						int act;
						// Mandado, the last target already sent, is preferred over PosCache
						// because PosCache is only refreshed each pulse, and two quick executions
						// would otherwise resend the same quantity.
						if (!s.Mandado.TryGetValue(x.Instrumento, out act)) s.PosCache.TryGetValue(x.Instrumento, out act);
						int tam = obj - act;
						if (tam == 0) { saltadas++; Csv("SALTADA", "", x.Instrumento, s.C.Nombre, "ejecucion", 0, double.NaN, "tamaño 0"); continue; }
						s.Mandado[x.Instrumento] = obj;
						pasos.Add(new Paso { Tipo = 3, S = s, Instr = x.Instrumento, Cant = tam, Nombre = Rz.N_EJEC, Causa = "ejecucion" });
						n++;
					}
					ev.Meta = "Copiando la ejecución en " + n + " cuenta" + (n == 1 ? "" : "s");
				}
				if (pasos != null && pasos.Count > 0) Ejecutar(pasos, t0, true);
			}
			catch (Exception e) { Log("AlEjecLider: " + e); }
		}

		/// <summary>
		/// Looks up by order object first. Otherwise it searches the maps restored from disk that
		/// have no leader object yet, and the first with the same Id is linked to this object and
		/// indexed.
		/// </summary>
		private Mapa BuscarMapaL(IOrden o)
		{
			Mapa m;
			if (porOrden.TryGetValue(o, out m)) return m;
			string id = o.Id;
			if (string.IsNullOrEmpty(id)) return null;
			foreach (Mapa x in porToken.Values)
				if (x.Lider == null && x.IdLider == id)
				{
					x.Lider = o; x.Enlazado = true; porOrden[o] = x; return x;
				}
			return null;
		}
		private Mapa NuevoMapaL(IOrden o, EvOrden ev, string token)
		{
			// A token passed in comes from an existing twin name and keeps those twins attached.
			// Otherwise a new token is the start prefix plus a base-36 counter.
			Mapa m = new Mapa
			{
				Token = token ?? (semilla + Base36(++contador)),
				Lider = o,
				IdLider = o.Id ?? "",
				Instrumento = o.Instrumento,
				Accion = o.Accion,
				Tipo = o.Tipo,
				Tif = o.Tif,
				Gtd = o.Gtd,
				OcoLider = o.Oco ?? "",
				CantLider = ev.Cantidad,
				Lim = ev.Limite,
				Stop = ev.Stop,
			};
			porOrden[o] = m;
			porToken[m.Token] = m;
			instrPanel = m.Instrumento;
			m.Desc = Describe(m);
			m.Ev = EvL(0, m.Desc, "Enviando…");
			estadoSucio = true;
			return m;
		}
		/// <summary>
		/// Panel text for the leader order. Any type outside the four listed ones is described as
		/// MIT using its stop price.
		/// </summary>
		private static string Describe(Mapa m)
		{
			string acc = Rz.Signo(m.Accion) > 0 ? "Compra" : "Venta";
			switch (m.Tipo)
			{
				case TipoOrden.Market: return acc + " " + m.CantLider + " a mercado";
				case TipoOrden.Limit: return acc + " " + m.CantLider + " límite en " + Rz.Num(m.Lim);
				case TipoOrden.StopMarket: return acc + " " + m.CantLider + " stop en " + Rz.Num(m.Stop);
				case TipoOrden.StopLimit: return acc + " " + m.CantLider + " stop-límite en " + Rz.Num(m.Stop) + " / " + Rz.Num(m.Lim);
				default: return acc + " " + m.CantLider + " MIT en " + Rz.Num(m.Stop);
			}
		}

		/// <summary>
		/// Adds one Gemela per follower that has none yet. Ineligible followers and those whose
		/// scaled size is 0 are marked Saltada, so later retries and recreations skip them for this
		/// map. Nombre "M" tells EjecutarPaso to send a Day market order without limit, stop or
		/// OCO.
		/// </summary>
		private void PlanAltasL(Mapa m, int cant, bool comoMercado, List<Paso> pasos)
		{
			for (int i = 0; i < segs.Count; i++)
			{
				Seg s = segs[i];
				if (m.De(s) != null) continue;
				Gemela g = new Gemela { S = s, SegNombre = s.C.Nombre }; m.G.Add(g);
				if (!ElegibleL(s, m.Instrumento)) { g.Saltada = true; continue; }
				int tam = EscalarL(s, m.Instrumento, cant);
				if (tam <= 0)
				{
					g.Saltada = true; saltadas++;
					Csv("SALTADA", m.IdLider, m.Instrumento, s.C.Nombre, "alta", 0, double.NaN, "tamaño " + s.C.TextoTam() + " de " + cant + " = 0");
					EvL(1, s.C.Nombre + ": orden saltada", "Con tamaño " + s.C.TextoTam() + ", " + cant + " contrato" + (cant == 1 ? "" : "s") + " dan 0");
					continue;
				}
				pasos.Add(new Paso { Tipo = 0, S = s, M = m, G = g, Cant = tam, Lim = m.Lim, Stop = m.Stop, Nombre = comoMercado ? "M" : "" });
			}
		}

		/// <summary>
		/// Plans cancels, re-creations or changes for an existing map from one leader order event,
		/// and sets LiderViva and CancelPedida to match.
		/// </summary>
		private List<Paso> PlanCambiosL(Mapa m, EvOrden ev, bool repl)
		{
			List<Paso> pasos = new List<Paso>();
			EstadoOrden est = ev.Estado;

			// terminó o se está cancelando
			if (est == EstadoOrden.Cancelled || est == EstadoOrden.Rejected || Rz.Cancelando(est))
			{
				if (est == EstadoOrden.Cancelled || est == EstadoOrden.Rejected) { m.LiderViva = false; estadoSucio = true; }
				bool hermana = false;
				if (m.OcoLider.Length > 0 && est != EstadoOrden.Rejected)
					foreach (Mapa x in porToken.Values)
						if (!ReferenceEquals(x, m) && x.OcoLider == m.OcoLider && x.LiderLlenado > 0) { hermana = true; break; }
				if (!m.CancelPedida && repl && !hermana)
				{
					m.CancelPedida = true; estadoSucio = true;
					int n = 0;
					foreach (Gemela g in m.G) if (g.Activa && g.S != null) { pasos.Add(new Paso { Tipo = 2, S = g.S, M = m, G = g, Orden = g.Orden }); n++; }
					if (n > 0) m.Ev = EvL(0, "Cancelada: " + m.Desc, "Cancelando en " + n + " cuenta" + (n == 1 ? "" : "s"));
				}
				// Removes the map only when the leader is no longer alive and no twin is active. A
				// cancel that is still pending keeps it.
				LimpiarL(m);
				return pasos;
			}
			if (est == EstadoOrden.Filled) { m.LiderViva = false; estadoSucio = true; LimpiarL(m); return pasos; }
			if (est == EstadoOrden.Initialized || est == EstadoOrden.Unknown) return pasos;

			m.LiderViva = true;
			if (!repl) return pasos;
			// Remaining leader quantity, used only when the order comes back alive after a
			// requested cancel.
			int nuevoP = ev.Cantidad - ev.Llenado;

			// …y volvió a estar viva
			if (m.CancelPedida)
			{
				m.CancelPedida = false; estadoSucio = true;
				// Twins that are no longer active and not filled are sent again with the remaining
				// quantity. Leader total 5 with 2 filled re-creates x1 twins for 3.
				foreach (Gemela g in m.G)
					if (g.S != null && !g.Saltada && !g.Activa && g.Estado != EstadoOrden.Filled && ElegibleL(g.S, m.Instrumento))
					{
						int t = EscalarL(g.S, m.Instrumento, nuevoP);
						if (t > 0) pasos.Add(new Paso { Tipo = 0, S = g.S, M = m, G = g, Cant = t, Lim = ev.Limite, Stop = ev.Stop });
					}
				m.CantLider = ev.Cantidad; m.Lim = ev.Limite; m.Stop = ev.Stop;
				return pasos;
			}

			// cambios del líder
			if (ev.Cantidad == m.CantLider && ev.Limite == m.Lim && ev.Stop == m.Stop) return pasos;
			string causa = ev.Stop != m.Stop ? ("Stop movido de " + Rz.Num(m.Stop) + " a " + Rz.Num(ev.Stop))
				: ev.Limite != m.Lim ? ("Límite movido de " + Rz.Num(m.Lim) + " a " + Rz.Num(ev.Limite))
				: ("Cantidad cambiada de " + m.CantLider + " a " + ev.Cantidad);
			m.CantLider = ev.Cantidad; m.Lim = ev.Limite; m.Stop = ev.Stop;
			estadoSucio = true;
			m.Desc = Describe(m);
			int n2 = 0;
			// Each active twin not already cancelling is resized to the scaled new total. If that
			// total is at or below what the twin has already filled, it is cancelled instead. A
			// twin filled 2 whose new target is 2 gets a cancel; a new target of 4 gets a change
			// to 4.
			foreach (Gemela g in m.G)
			{
				if (g.S == null || !g.Activa || Rz.Cancelando(g.Estado)) continue;
				int q = EscalarL(g.S, m.Instrumento, ev.Cantidad);
				if (q <= g.Llenado) pasos.Add(new Paso { Tipo = 2, S = g.S, M = m, G = g, Orden = g.Orden });
				else { pasos.Add(new Paso { Tipo = 1, S = g.S, M = m, G = g, Orden = g.Orden, Cant = q, Lim = ev.Limite, Stop = ev.Stop }); n2++; }
			}
			if (n2 > 0) m.Ev = EvL(0, causa, "Replicando en " + n2 + " cuenta" + (n2 == 1 ? "" : "s"));
			return pasos;
		}

		// ================================================================= llenados y latencia
		private void FilaLlenadoL(Mapa m, Gemela g)
		{
			if (g.FilaCsv || m.TLiderFill == 0 || g.TFill == 0 || g.Estado != EstadoOrden.Filled) return;
			g.FilaCsv = true;
			double tick = 0.0;
			try { if (lider != null) tick = lider.Tick(m.Instrumento); } catch { }
			double dif = tick > 0 ? (g.Precio - m.LiderPrecio) / tick * Rz.Signo(m.Accion) : double.NaN;
			// Time between the leader fill and the twin fill, in milliseconds. It is negative when
			// the twin filled first.
			double ms = (g.TFill - m.TLiderFill) * K;
			// Session counters: rows with a known tick difference, the sum of absolute
			// differences, and rows at the same price.
			if (!double.IsNaN(dif)) { fills++; sumaDif += Math.Abs(dif); if (Math.Abs(dif) < 1e-9) fillsMismo++; }
			if (g.S != null) { g.S.UltDif = dif; g.S.UltMsFills = ms; }
			Csv("LLENADO", m.IdLider, m.Instrumento, g.SegNombre, Rz.Signo(m.Accion) > 0 ? "compra" : "venta", g.Llenado, g.MsEnvio, "", m.LiderPrecio, g.Precio, dif, ms);
			if (m.Ev != null)
			{
				// Rebuilds the leader event's summary over non-skipped twins: how many have a fill
				// row, and their mean absolute tick difference.
				int ll = 0, n = 0; double d = 0; int dn = 0;
				foreach (Gemela x in m.G) if (!x.Saltada) { n++; if (x.FilaCsv) { ll++; if (x.S != null && !double.IsNaN(x.S.UltDif)) { d += Math.Abs(x.S.UltDif); dn++; } } }
				m.Ev.Meta = "Llenadas " + ll + " de " + n + (dn > 0 ? " · " + (d / dn).ToString("0.##", Rz.Es) + " ticks de diferencia" : "");
			}
		}
		private void LimpiarL(Mapa m)
		{
			// Twin events can arrive after the leader order ended, so the map is kept until every
			// twin is inactive too.
			if (m.LiderViva) return;
			foreach (Gemela g in m.G) if (g.Activa) return;
			if (porToken.Remove(m.Token))
			{
				if (m.Lider != null) porOrden.Remove(m.Lider);
				estadoSucio = true;
			}
		}

		// ================================================================= órdenes de las cuentas
		public void AlOrdenSeg(ICuenta c, EvOrden ev)
		{
			if (ev == null || ev.Orden == null) return;
			IOrden o = ev.Orden;
			if (!Rz.EsNuestra(o.Nombre)) return;
			long t0 = Stopwatch.GetTimestamp();
			try
			{
				lock (cand)
				{
					Seg s = SegDeL(c);
					if (s == null) return;
					EstadoOrden est = ev.Estado;
					string tok = Rz.TokenDe(o.Nombre);
					if (tok == null) // orden propia (ajuste, aplanar)
					{
						if (Rz.Terminal(est))
						{
							s.Propias.Remove(o);
							if (est == EstadoOrden.Rejected)
							{
								// Every rejected own order counts toward MAX_RECHAZOS_AJUSTE, and
								// any own fill resets the count.
								s.RechazosAjuste++;
								s.Motivo = "Orden rechazada" + (string.IsNullOrEmpty(ev.Comentario) ? "" : ": " + ev.Comentario);
								EvL(2, s.C.Nombre + ": " + (o.Nombre == Rz.N_AJUSTE ? "corrección" : "orden") + " rechazada", string.IsNullOrEmpty(ev.Comentario) ? "Las demás cuentas siguen" : ev.Comentario);
								Csv("RECHAZADA", "", o.Instrumento, s.C.Nombre, o.Nombre, ev.Cantidad, double.NaN, ev.Comentario);
								if (o.Nombre == Rz.N_EJEC) s.Mandado.Remove(o.Instrumento);  // el próximo tick lo reintenta
							}
							else if (est == EstadoOrden.Filled) { s.RechazosAjuste = 0; if (s.Motivo.StartsWith("Orden rechazada") || s.Motivo.StartsWith("Corrección")) s.Motivo = ""; }
						}
						else if (!s.Propias.Contains(o)) s.Propias.Add(o);
						return;
					}
					Mapa m;
					if (!porToken.TryGetValue(tok, out m)) return;
					Gemela g = m.De(s);
					if (g == null) return;
					// The first order carrying the token is attached to the twin. A different
					// object with the same token is ignored here and later cancelled by
					// reconciliation as a duplicate.
					if (g.Orden == null) g.Orden = o; else if (!ReferenceEquals(g.Orden, o)) return;
					g.S = s; g.Estado = est; g.Llenado = ev.Llenado;
					if (ev.PrecioMedio > 0) g.Precio = ev.PrecioMedio;
					if (est == EstadoOrden.Rejected)
					{
						if (!g.Rechazada)
						{
							g.Rechazada = true;
							// CuentaRech makes sure a rejection adds to rechSinResolver once and
							// is removed once when the order is accepted.
							if (!g.CuentaRech) { g.CuentaRech = true; rechSinResolver++; }
							s.Motivo = "Orden rechazada" + (string.IsNullOrEmpty(ev.Comentario) ? "" : ": " + ev.Comentario);
							EvL(2, s.C.Nombre + " rechazó la orden",
								(string.IsNullOrEmpty(ev.Comentario) ? "" : ev.Comentario + " · ") + "Las demás cuentas siguen");
							Csv("RECHAZADA", m.IdLider, m.Instrumento, s.C.Nombre, "gemela", g.Cant, g.MsEnvio, ev.Comentario);
						}
					}
					else if (est == EstadoOrden.Accepted || est == EstadoOrden.Working || est == EstadoOrden.Filled || est == EstadoOrden.PartFilled)
					{
						// el rechazo se da por resuelto cuando la cuenta acepta la orden
						if (g.CuentaRech) { g.CuentaRech = false; rechSinResolver = Math.Max(0, rechSinResolver - 1); }
						if (s.Motivo.StartsWith("Orden rechazada") || s.Motivo.StartsWith("No se pudo")) s.Motivo = "";
					}
					// The fill time is taken on the first Filled event only; FilaLlenadoL then
					// writes the row if the leader fill is also known.
					if (est == EstadoOrden.Filled && g.TFill == 0) { g.TFill = t0; FilaLlenadoL(m, g); }
					// Terminal states may leave the map with no active twin, and LimpiarL then
					// drops it.
					if (Rz.Terminal(est)) LimpiarL(m);
				}
			}
			catch (Exception e) { Log("AlOrdenSeg: " + e); }
		}

		// ================================================================= envíos
		// Las cuentas en carril lento se encolan; las demás se envían en línea.
		private void Ejecutar(List<Paso> pasos, long t0, bool medir)
		{
			// Only inline sends give a latency. When medir is set the worst one is sampled once
			// per batch, and lane sends never contribute.
			double peor = -1;
			for (int i = 0; i < pasos.Count; i++)
			{
				Paso p = pasos[i]; Seg s = p.S;
				if (s.Lenta) Encolar(s, p, t0);
				else { double ms = EjecutarPaso(p, t0); if (ms > peor) peor = ms; }
			}
			if (medir && peor >= 0) lock (cand) MuestraL(peor);
		}
		/// <summary>
		/// Adds one latency sample. With 48 samples stored, a 49th drops the oldest and goes into
		/// the last slot.
		/// </summary>
		private void MuestraL(double ms)
		{
			msSuma += ms; msN++; if (double.IsNaN(msPeor) || ms > msPeor) msPeor = ms;
			if (msSerieN < msSerie.Length) msSerie[msSerieN++] = ms;
			else { Array.Copy(msSerie, 1, msSerie, 0, msSerie.Length - 1); msSerie[msSerie.Length - 1] = ms; }
		}

		/// <summary>
		/// Runs one step against its account: type 0 creates and sends a twin, 1 changes an order,
		/// 2 cancels one, anything else sends an own market order whose side comes from the sign of
		/// Cant. ms runs from t0, the triggering event, while resp covers only this call and
		/// decides lane switching. It returns ms on success and -1 on failure.
		/// </summary>
		private double EjecutarPaso(Paso p, long t0)
		{
			Seg s = p.S; ICuenta c = s.Cuenta;
			Mapa m = p.M;
			long ta = Stopwatch.GetTimestamp();
			bool ok = false; string err = null;
			try
			{
				if (!EsCuentaPermitida(c)) { err = "cuenta no operable"; }
				else if (!c.Conectada) { err = "conexión caída"; }
				else if (p.Tipo == 0)
				{
					bool merc = p.Nombre == "M";
					// A market twin ("M") is sent as a Day market order with no prices and no OCO.
					// Otherwise the twin copies the leader's type, TIF, GTD date and prices, plus
					// a per-account OCO id.
					IOrden o = c.CrearOrden(m.Instrumento, m.Accion, merc ? TipoOrden.Market : m.Tipo, merc ? Tif.Day : m.Tif, p.Cant,
						merc ? 0 : p.Lim, merc ? 0 : p.Stop, merc ? "" : OcoGemela(m, s, p.G), "RZR-" + m.Token, merc ? Rz.SinFecha : m.Gtd);
					if (o == null) { err = "No se pudo crear la orden: " + m.Instrumento + " no está disponible en esta conexión"; }
					else
					{
						// The twin is reset under the lock before Enviar, because the account may
						// raise AlOrdenSeg events during Enviar and they have to find fresh
						// fields.
						lock (cand) { p.G.Orden = o; p.G.Cant = p.Cant; p.G.Estado = EstadoOrden.Initialized; p.G.Rechazada = false; p.G.Recrear = false; p.G.TicksHuerfana = 0; p.G.Llenado = 0; p.G.TFill = 0; p.G.FilaCsv = false; }
						c.Enviar(o); ok = true;
					}
				}
				else if (p.Tipo == 1) { c.Cambiar(p.Orden, p.Cant, p.Lim, p.Stop); ok = true; }
				else if (p.Tipo == 2) { c.Cancelar(p.Orden); ok = true; }
				else
				{
					// Own market order: a positive Cant buys and a negative one sells |Cant|. It
					// is added to Propias before it is sent, so a fast terminal event finds it
					// there.
					IOrden o = c.CrearOrden(p.Instr, p.Cant > 0 ? AccionOrden.Buy : AccionOrden.Sell, TipoOrden.Market, Tif.Day, Math.Abs(p.Cant), 0, 0, "", p.Nombre, Rz.SinFecha);
					if (o == null) { err = "No se pudo crear la orden: " + p.Instr + " no está disponible en esta conexión"; }
					else { lock (cand) s.Propias.Add(o); c.Enviar(o); ok = true; }
				}
			}
			catch (Exception e) { err = "No se pudo enviar: " + e.Message; }
			long tf = Stopwatch.GetTimestamp();
			double ms = (tf - t0) * K, resp = (tf - ta) * K;
			string acc = p.Tipo == 0 ? "ALTA" : p.Tipo == 1 ? "CAMBIO" : p.Tipo == 2 ? "CANCELA"
				: p.Nombre == Rz.N_AJUSTE ? "AJUSTE" : p.Nombre == Rz.N_APLANAR ? "APLANAR" : "EJECUCION";
			// Every step writes one CSV row; a failed step is recorded as ERROR together with its
			// reason.
			Csv(ok ? acc : "ERROR", m != null ? m.IdLider : "", m != null ? m.Instrumento : p.Instr, s.C.Nombre, acc.ToLowerInvariant(), p.Cant, ms, err ?? p.Causa);
			lock (cand)
			{
				s.UltMsEnvio = ms;
				if (p.Tipo == 0)
				{
					// Every attempted twin creation counts as expected, and a failed send counts
					// as an unresolved rejection, so Replicadas drops.
					esperadas++;
					p.G.MsEnvio = ms;
					if (!ok) { p.G.Rechazada = true; if (!p.G.CuentaRech) { p.G.CuentaRech = true; rechSinResolver++; } }
					if (m.Ev != null)
					{
						int nr = 0, n = 0; double me = 0;
						foreach (Gemela g in m.G) if (!g.Saltada) { n++; if (g.Orden != null && !double.IsNaN(g.MsEnvio)) { nr++; if (g.MsEnvio > me) me = g.MsEnvio; } }
						// The "Replicada en" summary is not written once a "Llenadas" summary has
						// already been set, so fill information is never overwritten.
						if (!m.Ev.Meta.StartsWith("Llenadas"))
							m.Ev.Meta = "Replicada en " + nr + " de " + n + " · " + me.ToString("0.0#", Rz.Es) + " ms";
					}
				}
				else if (p.Tipo == 1 && m != null && m.Ev != null)
				{
					if (ok) m.Ev.Meta = m.Ev.Meta.StartsWith("Replicando")
						? m.Ev.Meta.Replace("Replicando", "Replicado") + " · " + ms.ToString("0.0#", Rz.Es) + " ms" : m.Ev.Meta;
				}
				if (!ok) { s.Motivo = err; EvL(2, s.C.Nombre + ": " + err, "Las demás cuentas siguen sin esperarla"); }
				// A slow response resets the fast streak and, the first time, moves the account to
				// its lane.
				if (resp > UMBRAL_LENTO_MS)
				{
					s.Rapidas = 0; if (!s.Lenta) { s.Lenta = true; EvL(1, s.C.Nombre + " responde lento (" + resp.ToString("0", Rz.Es) + " ms)", "Pasa a su propio carril: las demás cuentas no la esperan"); }
				}
				else if (s.Lenta)
				{
					// solo se libera cuando su cola ya está vacía
					if (++s.Rapidas >= RAPIDAS_PARA_VOLVER && Thread.VolatileRead(ref s.EnCarril) <= 1)
					{ s.Lenta = false; s.Rapidas = 0; EvL(0, s.C.Nombre + " vuelve a responder rápido", "Vuelve al envío en línea"); }
				}
			}
			return ok ? ms : -1;
		}
		/// <summary>
		/// Twins of orders in the same leader OCO group get the same OCO id within one account, and
		/// different ids across accounts. A retried twin adds "-rN" so it does not reuse the group
		/// of its rejected attempt.
		/// </summary>
		private string OcoGemela(Mapa m, Seg s, Gemela g)
		{
			if (string.IsNullOrEmpty(m.OcoLider)) return "";
			string baseId = "RZR-" + Corto(m.OcoLider) + "-" + Corto(s.C.Nombre);
			return g != null && g.Reintentos > 0 ? baseId + "-r" + g.Reintentos : baseId;
		}
		/// <summary>
		/// 64-bit xor-multiply hash of the text, masked to non-negative and written in base 36,
		/// giving a short id of stable length range.
		/// </summary>
		private static string Corto(string t)
		{
			ulong h = 14695981039346656037UL;
			foreach (char ch in t) { h = unchecked((h ^ ch) * 1099511628211UL); }
			return Base36((long)(h & 0x7fffffffffffffffUL));
		}

		/// <summary>
		/// The queue and its thread are created on first use and reused afterwards. EnCarril rises
		/// before the step is queued, so EsperarCarriles and LicenciaL see pending work at once,
		/// and it falls in the finally block after the step runs, even if it throws.
		/// </summary>
		private void Encolar(Seg s, Paso p, long t0)
		{
			Queue<Action> q;
			lock (cand)
			{
				if (s.Cola == null)
				{
					s.Cola = new Queue<Action>();
					s.Hilo = new Thread(() => Carril(s)) { IsBackground = true, Name = "RZR-carril-" + s.C.Nombre };
					s.Hilo.Start();
				}
				q = s.Cola;
			}
			Interlocked.Increment(ref s.EnCarril);
			lock (q)
			{
				q.Enqueue(delegate
				{
					try { EjecutarPaso(p, t0); } finally { Interlocked.Decrement(ref s.EnCarril); }
				});
				Monitor.Pulse(q);
			}
		}

		/// <summary>
		/// Runs the queued steps one by one in FIFO order. The 500 ms wait timeout lets the loop
		/// notice Fin or the global stop, and an exception is logged without ending the lane.
		/// </summary>
		private void Carril(Seg s)
		{
			Queue<Action> q = s.Cola;
			while (!s.Fin && !fin)
			{
				Action a = null;
				lock (q)
				{
					if (q.Count == 0) Monitor.Wait(q, 500);
					if (q.Count > 0) a = q.Dequeue();
				}
				if (a != null) try { a(); } catch (Exception e) { Log("carril: " + e.Message); }
			}
		}

		// ================================================================= pulso (1 s)
		public void Pulso() { Pulso(false); }
		/// <summary>
		/// Account reads happen without the lock because platform calls can be slow. The lock is
		/// then taken once to update caches, the license rule and reconciliation, and the resulting
		/// flattenings and steps are sent outside it.
		/// </summary>
		public void Pulso(bool forzarReconc)
		{
			if (Interlocked.Exchange(ref enPulso, 1) == 1) return;   // el anterior sigue en curso
			try
			{
				if (!arrancado) return;
				DateTime ahora = Ahora();
				RefrescarCuentas();
				ICuenta l; List<Seg> lista;
				lock (cand) { l = liderOk ? lider : null; lista = new List<Seg>(segs); }
				Lectura ll = l != null ? Leer(l) : null;
				var lecturas = new Dictionary<Seg, Lectura>();
				foreach (Seg s in lista) lecturas[s] = Leer(s.Cuenta);

				double pv = 0; string ins = null;
				lock (cand) ins = instrPanel;
				// The panel instrument is the leader's first non-zero position, falling back to
				// the instrument of the last leader activity.
				if (l != null && ll.Ok)
				{
					foreach (PosInfo p in ll.Pos) if (p.Cantidad != 0) { ins = p.Instrumento; break; }
					if (!string.IsNullOrEmpty(ins)) try { l.Tick(ins); pv = l.ValorPunto(ins); } catch { }
				}
				List<Paso> pasos = new List<Paso>();
				List<Seg> aplanar = new List<Seg>();

				// licencia: aquí solo se consulta. Mientras esté pendiente no se entra en pausa.
				string lm = "";
				bool pend = false;
				Func<string> fLic = LicMotivo;
				if (fLic != null)
				{
					try { lm = fLic() ?? ""; Func<bool> fPend = LicPendiente; pend = lm.Length > 0 && fPend != null && fPend(); }
					catch (Exception e) { lm = ""; Log("licencia: " + e.Message); }
				}
				lock (cand)
				{
					if (!arrancado) return;
					// Reconciliation runs at most about once per second unless forced. A clock
					// that moved backwards also triggers it, so it never stalls.
					bool rc = forzarReconc || (ahora - ultReconc).TotalMilliseconds >= 990 || ahora < ultReconc;
					if (rc) ultReconc = ahora;
					CachesL(ahora, l, ll, lecturas, ins, pv);
					// It keeps running after the license function is removed while an old reason
					// is still latched, so the "license OK" message can still be shown.
					if (fLic != null || licMotivo.Length > 0) LicenciaL(lm, pend, ll, lecturas, pasos);
					if (rc) ReconciliarL(ahora, ll, lecturas, pasos, aplanar);
				}
				foreach (Seg s in aplanar) AplanarCuenta(s, "límite o cierre");
				if (pasos.Count > 0) Ejecutar(pasos, Stopwatch.GetTimestamp(), false);
				if (DiscoEnHilo) hayDisco.Set();
			}
			catch (Exception e) { Log("Pulso: " + e); }
			finally { Interlocked.Exchange(ref enPulso, 0); }
		}

		// Sin licencia cada cuenta que copia entra en pausa en cuanto queda plana y
		// sin órdenes en curso; se cancelan sus gemelas pendientes. Mientras tenga
		// operación abierta sigue replicando. La posición abierta no se toca.
		private void LicenciaL(string lm, bool pend, Lectura ll, Dictionary<Seg, Lectura> ls, List<Paso> pasos)
		{
			if (lm != licMotivo)
			{
				// "License OK" is announced only when a failure reason clears outside a pending
				// check.
				if (lm.Length == 0 && licMotivo.Length > 0 && !licPend)
					EvL(0, "Licencia en regla", "Ya puedes reanudar las cuentas que quieras");
				licMotivo = lm; licAvisoAbierta = false;
			}
			licPend = pend;
			if (lm.Length == 0 || pend) return;

			bool hay = false;
			foreach (KeyValuePair<string, int> kv in posCalc) if (kv.Value != 0) hay = true;
			if (ll != null && ll.Ok) foreach (PosInfo p in ll.Pos) if (p.Cantidad != 0) hay = true;
			int enGracia = 0, pausadas = 0;
			foreach (Seg s in segs)
			{
				if (s.C.Pausada || !s.Permitida) continue;
				bool abierta = hay;
				Lectura l2;
				if (!ls.TryGetValue(s, out l2) || !l2.Ok) abierta = true;
				else
				{
					foreach (PosInfo p in l2.Pos) if (p.Cantidad != 0) abierta = true;
					foreach (IOrden o in l2.Vivas)
						try { if (Rz.EsNuestra(o.Nombre) && (Rz.Transito(o.Estado) || o.Tipo == TipoOrden.Market)) abierta = true; }
						catch { abierta = true; }
				}
				foreach (IOrden o in s.Propias) try { if (!Rz.Terminal(o.Estado)) abierta = true; } catch { }
				if (Thread.VolatileRead(ref s.EnCarril) > 0) abierta = true;
				if (abierta) { enGracia++; continue; }
				s.C.Pausada = true; cfgSucia = true;
				// The pause clears every waiting and check state, so the account starts clean when
				// it is resumed.
				s.Estado = EstadoSeg.EnPausa; s.Espera.Clear(); s.EsperaTodo = false; s.Chequeos.Clear();
				int n = 0;
				foreach (Mapa m in porToken.Values)
				{
					Gemela g = m.De(s);
					if (g != null && g.Activa && !Rz.Cancelando(g.Estado))
					{
						pasos.Add(new Paso { Tipo = 2, S = s, M = m, G = g, Orden = g.Orden, Causa = "sin licencia" });
						n++;
					}
					// Twins are marked Saltada so reconciliation neither retries nor recreates
					// them while the account is paused.
					if (g != null) g.Saltada = true;
				}
				Csv("LICENCIA", "", "", s.C.Nombre, "pausa", n, double.NaN, lm);
				pausadas++;
			}
			if (enGracia > 0 && !licAvisoAbierta)
			{
				licAvisoAbierta = true;
				EvL(1, "Licencia: " + lm.ToLowerInvariant(), "Hay una operación abierta: la réplica sigue hasta quedar plana y entonces se detiene");
				Csv("LICENCIA", "", "", "", "aviso", enGracia, double.NaN, lm);
			}
			if (pausadas > 0)
				EvL(2, "Licencia: " + lm.ToLowerInvariant(), pausadas + " cuenta" + (pausadas == 1 ? "" : "s") + " en pausa · " + TEXTO_LIC);
		}

		/// <summary>
		/// A disconnected account or a read exception gives Ok = false with empty lists, and
		/// callers skip accounts that are not Ok.
		/// </summary>
		private static Lectura Leer(ICuenta c)
		{
			Lectura r = new Lectura();
			try
			{
				if (!c.Conectada) return r;
				r.Pos = c.Posiciones() ?? new List<PosInfo>();
				r.Vivas = c.OrdenesVivas() ?? new List<IOrden>();
				r.Real = c.Realizado; r.NoReal = c.NoRealizado; r.Ok = true;
			}
			catch { r.Ok = false; }
			return r;
		}

		// ================================================================= conexiones
		public void RefrescarCuentas()
		{
			List<ICuenta> lista;
			try { lista = prov.Todas() ?? new List<ICuenta>(); }
			catch (Exception e) { Log("cuentas: " + e.Message); return; }
			var validas = new List<ICuenta>();
			foreach (ICuenta c in lista)
				try { if (c != null && c.Conectada && !string.IsNullOrEmpty(c.Nombre)) validas.Add(c); }
				catch { }

			List<Seg> fuera = new List<Seg>();
			List<ICuenta> nuevas = new List<ICuenta>();
			ICuenta anterior = null, suscribir = null;
			lock (cand)
			{
				if (!arrancado) return;
				List<string> visib = new List<string>();
				foreach (ICuenta c in validas) visib.Add(c.Nombre);
				visib.Sort(StringComparer.OrdinalIgnoreCase);
				cuentasLider = visib;
				// líder
				ICuenta nueva = null;
				foreach (ICuenta c in validas) if (string.Equals(c.Nombre, cfg.Lider, StringComparison.OrdinalIgnoreCase)) nueva = c;
				// A new leader object makes every map unlinked, so EnlazarLiderL matches them
				// again against the new object's live orders. posCalc is reset as well.
				if (!ReferenceEquals(lider, nueva) && nueva != null)
				{
					// cambia el objeto de la cuenta líder
					anterior = lider; suscribir = nueva;
					lider = nueva; liderOk = true;
					posCalc.Clear(); tUltEjec = 0;
					// Enlazado is cleared here, so the orphan rule does not cancel twins of these
					// maps before relinking.
					foreach (Mapa m in porToken.Values) { if (m.Lider != null) { porOrden.Remove(m.Lider); m.Lider = null; m.Enlazado = false; } }
					EvL(3, "Cuenta líder: " + nueva.Nombre, "Conectada (" + (nueva.Conexion ?? "") + ")");
				}
				else if (nueva == null && liderOk)
				{
					liderOk = false;
					EvL(2, "La cuenta líder " + cfg.Lider + " perdió la conexión", "La réplica espera; las órdenes ya puestas en las cuentas se quedan");
				}
				else if (nueva != null && !liderOk)
				{
					liderOk = true;
					EvL(0, "La cuenta líder " + cfg.Lider + " volvió", "Se reanuda la réplica");
				}

				// fuera las que ya no conectan
				for (int i = segs.Count - 1; i >= 0; i--)
				{
					Seg s = segs[i];
					// A follower that has just been named leader leaves the follower list, as does
					// a disconnected one.
					bool sigue = validas.Contains(s.Cuenta) && !string.Equals(s.C.Nombre, cfg.Lider, StringComparison.OrdinalIgnoreCase);
					if (sigue) continue;
					segs.RemoveAt(i); fuera.Add(s);
					foreach (Mapa m in porToken.Values)
					{
						Gemela g = m.De(s);
						// Its twins are removed from every map, so nothing is recreated for that
						// account.
						if (g != null) m.G.Remove(g);
					}
					// sale de la réplica y queda en pausa hasta que se reanude a mano
					if (!string.Equals(s.C.Nombre, cfg.Lider, StringComparison.OrdinalIgnoreCase))
					{
						bool estaba = !s.C.Pausada;
						s.C.Pausada = true;
						cfgSucia = true;
						EvL(2, "Conexión caída: " + s.C.Nombre + (string.IsNullOrEmpty(s.Cuenta.Conexion) ? "" : " (" + s.Cuenta.Conexion + ")"),
							estaba ? "Sale de la réplica; al volver entrará en pausa. Las demás siguen" : "Sale de la lista");
						Csv("CONEXION", "", "", s.C.Nombre, "caida", 0, double.NaN, s.Cuenta.Conexion);
					}
				}

				// nuevas
				foreach (ICuenta c in validas)
				{
					if (string.Equals(c.Nombre, cfg.Lider, StringComparison.OrdinalIgnoreCase)) continue;
					if (SegDeL(c) != null) continue;
					// una cuenta del mismo nombre con otro objeto se sustituye por la nueva
					Seg vieja = SegPorNombreL(c.Nombre);
					// The older Seg is released, so its lane ends and its event subscription is
					// removed.
					if (vieja != null) { segs.Remove(vieja); fuera.Add(vieja); }
					ConfCuenta conf;
					if (!cfg.Cuentas.TryGetValue(c.Nombre, out conf))
					{
						// Accounts with no saved config enter paused, so nothing is copied until
						// the user resumes them.
						conf = new ConfCuenta { Nombre = c.Nombre, Pausada = true };
						cfg.Cuentas[c.Nombre] = conf; cfgSucia = true;
					}
					Seg s0 = new Seg { C = conf, Cuenta = c, Permitida = EsCuentaPermitida(c) };
					// A non-operable account is forced into pause even when config.txt said it was
					// replicating.
					if (!s0.Permitida && !conf.Pausada) { conf.Pausada = true; cfgSucia = true; EvL(2, c.Nombre + ": no puede replicar", TEXTO_NO_OPERABLE + " (config.txt ignorado)"); }
					string d;
					// A daily-limit exclusion and a day base saved before a restart are restored
					// into the new Seg.
					if (fueraGuardado.TryGetValue(c.Nombre, out d)) { s0.Fuera = true; s0.FueraDia = d; }
					KeyValuePair<string, double> bs;
					if (baseGuardada.TryGetValue(c.Nombre, out bs)) { s0.BaseDia = bs.Key; s0.Base = bs.Value; }
					s0.Estado = s0.Permitida ? EstadoSeg.EnPausa : EstadoSeg.Bloqueada;
					segs.Add(s0);
					nuevas.Add(c);
					vistas.Add(c.Nombre);
					EvL(3, "Cuenta detectada: " + c.Nombre + (string.IsNullOrEmpty(c.Conexion) ? "" : " (" + c.Conexion + ")"),
						!s0.Permitida ? TEXTO_NO_OPERABLE : (conf.Pausada ? "Entra en pausa: no replica hasta que pulses Reanudar" : "Replicando (lo elegiste antes)"));
					Csv("CONEXION", "", "", c.Nombre, "detectada", 0, double.NaN, c.Conexion);
				}
				// Sorting fixes the order in which later plans visit the accounts, and the order
				// of panel rows.
				segs.Sort((x, y) =>
				{
					int k = string.Compare(x.Cuenta.Conexion ?? "", y.Cuenta.Conexion ?? "", StringComparison.OrdinalIgnoreCase);
					return k != 0 ? k : string.Compare(x.C.Nombre, y.C.Nombre, StringComparison.OrdinalIgnoreCase);
				});
			}
			// eventos fuera del lock propio
			foreach (Seg s in fuera) Soltar(s);
			if (anterior != null)
			{
				try { anterior.OrdenActualizada -= AlOrdenLider; anterior.Ejecutada -= AlEjecLider; } catch { }
			}
			if (suscribir != null) { suscribir.OrdenActualizada += AlOrdenLider; suscribir.Ejecutada += AlEjecLider; }
			foreach (ICuenta c in nuevas) c.OrdenActualizada += AlOrdenSeg;
		}

		// ================================================================= diario, límite, cierre
		// el día de sesión empieza a la hora de reapertura
		private string DiaSesion(DateTime ahora)
		{
			TimeSpan r;
			if (!Config.Hora(cfg.Reapertura, out r)) r = new TimeSpan(18, 0, 0);
			DateTime desp = ahora + (TimeSpan.FromHours(24) - r);
			// etiqueta estable, independiente de la cultura del equipo: "2026-05-22"
			return desp.ToString("yyyy-MM-dd", Rz.Inv);
		}

		/// <summary>
		/// True inside the window [Cierre, Reapertura). With 16:00–18:00, 17:00 is inside. A window
		/// that crosses midnight, such as 23:00–01:00, matches at or after 23:00 or before 01:00.
		/// The default reopen time is 18:00.
		/// </summary>
		private bool EnCierreL(DateTime ahora)
		{
			if (!cfg.CierreActivo) return false;
			TimeSpan c = ahora.TimeOfDay, a, r;
			if (!Config.Hora(cfg.Cierre, out a)) return false;
			if (!Config.Hora(cfg.Reapertura, out r)) r = new TimeSpan(18, 0, 0);
			if (a == r) return false;   // ventana de cero minutos
			return a < r ? (c >= a && c < r) : (c >= a || c < r);
		}

		/// <summary>
		/// Position of one instrument in a read list; 0 when the instrument is absent.
		/// </summary>
		private static int PosDe(List<PosInfo> l, string instr)
		{
			for (int i = 0; i < l.Count; i++) if (l[i].Instrumento == instr) return l[i].Cantidad;
			return 0;
		}

		// Cachés: posición, base del día y panel.
		private void CachesL(DateTime ahora, ICuenta l, Lectura ll, Dictionary<Seg, Lectura> ls, string ins, double pv)
		{
			string hoy = DiaSesion(ahora);
			if (hoy != diaActual)
			{
				// al primer pulso del programa no hay contadores de otra sesión que reiniciar
				if (diaActual.Length > 0)
				{
					esperadas = rechSinResolver = saltadas = divergencias = fills = fillsMismo = 0;
					sumaDif = 0; msSuma = 0; msN = 0; msPeor = double.NaN; msSerieN = 0;
					divTexto = "";
					EvL(3, "Nueva sesión " + hoy, "Contadores y límites diarios a cero");
				}
				diaActual = hoy;
				estadoSucio = true;
				fueraGuardado.Clear();
			}
			if (l != null && ll != null && ll.Ok)
			{
				// la base se fija una vez por día de sesión
				if (liderBaseDia != hoy) { liderBaseDia = hoy; liderBase = ll.Real; estadoSucio = true; }
				liderHoy = ll.Real - liderBase + ll.NoReal;
				liderPos = 0; liderPrecio = 0; liderObj = liderStop = liderUlt = double.NaN;
				if (!string.IsNullOrEmpty(ins))
				{
					instrPanel = ins;
					foreach (PosInfo p in ll.Pos) if (p.Instrumento == ins) { liderPos = p.Cantidad; liderPrecio = p.PrecioMedio; }
					if (liderPos != 0)
					{
						double mejorStop = double.NaN, mejorObj = double.NaN;
						foreach (IOrden o in ll.Vivas)
							try
							{
								if (o.Instrumento != ins || Rz.EsNuestra(o.Nombre) || Rz.Signo(o.Accion) == Math.Sign(liderPos)) continue;
								if (o.Tipo == TipoOrden.StopMarket || o.Tipo == TipoOrden.StopLimit)
								{ if (double.IsNaN(mejorStop) || Math.Abs(o.Stop - liderPrecio) < Math.Abs(mejorStop - liderPrecio)) mejorStop = o.Stop; }
								else if (o.Tipo == TipoOrden.Limit)
								{ if (double.IsNaN(mejorObj) || Math.Abs(o.Limite - liderPrecio) < Math.Abs(mejorObj - liderPrecio)) mejorObj = o.Limite; }
							}
							catch { }
						liderStop = mejorStop; liderObj = mejorObj;
						// Last price estimated from the open P&L. Position 2, point value 50 and
						// open P&L 100 give the average price plus 1.
						if (pv > 0 && ll.NoReal != 0) liderUlt = liderPrecio + ll.NoReal / (liderPos * pv);
					}
				}
			}
			foreach (KeyValuePair<Seg, Lectura> kv in ls)
			{
				Seg s = kv.Key; Lectura l2 = kv.Value;
				if (!l2.Ok) continue;
				if (s.BaseDia != hoy) { s.BaseDia = hoy; s.Base = l2.Real; estadoSucio = true; }
				s.Hoy = l2.Real - s.Base + l2.NoReal;
				s.PosCache.Clear();
				foreach (PosInfo p in l2.Pos) s.PosCache[p.Instrumento] = p.Cantidad;
				if (s.Fuera && s.FueraDia != hoy)
				{
					s.Fuera = false; s.FueraDia = ""; estadoSucio = true;
					EvL(0, s.C.Nombre + " vuelve tras su límite de ayer", s.C.Pausada ? "Sigue en pausa" : "Replica de nuevo");
				}
				// The panel instrument for this account falls back to its own first open position
				// when the leader's instrument is empty or flat in this account.
				string pins = ins;
				if (string.IsNullOrEmpty(pins) || PosDe(l2.Pos, pins) == 0)
					foreach (PosInfo p in l2.Pos) if (p.Cantidad != 0) { pins = p.Instrumento; break; }
				s.Pos = string.IsNullOrEmpty(pins) ? 0 : PosDe(l2.Pos, pins);
				int pl = ll != null && ll.Ok && !string.IsNullOrEmpty(pins) ? PosDe(ll.Pos, pins) : 0;
				// Matches ElegibleL plus the global pause conditions, but the global Pausa flag is
				// not part of it. The target uses ObjetivoSinTocarL, so reading for the panel
				// never freezes a fixed ratio.
				bool replaneada = !s.C.Pausada && s.Permitida && !s.Fuera && !enCierre && !planasForzadas && !s.EsperaTodo && (pins == null || !s.Espera.Contains(pins));
				s.Objetivo = replaneada && !string.IsNullOrEmpty(pins) ? ObjetivoSinTocarL(s, pins, pl) : s.Pos;
				s.ConDatos = true;
				if (s.C.Pausada) s.Estado = s.Permitida ? EstadoSeg.EnPausa : EstadoSeg.Bloqueada;
			}
		}
		/// <summary>
		/// Same as ObjetivoL, but it never stores a factor. Before a fixed ratio is frozen it shows
		/// ±Valor: fixed 3 with leader −2 passes −3 to Rz.Redondea.
		/// </summary>
		private int ObjetivoSinTocarL(Seg s, string instr, int pl)
		{
			if (pl == 0) return 0;
			if (!s.C.Fijo) return Rz.Redondea(pl * s.C.Valor);
			double f;
			if (!s.FFijo.TryGetValue(instr, out f)) return Rz.Redondea(Math.Sign(pl) * s.C.Valor);
			return Rz.Redondea(pl * f);
		}

		// ================================================================= reconciliación
		private void ReconciliarL(DateTime ahora, Lectura ll, Dictionary<Seg, Lectura> ls, List<Paso> pasos, List<Seg> aplanar)
		{
			// cierre obligatorio
			string hoy = diaActual;
			bool enC = EnCierreL(ahora);
			if (enC && !enCierre)
			{
				enCierre = true;
				int n = 0;
				foreach (Seg s in segs) if (!s.C.Pausada && s.Permitida) { aplanar.Add(s); n++; }
				EvL(1, "Cierre obligatorio " + cfg.Cierre, n + " cuenta" + (n == 1 ? "" : "s") + " aplanada" + (n == 1 ? "" : "s") + " y sin órdenes hasta las " + cfg.Reapertura);
				Csv("CIERRE", "", "", "", "cierre obligatorio", n, double.NaN, cfg.Cierre);
			}
			else if (!enC && enCierre)
			{
				enCierre = false;
				EvL(0, "Fin del cierre obligatorio", "La réplica vuelve a copiar");
			}
			bool llOk = ll != null && ll.Ok && liderOk;
			var pl = new Dictionary<string, int>();
			if (llOk)
			{
				foreach (PosInfo p in ll.Pos) if (p.Cantidad != 0) pl[p.Instrumento] = p.Cantidad;
				// With no leader execution in the last 2 s, or none at all, the real leader
				// position replaces the computed one. This also clears computed instruments that
				// the real read shows flat.
				if (tUltEjec == 0 || (Stopwatch.GetTimestamp() - tUltEjec) * K > 2000)
				{
					posCalc.Clear();   // sin ejecuciones que seguir: la real manda
					foreach (KeyValuePair<string, int> kv in pl) posCalc[kv.Key] = kv.Value;
				}
				EnlazarLiderL(ll, ls, pasos);
			}
			// The leader counts as flat only once read: an unread leader also leaves pl empty.
			bool liderPlana = llOk && pl.Count == 0;
			if (planasForzadas && !cfg.Pausa) planasForzadas = false; // réplica reanudada: fuera el botón
			foreach (Seg s in segs)
			{
				Lectura l2;
				if (!ls.TryGetValue(s, out l2) || !l2.Ok) continue;
				if (!s.Permitida) { s.Estado = EstadoSeg.Bloqueada; continue; }
				// límite diario: solo si la réplica estaba activa
				if (s.C.LimiteDiario > 0 && !s.Fuera && !s.C.Pausada && s.Hoy <= -s.C.LimiteDiario)
				{
					s.Fuera = true; s.FueraDia = hoy; fueraGuardado[s.C.Nombre] = hoy; estadoSucio = true;
					aplanar.Add(s);
					EvL(2, s.C.Nombre + " tocó su límite diario", "Aplanada y fuera de la réplica hasta mañana");
					Csv("LIMITE", "", "", s.C.Nombre, "limite diario", 0, double.NaN, Rz.Dec(s.Hoy) + " <= -" + Rz.Dec(s.C.LimiteDiario));
				}
				// órdenes vivas del replicador
				var ocupados = new HashSet<string>();   // instrumentos con algo vivo propio
				var huerfanas = new List<IOrden>();
				// Live tokened orders are orphan candidates. An instrument counts as busy if it
				// has an untokened own order, or a twin in transit or of market type.
				foreach (IOrden o in l2.Vivas)
				{
					string n; EstadoOrden e; string ix;
					try { n = o.Nombre; e = o.Estado; ix = o.Instrumento; } catch { continue; }
					if (!Rz.EsNuestra(n)) continue;
					if (!Rz.Viva(e)) continue;
					bool nuestra = Rz.TokenDe(n) != null;
					if (nuestra) huerfanas.Add(o);
					if (!nuestra || Rz.Transito(e) || o.Tipo == TipoOrden.Market) ocupados.Add(ix);
				}
				// Own orders that are terminal, or whose state cannot be read, are dropped. The
				// ones that remain mark their instruments busy.
				s.Propias.RemoveAll(o => { try { return Rz.Terminal(o.Estado); } catch { return true; } });
				foreach (IOrden o in s.Propias) { try { ocupados.Add(o.Instrumento); } catch { } }
				// A paused account has its live twins cancelled every pulse while its positions
				// stay as they are.
				if (s.C.Pausada)
				{
					foreach (IOrden o in huerfanas) if (!Rz.Cancelando(o.Estado)) pasos.Add(new Paso { Tipo = 2, S = s, Orden = o, Instr = o.Instrumento, Causa = "cuenta en pausa" });
					s.Estado = EstadoSeg.EnPausa; s.Chequeos.Clear(); continue;
				}
				if (s.EsperaTodo)
				{
					if (liderPlana) { s.EsperaTodo = false; EvL(0, s.C.Nombre + " vuelve a copiar", "La líder quedó plana"); }
				}
				// Accounts in any flattening state have their twins cancelled. Each non-zero
				// position with no own order in flight is closed at market once it has been seen
				// CHEQUEOS_ANTES times in a row, and only while the account's rejections are below
				// the cap.
				bool aplanando = s.Fuera || enCierre || planasForzadas || s.EsperaTodo;
				if (aplanando)
				{
					foreach (IOrden o in huerfanas) if (!Rz.Cancelando(o.Estado)) pasos.Add(new Paso { Tipo = 2, S = s, Orden = o, Instr = o.Instrumento, Causa = "cuenta fuera" });
					foreach (PosInfo p in l2.Pos)
					{
						if (p.Cantidad == 0) { s.Chequeos.Remove(p.Instrumento); continue; }
						if (ocupados.Contains(p.Instrumento)) { s.Chequeos[p.Instrumento] = 0; continue; }
						int cu; s.Chequeos.TryGetValue(p.Instrumento, out cu); s.Chequeos[p.Instrumento] = ++cu;
						if (cu >= CHEQUEOS_ANTES && s.RechazosAjuste < MAX_RECHAZOS_AJUSTE)
						{
							s.Chequeos[p.Instrumento] = 0;
							pasos.Add(new Paso { Tipo = 3, S = s, Instr = p.Instrumento, Cant = -p.Cantidad, Nombre = Rz.N_APLANAR, Causa = "debe estar plana" });
						}
					}
					s.Estado = s.Fuera ? EstadoSeg.FueraLimite : enCierre ? EstadoSeg.Cierre : EstadoSeg.Esperando;
					continue;
				}
				// With the global pause the account is left exactly as it is: no cancels, no
				// corrections.
				if (cfg.Pausa) { continue; }  // se queda como está, sin aplanar
				if (llOk)
				{
					// espera por instrumento con operación abierta: se incorpora al plano
					if (s.Espera.Count > 0)
					{
						List<string> ok = new List<string>();
						// A waiting instrument is released only when the leader and this account
						// are both flat in it.
						foreach (string ix in s.Espera) if (!pl.ContainsKey(ix) && PosDe(l2.Pos, ix) == 0) ok.Add(ix);
						foreach (string ix in ok) { s.Espera.Remove(ix); EvL(0, s.C.Nombre + " se incorpora en " + ix, "Líder y cuenta planas: copia desde la siguiente orden"); }
					}
					// huérfanas: gemelas sin orden correspondiente viva en la líder
					foreach (IOrden o in huerfanas)
					{
						string tk = Rz.TokenDe(o.Nombre);
						if (Rz.Cancelando(o.Estado)) continue;   // ya sale, no se molesta
						Mapa m;
						if (!porToken.TryGetValue(tk, out m)) { pasos.Add(new Paso { Tipo = 2, S = s, Orden = o, Instr = o.Instrumento, Causa = "huérfana: sin orden de la líder" }); continue; }
						Gemela g = m.De(s);
						if (g == null || (g.Orden != null && !ReferenceEquals(g.Orden, o))) { pasos.Add(new Paso { Tipo = 2, S = s, Orden = o, Instr = o.Instrumento, Causa = "huérfana: duplicada" }); continue; }
						// solo se retira si la orden de la líder ya está enlazada y terminó
						// o se pidió cancelarla, y así durante dos pulsos seguidos
						if (!m.Enlazado) continue;
						if (m.LiderViva && !m.CancelPedida) { g.TicksHuerfana = 0; continue; }
						if (++g.TicksHuerfana < CHEQUEOS_ANTES) continue;
						g.TicksHuerfana = 0;
						pasos.Add(new Paso { Tipo = 2, S = s, M = m, G = g, Orden = o, Causa = m.LiderViva ? "cancelada en la líder" : "la orden de la líder ya terminó" });
					}
					// reintentos: un rechazo se reintenta una vez y las gemelas
					// perdidas se recrean mientras la orden de la líder siga viva
					foreach (Mapa m in porToken.Values)
					{
						if (!m.Enlazado || !m.LiderViva || m.CancelPedida || s.Espera.Contains(m.Instrumento)) continue;
						Gemela g = m.De(s);
						if (g == null || g.Saltada || g.Activa) continue;
						bool reintento = (g.Rechazada && g.Reintentos < 1 && m.Tipo != TipoOrden.Market) || g.Recrear;
						if (!reintento) continue;
						int tam = EscalarL(s, m.Instrumento, m.CantLider - m.LiderLlenado);
						g.Recrear = false;
						if (g.Rechazada) g.Reintentos++;
						if (tam > 0) pasos.Add(new Paso { Tipo = 0, S = s, M = m, G = g, Cant = tam, Lim = m.Lim, Stop = m.Stop, Causa = "reintento" });
					}
					// posición y operación abierta por instrumento
					HashSet<string> instrs = new HashSet<string>(pl.Keys);
					foreach (PosInfo p in l2.Pos) if (p.Cantidad != 0) instrs.Add(p.Instrumento);
					bool todoPlano = true; bool hayAbierta = false; bool hayDivergencia = false;
					// For each instrument held by the leader or the account: target from ObjetivoL
					// against the actual position. Busy instruments are left to settle, twins
					// still expected to fill are subtracted, and a remaining difference seen on
					// two pulses is acted on.
					foreach (string ix in instrs)
					{
						if (s.Espera.Contains(ix)) { todoPlano = false; continue; }
						int plx; pl.TryGetValue(ix, out plx);
						int obj = ObjetivoL(s, ix, plx);
						int act = PosDe(l2.Pos, ix);
						int dif = obj - act;
						// In execution mode the observed position becomes the last sent target, so
						// AlEjecLider measures its next order from reality.
						if (cfg.Modo == Modo.Ejecuciones && !ocupados.Contains(ix)) s.Mandado[ix] = act; // informativo
						if (dif == 0) { s.Chequeos.Remove(ix); continue; }
						if (ocupados.Contains(ix)) { s.Chequeos[ix] = 0; hayAbierta = true; todoPlano = false; continue; }
						// en modo Ordenes lo que las gemelas aún deben llenar no cuenta como diferencia
						int faltaOrdenes = 0;
						if (cfg.Modo == Modo.Ordenes)
							foreach (Mapa m2 in porToken.Values)
							{
								if (m2.Instrumento != ix || !m2.LiderViva || m2.CancelPedida || m2.CantLider <= 0) continue;
								Gemela g2 = m2.De(s);
								if (g2 == null || g2.Saltada || g2.Rechazada || g2.Orden == null || g2.Estado == EstadoOrden.Cancelled) continue;
								// The part of the twin that should already be filled, in
								// proportion to the leader's fill, minus what the twin has filled.
								// Twin 4, leader 2 of which 1 is filled, twin filled 0: 2
								// contracts still expected, signed by side.
								faltaOrdenes += Rz.Signo(m2.Accion) * (Rz.Redondea((double)g2.Cant * m2.LiderLlenado / m2.CantLider) - g2.Llenado);
							}
						int dif2 = dif - faltaOrdenes;
						if (dif2 == 0) { s.Chequeos.Remove(ix); continue; }
						todoPlano = false;
						int cu; s.Chequeos.TryGetValue(ix, out cu); s.Chequeos[ix] = ++cu;
						// No se corrige la primera vez que se ve: se espera al siguiente pulso
						if (cu < CHEQUEOS_ANTES) { hayAbierta = cfg.Ajuste != Ajuste.Avisar; continue; }
						// gemela viva cuya orden de la líder ya terminó: se cancela en lugar de corregir
						bool descartada = false;
						// If a twin on this instrument belongs to a leader order that is no longer
						// alive, that twin is cancelled this pulse instead of sending a
						// correction.
						foreach (IOrden o in huerfanas) if (o.Instrumento == ix && porToken.TryGetValue(Rz.TokenDe(o.Nombre), out Mapa mx) && !mx.LiderViva)
						{ descartada = true; if (!Rz.Cancelando(o.Estado)) pasos.Add(new Paso { Tipo = 2, S = s, M = mx, G = mx.De(s), Orden = o, Causa = "sin llenar y la líder ya se llenó" }); }
						if (descartada) { hayAbierta = true; continue; }
						// A partial fill means a same-side position smaller than the target.
						// Anything else is reported as a position difference.
						string por = act != 0 && Math.Abs(act) < Math.Abs(obj) && Math.Sign(act) == Math.Sign(obj) ? "llenado parcial" : "diferencia de posición";
						if (cfg.Ajuste == Ajuste.Avisar)
						{
							hayDivergencia = true;
							if (!s.AvisoDif) { s.AvisoDif = true; EvL(1, s.C.Nombre + " no está igual que la líder", "Tiene " + act + " y debería tener " + obj + " (solo aviso)"); Csv("DIFERENCIA", "", ix, s.C.Nombre, "aviso", dif2, double.NaN, act + " -> " + obj); }
						}
						else if (s.RechazosAjuste >= MAX_RECHAZOS_AJUSTE)
						{
							hayDivergencia = true;
							if (!s.Motivo.StartsWith("Corrección")) { s.Motivo = "Corrección rechazada " + MAX_RECHAZOS_AJUSTE + " veces: revisa la cuenta"; EvL(2, s.C.Nombre + ": no se puede corregir", "La cuenta rechazó " + MAX_RECHAZOS_AJUSTE + " correcciones seguidas"); }
						}
						else
						{
							s.Chequeos[ix] = 0; divergencias++; hayAbierta = true;
							divTexto = s.C.Nombre + " · " + por + ", " + ahora.ToString("HH:mm", Rz.Inv);
							// Aplanar flattens the whole account and keeps it out until the leader
							// is flat. The break skips this account's other instruments for this
							// pulse.
							if (cfg.Ajuste == Ajuste.Aplanar)
							{
								// se aplana y no se reabre hasta que la líder quede plana
								s.EsperaTodo = true;
								aplanar.Add(s);
								EvL(1, s.C.Nombre + ": " + por, "Diferencia detectada; cuenta aplanada hasta que la líder quede plana");
								Csv("DIFERENCIA", "", ix, s.C.Nombre, "aplanar", dif2, double.NaN, act + " -> " + obj);
								break;
							}
							EvL(1, s.C.Nombre + (por == "llenado parcial" ? " se llenó " + Math.Abs(act) + " de " + Math.Abs(obj) : ": " + por), "Diferencia detectada; " + (dif2 > 0 ? "comprando " : "vendiendo ") + Math.Abs(dif2) + " contrato" + (Math.Abs(dif2) == 1 ? "" : "s") + " a mercado");
							if (cfg.Modo == Modo.Ejecuciones) s.Mandado[ix] = obj;
							// Corregir sends the signed difference at market, net of twins still
							// expected to fill.
							pasos.Add(new Paso { Tipo = 3, S = s, Instr = ix, Cant = dif2, Nombre = Rz.N_AJUSTE, Causa = por + ": " + act + " -> " + obj });
						}
					}
					if (!hayDivergencia) s.AvisoDif = false;
					// Status priority: waiting to join, then divergence (out of sync once
					// rejections reach the cap), then an open operation, then synchronized if
					// flat; any other case counts as waiting to join.
					s.Estado = s.Espera.Count > 0 && !todoPlano && !hayAbierta && !hayDivergencia ? EstadoSeg.Esperando
						: hayDivergencia ? (s.RechazosAjuste >= MAX_RECHAZOS_AJUSTE ? EstadoSeg.Diferencia : EstadoSeg.Corrigiendo)
						: hayAbierta ? EstadoSeg.Operando
						: todoPlano ? EstadoSeg.Igual : EstadoSeg.Esperando;
				}
			}
		}

		/// <summary>
		/// Links each unlinked map to a live leader order, first by Id and otherwise by identical
		/// instrument, side, type, prices and quantity. Maps with no match are marked dead.
		/// Restored twins are attached to their followers by account name. In order mode with
		/// replication on, leader orders that have no map are then adopted, reusing a token found
		/// on a matching untracked twin.
		/// </summary>
		private void EnlazarLiderL(Lectura ll, Dictionary<Seg, Lectura> ls, List<Paso> pasos)
		{
			foreach (Mapa m in new List<Mapa>(porToken.Values))
			{
				if (m.Lider == null)
				{
					IOrden lider = null;
					foreach (IOrden o in ll.Vivas)
						if (!Rz.EsNuestra(o.Nombre) && !porOrden.ContainsKey(o) && !string.IsNullOrEmpty(m.IdLider) && o.Id == m.IdLider) { lider = o; break; }
					if (lider == null)
						foreach (IOrden o in ll.Vivas)
							if (!Rz.EsNuestra(o.Nombre) && !porOrden.ContainsKey(o) && o.Instrumento == m.Instrumento && o.Accion == m.Accion
								&& o.Tipo == m.Tipo && o.Limite == m.Lim && o.Stop == m.Stop && o.Cantidad == m.CantLider) { lider = o; break; }
					if (lider != null) { m.Lider = lider; m.IdLider = lider.Id ?? m.IdLider; m.Gtd = lider.Gtd; porOrden[lider] = m; m.LiderViva = true; }
					else m.LiderViva = false;
					// Enlazado is set even when no match was found, so the orphan rule can then
					// cancel the twins of a leader order that no longer exists.
					m.Enlazado = true; estadoSucio = true;
				}
				foreach (Gemela g in m.G)
				{
					if (g.S == null && !g.Saltada)
					{
						Seg s = SegPorNombreL(g.SegNombre);
						Lectura l2; if (s != null && ls.TryGetValue(s, out l2) && l2.Ok)
						{
							g.S = s;
							foreach (IOrden o in l2.Vivas) if (o.Nombre == "RZR-" + m.Token) { g.Orden = o; g.Estado = o.Estado; g.Llenado = o.Llenado; break; }
							// A restored twin with no live order on its account is recreated by
							// reconciliation while the leader order is still alive.
							if (g.Orden == null && !g.Rechazada && m.LiderViva && ElegibleL(s, m.Instrumento)) g.Recrear = true;
						}
					}
				}
				if (!m.LiderViva) LimpiarL(m);
			}
			if (cfg.Modo != Modo.Ordenes || !ReplicandoL()) return;
			// órdenes vivas de la líder que aún no tienen mapa
			foreach (IOrden o in ll.Vivas)
			{
				EstadoOrden e;
				try
				{
					if (Rz.EsNuestra(o.Nombre) || porOrden.ContainsKey(o)) continue;
					e = o.Estado;
				}
				catch { continue; }
				if (!(Rz.Viva(e) && e != EstadoOrden.Initialized && !Rz.Cancelando(e))) continue;
				string tok = null;
				// Looks for a follower twin with an untracked token and the same instrument, side,
				// type and prices. Quantity is not compared, because twins are scaled.
				foreach (KeyValuePair<Seg, Lectura> kv in ls)
				{
					if (!kv.Value.Ok) continue;
					foreach (IOrden n in kv.Value.Vivas)
					{
						string tk = Rz.TokenDe(n.Nombre);
						if (tk != null && !porToken.ContainsKey(tk) && n.Instrumento == o.Instrumento && n.Accion == o.Accion && n.Tipo == o.Tipo && n.Limite == o.Limite && n.Stop == o.Stop) { tok = tk; break; }
					}
					if (tok != null) break;
				}
				EvOrden ev = new EvOrden { Orden = o, Estado = e, Cantidad = o.Cantidad, Llenado = o.Llenado, Limite = o.Limite, Stop = o.Stop, PrecioMedio = o.PrecioMedio };
				Mapa m = NuevoMapaL(o, ev, tok);
				m.LiderLlenado = ev.Llenado;
				if (tok != null)
					foreach (KeyValuePair<Seg, Lectura> kv in ls)
						if (kv.Value.Ok) foreach (IOrden n in kv.Value.Vivas)
								if (n.Nombre == "RZR-" + tok) { m.G.Add(new Gemela { S = kv.Key, SegNombre = kv.Key.C.Nombre, Orden = n, Estado = n.Estado, Cant = n.Cantidad, Llenado = n.Llenado }); break; }
				m.Ev.Meta = tok != null ? "Recuperada tras reinicio" : "Enviando…";
				// PlanAltasL skips accounts that already got a twin from a recovered token, so
				// only the missing followers receive new twins for the unfilled remainder.
				PlanAltasL(m, ev.Cantidad - ev.Llenado, false, pasos);
			}
		}

		// aplanar: cancelar todas las órdenes vivas y cerrar a mercado
		private void AplanarCuenta(Seg s, string motivo)
		{
			if (!EsCuentaPermitida(s.Cuenta)) return;
			long t0 = Stopwatch.GetTimestamp();
			try
			{
				var pasos = new List<Paso>();
				foreach (IOrden o in s.Cuenta.OrdenesVivas())
				{
					EstadoOrden e = o.Estado;
					if (Rz.Viva(e) && !Rz.Cancelando(e)) pasos.Add(new Paso { Tipo = 2, S = s, Orden = o, Instr = o.Instrumento, Causa = motivo });
				}
				foreach (PosInfo p in s.Cuenta.Posiciones())
					if (p.Cantidad != 0) pasos.Add(new Paso { Tipo = 3, S = s, Instr = p.Instrumento, Cant = -p.Cantidad, Nombre = Rz.N_APLANAR, Causa = motivo });
				lock (cand) s.Chequeos.Clear();
				Ejecutar(pasos, t0, false);
			}
			catch (Exception e) { Log("Aplanar " + s.C.Nombre + ": " + e.Message); }
		}

		// ================================================================= interfaz (hilo del panel)
		public void PonerModo(Modo m)
		{
			List<Paso> pasos = new List<Paso>();
			lock (cand)
			{
				if (cfg.Modo == m) return;
				cfg.Modo = m; cfgSucia = true;
				if (m == Modo.Ejecuciones)
				{
					foreach (Mapa x in porToken.Values)
						foreach (Gemela g in x.G)
							if (g.Activa && g.S != null) pasos.Add(new Paso { Tipo = 2, S = g.S, M = x, G = g, Orden = g.Orden, Causa = "cambio de modo" });
					porToken.Clear(); porOrden.Clear(); estadoSucio = true;
				}
				foreach (Seg s in segs) { s.Mandado.Clear(); s.Chequeos.Clear(); }
				EvL(3, m == Modo.Ordenes ? "Modo: copiar órdenes" : "Modo: copiar ejecuciones", m == Modo.Ordenes
					? "Se copian las órdenes de la líder en cuanto aparecen" : "Orden a mercado en cada cuenta cuando se ejecuta la líder");
			}
			if (pasos.Count > 0) Ejecutar(pasos, Stopwatch.GetTimestamp(), false);
			hayDisco.Set();
		}
		public void PonerPausa(bool p)
		{
			lock (cand)
			{
				// Returns early when nothing changes, except for a resume while a "flatten all" is
				// active, which is let through so it clears planasForzadas.
				if (cfg.Pausa == p && (planasForzadas == false || p)) return;
				cfg.Pausa = p; cfgSucia = true;
				if (!p) planasForzadas = false;
				foreach (Seg s in segs) s.Chequeos.Clear();
				EvL(p ? 1 : 0, p ? "Réplica en pausa" : "Réplica reanudada",
					p ? "No se copia nada nuevo; lo que hay en las cuentas se queda como está"
					  : "Se copian de nuevo las órdenes de la líder");
			}
			hayDisco.Set();
		}
		/// <summary>
		/// Pauses globally and sets planasForzadas, which makes reconciliation keep every active
		/// follower flat with no orders until the global pause is lifted. The accounts active at
		/// this moment are flattened immediately.
		/// </summary>
		public void AplanarTodas()
		{
			List<Seg> enVuelo = new List<Seg>();
			lock (cand)
			{
				foreach (Seg s in segs) if (s.Permitida && !s.C.Pausada) enVuelo.Add(s);
				// planas Y SIN ÓRDENES todas las de la réplica, y no se abre ni una más
				cfg.Pausa = true; planasForzadas = true; cfgSucia = true;
				EvL(2, "Aplanar todas", enVuelo.Count + " cuenta" + (enVuelo.Count == 1 ? "" : "s")
					+ " cerrada" + (enVuelo.Count == 1 ? "" : "s") + " a mercado y sin órdenes · réplica en pausa");
				Csv("APLANAR_TODAS", "", "", "", "boton", enVuelo.Count, double.NaN, "");
			}
			foreach (Seg s in enVuelo) AplanarCuenta(s, "aplanar todas");
			hayDisco.Set();
		}
		/// <summary>
		/// Cancels the previous leader's twins, drops every map and posCalc, and pauses the old
		/// leader's config and the new leader's config. It then unsubscribes the replaced leader
		/// object, and RefrescarCuentas subscribes the new one. It always returns null.
		/// </summary>
		public string PonerLider(string nombre)
		{
			nombre = (nombre ?? "").Trim();
			List<Paso> pasos = new List<Paso>();
			lock (cand)
			{
				if (string.Equals(cfg.Lider, nombre, StringComparison.OrdinalIgnoreCase)) return null;
			// se cancelan las gemelas de las órdenes de la líder anterior
			foreach (Mapa m in porToken.Values)
				foreach (Gemela g in m.G)
					if (g.Activa && g.S != null) pasos.Add(new Paso { Tipo = 2, S = g.S, M = m, G = g, Orden = g.Orden, Causa = "cambio de líder" });
			porToken.Clear(); porOrden.Clear(); posCalc.Clear(); estadoSucio = true;
			// la líder anterior queda como cuenta en pausa; la nueva, si tenía configuración, también
			if (cfg.Lider.Length > 0 && cfg.Cuentas.TryGetValue(cfg.Lider, out ConfCuenta confL)) confL.Pausada = true;
			else if (cfg.Lider.Length > 0) cfg.Cuentas[cfg.Lider] = new ConfCuenta { Nombre = cfg.Lider, Pausada = true };
			if (cfg.Cuentas.TryGetValue(nombre, out ConfCuenta confN)) confN.Pausada = true;
			cfg.Lider = nombre; cfgSucia = true;
			// An empty liderBaseDia makes CachesL take a new P&L base from the new leader on the
			// next pulse.
			liderPos = 0; liderHoy = 0; liderBaseDia = "";
			}
			if (pasos.Count > 0) Ejecutar(pasos, Stopwatch.GetTimestamp(), false);
			// se sueltan los eventos de la líder sustituida; RefrescarCuentas suscribe la nueva
			ICuenta sustituido = null;
			lock (cand)
			{
				ICuenta l = lider;
				if (l != null && !string.Equals(l.Nombre, nombre, StringComparison.OrdinalIgnoreCase))
				{
					sustituido = l;
					lider = null; liderOk = false;
				}
			}
			if (sustituido != null)
			{
				try { sustituido.OrdenActualizada -= AlOrdenLider; sustituido.Ejecutada -= AlEjecLider; } catch { }
			}
			RefrescarCuentas();
			hayDisco.Set();
			return null;
		}
		/// <summary>
		/// Pausing cancels the account's active twins, marks its twins Saltada so none are retried,
		/// and leaves its open position untouched. It returns an error text only when the account
		/// is not connected.
		/// </summary>
		public string Pausar(string cuenta)
		{
			var pasos = new List<Paso>();
			lock (cand)
			{
				Seg s = SegPorNombreL(cuenta);
				if (s == null) return "La cuenta no está conectada";
				if (s.C.Pausada) return null;
				s.C.Pausada = true; cfgSucia = true;
				s.Estado = EstadoSeg.EnPausa; s.Espera.Clear(); s.EsperaTodo = false; s.Chequeos.Clear();
				// se cancelan sus gemelas pendientes; su posición abierta no se toca
				int n = 0;
				foreach (Mapa m in porToken.Values)
				{
					Gemela g = m.De(s);
					if (g != null && g.Activa && !Rz.Cancelando(g.Estado))
					{
						pasos.Add(new Paso { Tipo = 2, S = s, M = m, G = g, Orden = g.Orden, Causa = "cuenta en pausa" });
						n++;
					}
					if (g != null) g.Saltada = true;
				}
				EvL(3, s.C.Nombre + " en pausa", (n > 0 ? n + (n == 1 ? " orden" : " órdenes") + " pendiente" + (n == 1 ? "" : "s") + " cancelada" + (n == 1 ? "" : "s") : "Sin órdenes pendientes") + (s.Pos != 0 ? " · su posición abierta NO se toca" : ""));
				Csv("PAUSA", "", "", s.C.Nombre, "pausa", n, double.NaN, s.Pos != 0 ? "posicion abierta sin tocar: " + s.Pos : "");
			}
			if (pasos.Count > 0) Ejecutar(pasos, Stopwatch.GetTimestamp(), false);
			hayDisco.Set();
			return null;
		}
		/// <summary>
		/// Refuses to resume non-operable accounts, a pending license check or a failed license.
		/// Twins of existing maps are marked skipped so earlier leader orders are not sent.
		/// Instruments open in posCalc or in this account are put on hold until both sides are
		/// flat.
		/// </summary>
		public string Reanudar(string cuenta)
		{
			lock (cand)
			{
				Seg s = SegPorNombreL(cuenta);
				if (s == null) return "La cuenta no está conectada";
				if (!EsCuentaPermitida(s.Cuenta)) { EvL(2, s.C.Nombre + ": no se puede reanudar", TEXTO_NO_OPERABLE); return TEXTO_NO_OPERABLE; }
				if (!s.C.Pausada) return null;
				// sin licencia no se reanuda
				if (licPend) return "Comprobando la licencia… prueba otra vez en unos segundos";
				if (licMotivo.Length > 0) { EvL(2, s.C.Nombre + ": no se puede reanudar", "Licencia: " + licMotivo.ToLowerInvariant() + " · " + TEXTO_LIC); return "Sin licencia válida (" + licMotivo.ToLowerInvariant() + "). " + TEXTO_LIC; }
				s.C.Pausada = false; s.Permitida = true; cfgSucia = true;
				s.Chequeos.Clear(); s.Mandado.Clear(); s.RechazosAjuste = 0; s.Motivo = "";
				// no se replican las órdenes de la líder que llegaron mientras estaba en pausa
				foreach (Mapa m in porToken.Values)
				{
					Gemela g = m.De(s);
					if (g == null) { g = new Gemela { S = s, SegNombre = s.C.Nombre }; m.G.Add(g); }
					g.Saltada = true;
				}
				// y espera los instrumentos con posición abierta en la líder o en la cuenta
				s.Espera.Clear();
				foreach (KeyValuePair<string, int> kv in posCalc) if (kv.Value != 0) s.Espera.Add(kv.Key);
				foreach (KeyValuePair<string, int> kv in s.PosCache) if (kv.Value != 0) s.Espera.Add(kv.Key);
				s.Estado = s.Espera.Count > 0 ? EstadoSeg.Esperando : EstadoSeg.Igual;
				EvL(0, s.C.Nombre + " reanudada", s.Espera.Count > 0 ? "Hay una operación abierta: se incorpora cuando la líder y la cuenta estén planas"
					: "Copia desde la siguiente orden de la líder; las anteriores no se reenvían");
				Csv("REANUDA", "", "", s.C.Nombre, "reanuda", 0, double.NaN, s.Espera.Count > 0 ? "espera a lider plana" : "");
			}
			hayDisco.Set();
			return null;
		}
		/// <summary>
		/// A changed size clears the frozen fixed ratios, so they are recomputed from the next
		/// order or position.
		/// </summary>
		public string PonerTam(string cuenta, string texto)
		{
			bool fijo; double v;
			if (!ConfCuenta.LeerTam(texto, out fijo, out v)) return "Tamaño no válido. Ejemplos: x1 · x0,5 · fijo 3";
			lock (cand)
			{
				ConfCuenta c;
				if (!cfg.Cuentas.TryGetValue(cuenta, out c)) return "Cuenta desconocida";
				if (c.Fijo == fijo && c.Valor == v) return null;
				c.Fijo = fijo; c.Valor = v; cfgSucia = true;
				Seg s = SegPorNombreL(cuenta); if (s != null) { s.FFijo.Clear(); s.Chequeos.Clear(); }
				EvL(3, cuenta + ": tamaño " + c.TextoTam(), "Se aplica desde la siguiente orden");
			}
			hayDisco.Set();
			return null;
		}
		public string PonerLimite(string cuenta, string texto)
		{
			// Dots and spaces are removed first, so "1.500" reaches Rz.ADoble as "1500". Empty
			// text means 0, and 0 means no limit.
			texto = (texto ?? "").Trim().Replace(".", "").Replace(" ", "");
			double v = texto.Length == 0 ? 0 : Rz.ADoble(texto, double.NaN);
			if (double.IsNaN(v) || v < 0) return "Límite no válido. Escribe una cantidad en dólares o déjalo vacío";
			lock (cand)
			{
				ConfCuenta c;
				if (!cfg.Cuentas.TryGetValue(cuenta, out c)) return "Cuenta desconocida";
				if (c.LimiteDiario == v) return null;
				c.LimiteDiario = v; cfgSucia = true;
				EvL(3, cuenta + ": límite diario " + (v > 0 ? v.ToString("N0", Rz.Es) : "sin límite"), "Se vigila cada segundo");
			}
			hayDisco.Set();
			return null;
		}
		public string PonerCierre(string hora, bool activo)
		{
			TimeSpan h;
			if (!Config.Hora(hora, out h)) return "Hora no válida. Formato HH:MM";
			lock (cand)
			{
				// Stored normalized as HH:MM, zero-padded.
				cfg.Cierre = h.Hours.ToString("00") + ":" + h.Minutes.ToString("00");
				cfg.CierreActivo = activo; cfgSucia = true;
				EvL(3, activo ? "Cierre obligatorio a las " + cfg.Cierre : "Cierre obligatorio desactivado", activo ? "Todas las cuentas que copian se aplanan a esa hora" : "");
			}
			hayDisco.Set();
			return null;
		}
		public void PonerAjuste(Ajuste a)
		{
			lock (cand)
			{
				if (cfg.Ajuste == a) return;
				cfg.Ajuste = a; cfgSucia = true;
				EvL(3, "Al detectar una diferencia: " + (a == Ajuste.Aplanar ? "aplanar esa cuenta" : a == Ajuste.Corregir ? "corregir con orden a mercado" : "solo avisar"), "");
			}
			hayDisco.Set();
		}

		/// <summary>
		/// The copy comes from a round trip through the config text, so the caller can never change
		/// the live cfg.
		/// </summary>
		public Config ConfigCopia() { lock (cand) return Config.Leer(cfg.Texto()); }
		public int MapasVivos { get { lock (cand) return porToken.Count; } }
		/// <summary>
		/// Copies everything the panel shows under one lock, giving a consistent snapshot: up to
		/// the 30 latest events, newest first, and one row per follower. Replicadas is expected
		/// twins minus unresolved rejections.
		/// </summary>
		public Foto Fotografia()
		{
			var r = new Foto();
			lock (cand)
			{
				r.Ahora = Ahora();
				r.Lider = cfg.Lider; r.LiderConectada = liderOk; r.Pausa = cfg.Pausa; r.EnCierre = enCierre; r.PlanasForzadas = planasForzadas;
				r.CierreActivo = cfg.CierreActivo; r.Cierre = cfg.Cierre; r.Reapertura = cfg.Reapertura;
				r.Modo = cfg.Modo; r.Ajuste = cfg.Ajuste;
				r.Instrumento = instrPanel ?? "";
				r.LicMotivo = licMotivo; r.LicPendiente = licPend;
				r.Esperadas = esperadas; r.RechSinResolver = rechSinResolver;
				r.Replicadas = Math.Max(0, esperadas - rechSinResolver); r.Saltadas = saltadas;
				r.MsMedia = msN > 0 ? msSuma / msN : double.NaN; r.MsPeor = msPeor;
				r.MsSerie = new double[msSerieN]; Array.Copy(msSerie, r.MsSerie, msSerieN);
				r.Fills = fills;
				r.DifMedia = fills > 0 ? sumaDif / fills : double.NaN;
				r.PctMismo = fills > 0 ? 100.0 * fillsMismo / fills : double.NaN;
				r.Divergencias = divergencias; r.DivTexto = divTexto;
				r.LiderPos = liderPos; r.LiderPrecio = liderPrecio; r.LiderHoy = liderHoy;
				r.LiderObjetivo = liderObj; r.LiderStop = liderStop; r.LiderUltimo = liderUlt;
				for (int i = eventos.Count - 1; i >= 0 && r.Eventos.Count < 30; i--)
				{ FotoEvento e = eventos[i]; r.Eventos.Add(new FotoEvento { Hora = e.Hora, Texto = e.Texto, Meta = e.Meta, Tono = e.Tono }); }
				foreach (Seg s in segs)
				{
					FotoSeg f = new FotoSeg();
					f.Nombre = s.C.Nombre; f.Conexion = s.Cuenta.Conexion ?? ""; f.Tam = s.C.TextoTam();
					f.Demo = EsDemo(s.Cuenta);
					f.Pausada = s.C.Pausada; f.Motivo = s.Motivo ?? "";
					f.Pos = s.Pos; f.Objetivo = s.Objetivo; f.ConDatos = s.ConDatos;
					// Shows the latest fill-to-fill time when there is one, otherwise the latest
					// send time.
					f.DifTicks = s.UltDif; f.Ms = !double.IsNaN(s.UltMsFills) ? s.UltMsFills : s.UltMsEnvio;
					f.Hoy = s.Hoy; f.Limite = s.C.LimiteDiario;
					if (!s.Permitida) f.Estado = EstadoSeg.Bloqueada;
					else if (s.C.Pausada) f.Estado = EstadoSeg.EnPausa;
					else f.Estado = s.Estado;
					r.Segs.Add(f);
				}
				r.CuentasLider = new List<string>(cuentasLider);
			}
			return r;
		}

		// ================================================================= registro
		private FotoEvento EvL(int tono, string texto, string meta)
		{
			FotoEvento e = new FotoEvento { Hora = Ahora(), Texto = texto, Meta = meta ?? "", Tono = tono };
			eventos.Add(e);
			if (eventos.Count > 200) eventos.RemoveRange(0, 100);
			return e;
		}
		/// <summary>
		/// Missing numbers are passed as NaN, and each NaN becomes an empty column.
		/// </summary>
		private void Csv(string evento, string idLider, string instr, string cuenta, string accion, int cant, double ms, string detalle)
		{
			Csv(evento, idLider, instr, cuenta, accion, cant, ms, detalle, double.NaN, double.NaN, double.NaN, double.NaN);
		}
		private void Csv(string evento, string idLider, string instr, string cuenta, string accion, int cant, double ms, string detalle,
			double pl, double pc, double dif, double msf)
		{
			StringBuilder sb = new StringBuilder(160);
			sb.Append(Ahora().ToString("yyyy-MM-dd HH:mm:ss.fff", Rz.Inv)).Append(';')
				.Append(evento).Append(';').Append(idLider).Append(';').Append(instr).Append(';')
				.Append(cuenta).Append(';').Append(accion).Append(';').Append(cant.ToString(Rz.Inv)).Append(';')
				.Append(double.IsNaN(ms) ? "" : ms.ToString("0.###", Rz.Inv)).Append(';')
				.Append(double.IsNaN(pl) ? "" : Rz.Dec(pl)).Append(';')
				.Append(double.IsNaN(pc) ? "" : Rz.Dec(pc)).Append(';')
				.Append(double.IsNaN(dif) ? "" : dif.ToString("0.##", Rz.Inv)).Append(';')
				.Append(double.IsNaN(msf) ? "" : msf.ToString("0.###", Rz.Inv)).Append(';')
				.Append((detalle ?? "").Replace(';', ',').Replace('\r', ' ').Replace('\n', ' '));
			csv.Enqueue(sb.ToString());
		}

		// ================================================================= disco
		private void BucleDisco()
		{
			while (!fin)
			{
				hayDisco.WaitOne(1000);
				VolcarDisco();
			}
		}
		/// <summary>
		/// Appends queued rows to the day's CSV file, named from Ahora(), and writes the header
		/// only when the file is new. Each dirty file is serialized under `cand` and replaced
		/// atomically; errors are logged, and what failed is written on the next flush.
		/// </summary>
		public void VolcarDisco()
		{
			lock (candDisco)
			{
				try
				{
					if (!csv.IsEmpty || csvPendiente.Length > 0)
					{
						string ruta = Path.Combine(dir, "registro_" + Ahora().ToString("yyyyMMdd", Rz.Inv) + ".csv");
						StringBuilder sb = new StringBuilder();
						string linea;
						if (!File.Exists(ruta)) sb.Append(CSV_CABECERA).Append("\r\n");
						while (csv.TryDequeue(out linea)) csvPendiente.Append(linea).Append("\r\n");
						File.AppendAllText(ruta, sb.Append(csvPendiente).ToString(), new UTF8Encoding(false));
						csvPendiente.Clear();
					}
					if (cfgSucia)
					{
						// The flag is cleared before reading, so a change made while the file is
						// written marks it dirty for the next flush.
						cfgSucia = false;
						string t = null;
						lock (cand) t = cfg.Texto();
						try { Atomico(Path.Combine(dir, "config.txt"), t); } catch { cfgSucia = true; throw; }
					}
					if (estadoSucio)
					{
						estadoSucio = false;
						string t = null;
						lock (cand) t = EstadoTextoL();
						try { Atomico(Path.Combine(dir, "estado.txt"), t); } catch { estadoSucio = true; throw; }
					}
				}
				catch (Exception e) { Log("disco: " + e.Message); }
			}
		}
		/// <summary>
		/// Writes a temp file and swaps it in, so a crash never leaves a half-written config or
		/// state file.
		/// </summary>
		private static void Atomico(string f, string texto)
		{
			string tmp = f + ".tmp";
			File.WriteAllText(tmp, texto, new UTF8Encoding(false));
			if (File.Exists(f)) File.Replace(tmp, f, null); else File.Move(tmp, f);
		}
		/// <summary>
		/// Text format, one key=value line each: the session day, per-account daily exclusions and
		/// bases, the leader base, and every map with its twins as pipe-separated fields.
		/// Exclusions of accounts not connected right now are kept from fueraGuardado.
		/// </summary>
		private string EstadoTextoL()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("# RYZENREPLICATOR estado\r\n");
			sb.Append("dia=").Append(diaActual).Append("\r\n");
			HashSet<string> enLista = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (Seg s in segs)
			{
				enLista.Add(s.C.Nombre);
				if (s.Fuera) sb.Append("fuera=").Append(s.C.Nombre).Append('|').Append(s.FueraDia).Append("\r\n");
				if (s.BaseDia.Length > 0) sb.Append("base=").Append(s.C.Nombre).Append('|').Append(s.BaseDia).Append('|').Append(Rz.Dec(s.Base)).Append("\r\n");
			}
			foreach (KeyValuePair<string, string> kv in fueraGuardado)
				if (!enLista.Contains(kv.Key)) sb.Append("fuera=").Append(kv.Key).Append('|').Append(kv.Value).Append("\r\n");
			if (liderBaseDia.Length > 0) sb.Append("baselider=").Append(liderBaseDia).Append('|').Append(Rz.Dec(liderBase)).Append("\r\n");
			foreach (Mapa m in porToken.Values)
			{
				sb.Append("mapa=").Append(m.Token).Append('|').Append(m.IdLider).Append('|').Append(m.Instrumento).Append('|')
					.Append((int)m.Accion).Append('|').Append((int)m.Tipo).Append('|').Append((int)m.Tif).Append('|').Append(m.OcoLider).Append('|')
					.Append(m.CantLider).Append('|').Append(Rz.Dec(m.Lim)).Append('|').Append(Rz.Dec(m.Stop)).Append('|')
					.Append(m.CancelPedida ? 1 : 0).Append('|').Append(m.LiderLlenado).Append("\r\n");
				foreach (Gemela g in m.G)
					sb.Append("gem=").Append(m.Token).Append('|').Append(g.SegNombre).Append('|').Append(g.Cant).Append('|')
						.Append(g.Saltada ? 1 : 0).Append('|').Append(g.Rechazada ? 1 : 0).Append('|').Append(g.Reintentos).Append("\r\n");
			}
			return sb.ToString();
		}
		/// <summary>
		/// Reads the EstadoTextoL format. A malformed line is skipped on its own. A gem line only
		/// attaches to a mapa line read before it. Restored maps have no leader object and are
		/// unlinked until EnlazarLiderL runs.
		/// </summary>
		private void LeerEstadoL(string texto)
		{
			string dia = "";
			foreach (string linea in texto.Split(new[] { '\n' }))
			{
				string l = linea.Trim();
				int eq = l.IndexOf('=');
				if (l.Length == 0 || l[0] == '#' || eq < 1) continue;
				string clave = l.Substring(0, eq), val = l.Substring(eq + 1);
				string[] p = val.Split(new[] { '|' });
				try
				{
					if (clave == "dia") dia = val;
					else if (clave == "fuera" && p.Length >= 2) fueraGuardado[p[0]] = p[1];
					else if (clave == "base" && p.Length >= 3) baseGuardada[p[0]] = new KeyValuePair<string, double>(p[1], Rz.ADoble(p[2], 0));
					else if (clave == "baselider" && p.Length >= 2) { liderBaseDia = p[0]; liderBase = Rz.ADoble(p[1], 0); }
					else if (clave == "mapa" && p.Length >= 12)
					{
						Mapa m = new Mapa { Token = p[0], IdLider = p[1], Instrumento = p[2], Accion = (AccionOrden)int.Parse(p[3]),
							Tipo = (TipoOrden)int.Parse(p[4]), Tif = (Tif)int.Parse(p[5]), OcoLider = p[6], CantLider = int.Parse(p[7]),
							Lim = Rz.ADoble(p[8], 0), Stop = Rz.ADoble(p[9], 0), CancelPedida = p[10] == "1", LiderLlenado = int.Parse(p[11]),
							Lider = null, Enlazado = false };
						m.Desc = Describe(m);
						porToken[m.Token] = m;
					}
					else if (clave == "gem" && p.Length >= 6)
					{
						Mapa m;
						if (porToken.TryGetValue(p[0], out m))
							m.G.Add(new Gemela { SegNombre = p[1], Cant = int.Parse(p[2]), Saltada = p[3] == "1", Rechazada = p[4] == "1", Reintentos = int.Parse(p[5]) });
					}
				}
				catch { }
			}
			// Restoring the saved day means the first pulse only starts a new session when the day
			// has really changed.
			diaActual = dia;
		}

		// ================================================================= tipos internos
		internal class Gemela
		{
			public Seg S;
			public IOrden Orden;
			public int Cant;
			public int Llenado;
			public double Precio;
			public bool Saltada;
			public bool Rechazada;
			public bool CuentaRech;
			public bool FilaCsv;
			public bool Recrear;
			public int Reintentos;
			public int TicksHuerfana;
			public long TFill;
			/// <summary>
			/// An order is attached and Rz.Viva holds for its last known state.
			/// </summary>
			public bool Activa { get { return Orden != null && Rz.Viva(Estado); } }
			public string SegNombre = "";
			public EstadoOrden Estado = EstadoOrden.Unknown;
			public double MsEnvio = double.NaN;
		}

		/// <summary>
		/// One leader order and its twins. Token is embedded in every twin name and keys porToken;
		/// LiderViva and CancelPedida drive cleanup, orphan cancels and retries.
		/// </summary>
		internal class Mapa
		{
			public IOrden Lider;
			public AccionOrden Accion;
			public TipoOrden Tipo;
			public Tif Tif;
			public int CantLider;
			public int LiderLlenado;
			public double Lim;
			public double Stop;
			public double LiderPrecio;
			public long TLiderFill;
			public bool CancelPedida;
			public FotoEvento Ev;
			/// <summary>
			/// A twin whose follower is not known yet, such as one restored from disk, matches by
			/// account name, ignoring case.
			/// </summary>
			public Gemela De(Seg s)
			{
				for (int i = 0; i < G.Count; i++)
					if (ReferenceEquals(G[i].S, s) || (G[i].S == null && s != null && string.Equals(G[i].SegNombre, s.C.Nombre, StringComparison.OrdinalIgnoreCase)))
						return G[i];
				return null;
			}
			public string Token = "";
			public string IdLider = "";
			public string Instrumento = "";
			public string OcoLider = "";
			public DateTime Gtd = Rz.SinFecha;
			public bool LiderViva = true;
			/// <summary>
			/// Defaults to linked for maps created live; restored maps set it to false until
			/// EnlazarLiderL matches them.
			/// </summary>
			public bool Enlazado = true;
			public List<Gemela> G = new List<Gemela>();
			public string Desc = "";
		}

		/// <summary>
		/// Runtime state of one follower account: its config, its daily P&amp;L base, its cached
		/// positions, its lane, and the per-instrument correction bookkeeping.
		/// </summary>
		internal class Seg
		{
			public ConfCuenta C;
			public ICuenta Cuenta;
			public bool Permitida;
			public bool Fuera;
			public bool EsperaTodo;
			public int RechazosAjuste;
			public double Base;
			public int Pos;
			public int Objetivo;
			public bool ConDatos;
			public double Hoy;
			public bool AvisoDif;
			/// <summary>
			/// Read by Ejecutar without the lock to choose between inline sending and the lane.
			/// </summary>
			public volatile bool Lenta;
			public int Rapidas;
			public Queue<Action> Cola;
			public Thread Hilo;
			public volatile bool Fin;
			/// <summary>
			/// Steps queued or running on the lane, changed only with Interlocked.
			/// </summary>
			public int EnCarril;
			public string FueraDia = "";
			public HashSet<string> Espera = new HashSet<string>();
			/// <summary>
			/// Frozen fixed-size factor per instrument, cleared by PonerTam.
			/// </summary>
			public Dictionary<string, double> FFijo = new Dictionary<string, double>();
			/// <summary>
			/// Last target sent per instrument in execution mode. A rejected execution order
			/// removes its entry so the next event resends.
			/// </summary>
			public Dictionary<string, int> Mandado = new Dictionary<string, int>();
			/// <summary>
			/// Consecutive pulses on which an instrument showed a difference or an unclosed
			/// position.
			/// </summary>
			public Dictionary<string, int> Chequeos = new Dictionary<string, int>();
			public Dictionary<string, int> PosCache = new Dictionary<string, int>();
			public List<IOrden> Propias = new List<IOrden>();
			public string BaseDia = "";
			public string Motivo = "";
			public EstadoSeg Estado = EstadoSeg.EnPausa;
			public double UltDif = double.NaN;
			public double UltMsFills = double.NaN;
			public double UltMsEnvio = double.NaN;
		}

		/// <summary>
		/// Tipo: 0 new twin, 1 change, 2 cancel, 3 own market order. For type 3 the sign of Cant
		/// gives the side and Nombre becomes the order name.
		/// </summary>
		private class Paso
		{
			public int Tipo;
			public Seg S;
			public Mapa M;
			public Gemela G;
			public IOrden Orden;
			public int Cant;
			public double Lim;
			public double Stop;
			public string Instr = "";
			public string Nombre = "";
			public string Causa = "";
		}

		/// <summary>
		/// One pulse's read of an account. When Ok is false the other fields are not filled from
		/// the account.
		/// </summary>
		private class Lectura
		{
			public bool Ok;
			public double Real;
			public double NoReal;
			public List<PosInfo> Pos = new List<PosInfo>();
			public List<IOrden> Vivas = new List<IOrden>();
		}
	}
}
