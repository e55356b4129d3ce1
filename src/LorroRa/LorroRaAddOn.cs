/*
 * Wires a copy engine into NinjaTrader. When the Control Center appears, the add-on queues a
 * one-time start at idle priority. That start builds the engine, loads the licence, publishes the
 * engine and connects PuentePanel to delegates for the engine and for a UI dispatcher. A 250 ms
 * timer then pulses the engine, a 60-second timer rechecks the licence, and account or connection
 * status events fire the pulse at once. PuentePanel alone owns the single panel window and its
 * visible flag, and it sends every show, hide or toggle to the UI thread. Termination, taken only
 * by the instance that started things, disposes the timers, unhooks the events, disconnects the
 * bridge and then stops the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Shapes;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using LorroRa;

namespace LorroRa
{
    // Puente estático entre el AddOn y la ventana del panel.
    public static class PuentePanel
    {
        // Todo pasa por estos delegados para que el puente NO referencie el motor
        // (LorroRa.Motor).
        static volatile System.Func<IControl>     control;
        /// <summary>
        /// Gives the dispatcher to use when no panel exists or the panel's own dispatcher is
        /// shutting down; EnUI falls back to it and drops the action if it returns null.
        /// </summary>
        static volatile System.Func<System.Windows.Threading.Dispatcher> despachador;
        /// <summary>
        /// Volatile so Hay and Visible can read panel and visible from any thread without a lock,
        /// while Hacer, Al and the Closed handler write them on the UI thread.
        /// </summary>
        static volatile PanelRZR panel;
        static volatile bool     visible;

        // se invoca con cada ventana nueva, antes de mostrarla.
        public static System.Action<PanelRZR> AlCrear;

        /// <summary>
        /// Only stores the delegates and never creates a window; Hay turns true as soon as the
        /// engine delegate returns a non-null engine.
        /// </summary>
        public static void Conectar(System.Func<IControl> c, System.Func<System.Windows.Threading.Dispatcher> d)
        { control = c; despachador = d; }

        /// <summary>
        /// Clearing control first means any Hacer still queued finds no engine and creates no new
        /// window while the current one is being shut.
        /// </summary>
        public static void Desconectar()
        { control = null; CerrarDeVerdad(); despachador = null; }

        // hay motor cuando hay quien lo sirva.
        public static bool Hay()
        {
            // The delegate is copied to a local so a concurrent Desconectar cannot null it between
            // the test and the call; any exception reads as no engine.
            try { var c = control; return c != null && c() != null; }
            catch { return false; }
        }

        /// <summary>
        /// True only while a window exists and Al last saw it shown and not minimized.
        /// </summary>
        public static bool Visible() { return visible && panel != null; }

        // ventana YA creada (nunca la fabrica).
        public static PanelRZR Ventana { get { return panel; } }

        /// <summary>
        /// These only hand work to EnUI; off the UI thread they return before the window changes,
        /// so an immediate Visible call may still report the old state.
        /// </summary>
        public static void Alternar() { EnUI(() => Hacer(0)); }
        public static void Mostrar()  { EnUI(() => Hacer(1)); }
        public static void Ocultar()  { EnUI(() => Hacer(2)); }

        // apaga de verdad la ventana vigente y suelta la referencia.
        public static void CerrarDeVerdad()
        {
            try
            {
                var p = panel;
                if (p == null) return;
                // The reference and flag are cleared before the close, so the window's Closed
                // handler and Al see that it is no longer current and leave the fields alone.
                panel = null; visible = false;
                // apagar la ventana pertenece a su HILO
                if (p.Dispatcher.CheckAccess()) p.CerrarDeVerdad();
                else p.Dispatcher.InvokeAsync(p.CerrarDeVerdad);
            }
            catch { }
        }

        // ---- núcleo: todo en el HILO DE LA UI ----
        // directo si ya se está en él; si no, por InvokeAsync.
        private static void EnUI(System.Action a)
        {
            try
            {
                // The live panel's dispatcher is preferred; with no panel, or one whose dispatcher
                // is shutting down, the despachador delegate is asked instead.
                var p  = panel;
                var d  = p != null ? p.Dispatcher : null;
                // con panel cerrado el hilo hay que BUSCARLO
                if (d == null || d.HasShutdownStarted) { var df = despachador; d = df != null ? df() : null; }
                if (d == null || d.HasShutdownStarted) return;
                // On the UI thread the action runs at once, in order with the caller; otherwise
                // InvokeAsync queues it and returns without waiting.
                if (d.CheckAccess()) a(); else d.InvokeAsync(a);
            }
            catch { }
        }

        // refresca «visible» a partir del estado de la ventana.
        private static void Al(PanelRZR p)
        {
            // si ya no es el vigente, es el huérfano de una puesta en marcha anterior y no se toca
            if (panel == p) visible = p.IsVisible && p.WindowState != WindowState.Minimized;
        }

        // que: 0=alterna  1=muestra  2=oculta. Dueña de panel y visible.
        private static void Hacer(int que)
        {
            try
            {
                var p = panel;
                if (p == null)
                {
                    // With no window, hide does nothing, while toggle and show both fall through
                    // to create and show one.
                    if (que == 2) return;
                    var cf = control;
                    var c = cf != null ? cf() : null;
                    // Without an engine no window is built, so the menu entry does nothing until
                    // Asegurar has finished.
                    if (c == null) return;
                    // primera vez: crear la ventana, enganchar sus eventos y mostrarla.
                    var nueva = new PanelRZR(c) { OcultarAlCerrar = true };
                    // The handlers capture nueva rather than reading panel, so events from an
                    // older window that was replaced are ignored by Al and by the Closed test.
                    nueva.IsVisibleChanged += (s, ev) => Al(nueva);
                    nueva.StateChanged     += (s, ev) => Al(nueva);
                    nueva.Closed           += (s, ev) => { if (panel == nueva) { panel = null; visible = false; } };
                    // AlCrear is read once into a local and runs before the window is published or
                    // shown, so a subscriber can adjust the window first.
                    var al0 = AlCrear; if (al0 != null) al0(nueva);   // aviso al addon
                    // Published before Show so the IsVisibleChanged raised by Show passes the
                    // panel == p test in Al.
                    panel = nueva;
                    nueva.Show();
                    Al(nueva);
                }
                else
                {
                    // A minimized window counts as not shown: toggling it (0) restores it,
                    // toggling a normal visible window hides it, and 2 always hides.
                    bool mostrada = p.IsVisible && p.WindowState != WindowState.Minimized;
                    bool ocultar  = que == 2 || (que == 0 && mostrada);
                    if (ocultar)
                    {
                        if (p.IsVisible) p.Hide();
                    }
                    else
                    {
                        if (!p.IsVisible) p.Show();
                        // Show does not restore a minimized window, so the state is reset to
                        // Normal here.
                        if (p.WindowState == WindowState.Minimized) p.WindowState = WindowState.Normal;
                        if (p.ShowActivated) p.Activate();
                    }
                    // Recomputed explicitly because Show or Hide on a window already in that state
                    // raises no event.
                    Al(p);
                }
            }
            catch { }
        }
    }
}

namespace NinjaTrader.NinjaScript.AddOns.Altezo
{
    // ---- ciclo de vida ----
    public class LorroRaAddOn : AddOnBase
    {
        /// <summary>
        /// PonerMenu adopts an entry whose header equals the current title and removes one carrying
        /// the old title.
        /// </summary>
        const string TITULO_MENU = "RYZENREPLICATOR";
        const string TITULO_MENU_VIEJO = "LORRORA";
        /// <summary>
        /// Serialises Asegurar against the Terminated branch so a start and a stop never
        /// interleave.
        /// </summary>
        static readonly object candado = new object();
        // candado PROPIO del registro: el motor llama a Traza desde muchos hilos a
        // la vez.
        static readonly object candTraza = new object();
        /// <summary>
        /// Static, so every add-on instance shares one engine; dueno records the instance that
        /// started it and is the only one allowed to stop it.
        /// </summary>
        static LorroRa.Motor motor;
        static LorroRaAddOn  dueno;
        static System.Threading.Timer reloj, relojLic;
        // hilo de la UI del control center; si no lo hay, se usa el de la aplicación.
        static System.Windows.Threading.Dispatcher hiloCC;
        // suscripciones de las cuentas: cambios EN CALIENTE (activar/desactivar) sin esperar el tic
        static EventHandler<AccountStatusEventArgs>    alCuenta;
        /// <summary>
        /// The delegates are kept so exactly the same instances can be removed from the static
        /// events at termination.
        /// </summary>
        static EventHandler<ConnectionStatusEventArgs> alConexion;

        /// <summary>
        /// SetDefaults only names the add-on; start-up happens from OnWindowCreated, and Terminated
        /// is the only other state handled.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name        = "CaldaraReplicator";
                Description = "RYZENREPLICATOR: replica las órdenes de una cuenta líder en otras cuentas del mismo NinjaTrader.";
                return;
            }
            if (State == State.Terminated)
            {
                lock (candado)
                {
                    // solo si ES NUESTRO: si NinjaTrader reinicia el addon, el timer
                    // de la copia nueva no se mata por el Terminated tardío de la vieja.
                    if (dueno != this || motor == null) return;
                    // Timers go first so no new pulse starts, then events are unhooked and the
                    // bridge disconnected before the engine stops; each step has its own try so
                    // one failure does not skip the rest.
                    try { if (reloj != null) reloj.Dispose(); } catch { }
                    reloj = null;
                    try { if (relojLic != null) relojLic.Dispose(); } catch { }
                    relojLic = null;
                    try
                    {
                        if (alCuenta   != null) Account.AccountStatusUpdate         -= alCuenta;
                        if (alConexion != null) Connection.ConnectionStatusUpdate   -= alConexion;
                    }
                    catch { }
                    alCuenta = null; alConexion = null;
                    try { LorroRa.PuentePanel.Desconectar(); } catch { } // suelta los delegados ANTES de parar
                    try { motor.Parar(); } catch { }
                    // Clearing motor lets a later instance's Asegurar build a fresh engine instead
                    // of returning early.
                    motor = null; dueno = null;
                }
            }
        }

        // ---- arranque: una vez; idempotente, el primero manda ----
        void Asegurar()
        {
            lock (candado)
            {
                // The first caller wins; calls from later windows, Loaded events or the retry
                // timer return here.
                if (motor != null) return;
                // dir holds traza.txt and is passed to the engine; the licence folder is a
                // separate one named after the menu title.
                var dir = System.IO.Path.Combine(Globals.UserDataDir, "LorroRa");
                var m = new LorroRa.Motor(new ProveedorNT(), dir);
                // la traza del motor va al registro.
                m.Traza = s => Traza(dir, s);
                // licencia: si falla la carga se anota y se sigue.
                try
                {
                    LorroRa.LicenciaRzr.Dir = System.IO.Path.Combine(Globals.UserDataDir, TITULO_MENU);
                    LorroRa.LicenciaRzr.VERSION = "0.4.2";
                    LorroRa.LicenciaRzr.Log = s => Traza(dir, s);
                    LorroRa.LicenciaRzr.Cargar();
                }
                catch (Exception ex) { Traza(dir, "licencia: " + ex.Message); }
                m.LicMotivo    = LorroRa.LicenciaRzr.MotivoBloqueo;
                // el motor consulta si la licencia está pendiente de comprobar.
                m.LicPendiente = () => LorroRa.LicenciaRzr.Pendiente;
                // The engine is started before it is stored in motor, so the pulse timer and the
                // bridge, both wired after this, never see a half-started engine.
                m.Arrancar();
                motor = m;
                dueno = this;
                // el puente se conecta DESPUÉS de publicar el motor; su hilo es el del
                // control center o, si no, el de la aplicación.
                LorroRa.PuentePanel.Conectar(
                    () => motor,
                    () => { var h = hiloCC; return h != null && !h.HasShutdownStarted ? h : (Application.Current == null ? null : Application.Current.Dispatcher); });
                // The first pulse comes after 250 ms; callbacks run on pool threads and can
                // overlap if a pulse takes longer than 250 ms, so Pulso may be entered by two
                // threads at once.
                reloj = new System.Threading.Timer(_ => { try { var mm = motor; if (mm != null) mm.Pulso(); } catch { } }, null, 250, 250);
                // comprobación de licencia, más lenta: la caducidad entra sin reiniciar.
                relojLic = new System.Threading.Timer(_ => { try { LorroRa.LicenciaRzr.Comprobar(false); } catch { } }, null, 500, 60000);
                // y cada cambio de cuenta o de conexión adelanta el pulso de inmediato.
                alCuenta   = (_, __) => { try { var mm = reloj; if (mm != null) mm.Change(0, 250); } catch { } };
                alConexion = (_, __) => { try { var mm = reloj; if (mm != null) mm.Change(0, 250); } catch { } };
                try
                {
                    Account.AccountStatusUpdate        += alCuenta;
                    Connection.ConnectionStatusUpdate  += alConexion;
                }
                catch (Exception ex) { Traza(dir, "estado de cuentas: " + ex.Message); }
            }
        }
        /// <summary>
        /// Static and handed the folder on each call, so the engine and the licence code can log
        /// from any thread; the line carries local time to the millisecond and is written as UTF-8
        /// without a byte-order mark.
        /// </summary>
        static void Traza(string dir, string t)
        {
            // añade una línea fechada a traza.txt; nunca lanza.
            try
            {
                lock (candTraza)   // serializa los registros sueltos
                    File.AppendAllText(System.IO.Path.Combine(dir, "traza.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + t + "\r\n", new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        // ---- montaje (por ventana) ----
        protected override void OnWindowCreated(Window window)
        {
            // Only the Control Center window is handled; every other window is ignored.
            var cc = window as NinjaTrader.Gui.ControlCenter;
            if (cc == null) return;
            try
            {
                // hilo del control center para el puente, y el menú si ya se puede
                hiloCC = cc.Dispatcher;
                // hiloCC is set first so the bridge's dispatcher delegate returns this thread;
                // PonerMenu returns quietly if the menus are not built yet.
                PonerMenu(cc);
                // El arranque se encola en el despachador del control center, en
                // inactividad (ContextIdle), y solo corre con el control center
                // cargado, el addon vivo y la aplicación sin cerrarse.
                Action iniciar = () => cc.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                {
                    // Example: if the Control Center unloads or the add-on terminates before the
                    // idle callback runs, the queued start does nothing.
                    if (State == State.Terminated || !cc.IsLoaded || cc.Dispatcher.HasShutdownStarted) return;
                    try { Asegurar(); PonerMenu(cc); }
                    catch (Exception ex) { Traza(System.IO.Path.Combine(Globals.UserDataDir, "LorroRa"), "inicio diferido: " + ex); }
                }));
                // Start can be queued both here and on Loaded; Asegurar and PonerMenu are
                // idempotent, so running twice adds no second engine or entry.
                cc.Loaded += (s, e) => { PonerMenu(cc); iniciar(); };
                if (cc.IsLoaded) iniciar();
                // A one-shot retry three seconds later places the menu entry if the menus appear
                // after Loaded.
                var rt = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                rt.Tick += (s, e) => { rt.Stop(); PonerMenu(cc); };
                rt.Start();
            }
            catch { }
        }

        protected override void OnWindowDestroyed(Window window)
        {
            if (!(window is NinjaTrader.Gui.ControlCenter)) return;
            try
            {
                // The entry is removed only while still attached, and both fields are cleared so
                // the next Control Center starts from nothing.
                if (menuPadre != null && menu != null && menuPadre.Items.Contains(menu))
                    menuPadre.Items.Remove(menu);
            }
            catch { }
            menu = null; menuPadre = null;
            // el panel estaba prendido a la ventana ya destruida: de verdad, no oculto
            try { LorroRa.PuentePanel.CerrarDeVerdad(); } catch { }
        }

        // Menú RYZENREPLICATOR colgado del menú «Nuevo» (o, si no, de «Herramientas»)
        // del control center, con el estilo nativo MainMenuItem. Idempotente.
        NinjaTrader.Gui.Tools.NTMenuItem menu; System.Windows.Controls.MenuItem menuPadre;
        void PonerMenu(NinjaTrader.Gui.ControlCenter cc)
        {
            try
            {
                // An entry still attached to its parent means nothing is left to do.
                if (menu != null && menuPadre != null && menuPadre.Items.Contains(menu)) return;
                var raiz = MenuDe(cc, "newMenuItem", "ControlCenterMenuItemNew");
                // Falls back to the Tools menu; if neither is found the entry is attempted again
                // on a later call.
                if (raiz == null) raiz = MenuDe(cc, "toolsMenuItem", "ControlCenterMenuItemTools");
                if (raiz == null) return;   // esta vista aún no ha montado sus menús
                // si ya existe el menú se adopta; el viejo (LORRORA) se retira.
                foreach (var o in raiz.Items)
                {
                    var mi = o as MenuItem;
                    // An existing entry is adopted as it is, with no new Click handler, so
                    // repeated calls never duplicate the entry or its handler.
                    if (mi != null && TITULO_MENU.Equals(mi.Header as string)) { menuPadre = raiz; menu = mi as NinjaTrader.Gui.Tools.NTMenuItem; return; }
                    // The loop stops right after removing the old entry, because changing Items
                    // during foreach would throw.
                    if (mi != null && TITULO_MENU_VIEJO.Equals(mi.Header as string)) { raiz.Items.Remove(mi); break; }
                }
                menu = new NinjaTrader.Gui.Tools.NTMenuItem();
                menu.Header = TITULO_MENU;
                // If the style is not found, the entry keeps the default MenuItem look.
                var est = Application.Current.TryFindResource("MainMenuItem") as Style;  // MENÚ PRINCIPAL nativo
                if (est != null) menu.Style = est;
                menu.Click += (s, e) => AbrirPanel();
                raiz.Items.Add(menu); menuPadre = raiz;   // por ÚLTIMO del «Nuevo»
            }
            catch { }
        }

        // El MenuItem por el campo del control center (reflexión) y, si no sale,
        // buscándolo en el árbol visual por AutomationId o nombre.
        static System.Windows.Controls.MenuItem MenuDe(NinjaTrader.Gui.ControlCenter cc, string campo, string id)
        {
            try
            {
                // The field is looked up by name, public or not; if it is missing or not a
                // MenuItem, the visual-tree search below is used.
                var f = typeof(NinjaTrader.Gui.ControlCenter).GetField(campo, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var m = f != null ? f.GetValue(cc) as System.Windows.Controls.MenuItem : null;
                if (m != null) return m;
            }
            catch { }
            return BuscarMenu(cc, id);
        }

        static System.Windows.Controls.MenuItem BuscarMenu(System.Windows.DependencyObject raiz, string id)
        {
            try
            {
                // A depth-first search that returns the first MenuItem whose AutomationId or Name
                // matches id, ignoring case, and returns null when nothing matches.
                var n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(raiz);
                for (int i = 0; i < n; i++)
                {
                    var hijo = System.Windows.Media.VisualTreeHelper.GetChild(raiz, i);
                    var mi = hijo as System.Windows.Controls.MenuItem;
                    if (mi != null && (id.Equals(System.Windows.Automation.AutomationProperties.GetAutomationId(mi), StringComparison.OrdinalIgnoreCase)
                                    || id.Equals(mi.Name, StringComparison.OrdinalIgnoreCase))) return mi;
                    var r = BuscarMenu(hijo, id);
                    if (r != null) return r;
                }
            }
            catch { }
            return null;
        }

        internal static void AbrirPanel()
        {
            // el hilo y la comprobación del motor los pone PuentePanel.
            LorroRa.PuentePanel.Mostrar();
        }
    }

    // ---- puente `CaldaraReplicatorPuente` ------------------------
    // Acceso mínimo al panel para otras herramientas del mismo proceso.
    public static class CaldaraReplicatorPuente
    {
        /// <summary>
        /// Thin wrappers over PuentePanel; like it, Alternar returns before the window has changed.
        /// </summary>
        public static bool Hay()      { return LorroRa.PuentePanel.Hay(); }
        public static bool Visible()  { return LorroRa.PuentePanel.Visible(); }
        public static void Alternar() { LorroRa.PuentePanel.Alternar(); }
    }
    /// <summary>
    /// Adapts NinjaTrader accounts for the engine and keeps one CuentaNT per Account, so repeated
    /// calls return the same wrapper; entries are never removed.
    /// </summary>
    internal class ProveedorNT : IProveedorCuentas
    {
        // reusar el contenedor CuentaNT ya creado para cada cuenta. Account.All se
        // copia bajo su propio candado y el diccionario se trabaja bajo el suyo.
        readonly Dictionary<Account, CuentaNT> cuentas = new Dictionary<Account, CuentaNT>();
        public List<ICuenta> Todas()
        {
            var lista = new List<ICuenta>();
            var copia = new List<Account>();
            // The snapshot is taken under Account.All's lock, so wrapping the accounts afterwards
            // does not hold the platform's lock; null entries are skipped.
            lock (Account.All) foreach (var a in Account.All) if (a != null) copia.Add(a);
            // The dictionary has its own lock because Todas can be reached from pool threads at
            // the same time.
            lock (cuentas)
            foreach (var ntAcc in copia)
            {
                try
                {
                    // The backtest account is never offered to the engine.
                    if (string.Equals(ntAcc.Name, Account.BackTestAccountName, StringComparison.OrdinalIgnoreCase)) continue;
                    CuentaNT c;
                    // A failure while wrapping one account skips only that account; the rest of
                    // the list is still returned.
                    if (!cuentas.TryGetValue(ntAcc, out c)) { c = new CuentaNT(ntAcc); cuentas[ntAcc] = c; }
                    lista.Add(c);
                }
                catch { }
            }
            return lista;
        }
    }
    /// <summary>
    /// Reads the wrapped Order on every property access, so values follow the live order; null
    /// strings come back as empty strings.
    /// </summary>
    internal class OrdenNT : IOrden
    {
        public readonly Order O; public OrdenNT(Order o){O=o;}
        public string Id { get { return O.OrderId ?? ""; } }
        public string Nombre { get { return O.Name ?? ""; } }
        public string Instrumento { get { return O.Instrument == null ? "" : O.Instrument.FullName; } }
        public AccionOrden Accion { get { return CuentaNT.Accion(O.OrderAction); } }
        public TipoOrden   Tipo   { get { return CuentaNT.Tipo(O.OrderType); } }
        public Tif         Tif    { get { return CuentaNT.TifDe(O.TimeInForce); } }
        /// <summary>
        /// For any time-in-force other than Gtd the date is Rz.SinFecha rather than the order's Gtd
        /// field.
        /// </summary>
        public DateTime    Gtd    { get { return O.TimeInForce == NinjaTrader.Cbi.TimeInForce.Gtd ? O.Gtd : Rz.SinFecha; } }
        public string      Oco    { get { return O.Oco ?? ""; } }
        public int    Cantidad { get { return O.Quantity; } }
        public int    Llenado  { get { return O.Filled; } }
        public double Limite   { get { return O.LimitPrice; } }
        public double Stop     { get { return O.StopPrice; } }
        public double PrecioMedio { get { return O.AverageFillPrice; } }
        public EstadoOrden Estado { get { return CuentaNT.Estado(O.OrderState); } }
    }
}
