/*
 * Wraps one NinjaTrader Account behind the neutral ICuenta model. Platform order and execution
 * events are turned into EvOrden and EvEjec and passed on, and orders from CrearOrden or
 * OrdenesVivas come back as OrdenNT wrappers. Every Order maps to a single wrapper through the
 * envolturas table, so the wrapper seen in a later event is the same object returned when the order
 * was created. Instruments are resolved by full name through a static cache that orders, executions
 * and positions fill, with a platform lookup as fallback. The platform events stay subscribed only
 * while a handler is attached to either ICuenta event, and static switch methods translate between
 * the two sets of enums.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using LorroRa;

namespace NinjaTrader.NinjaScript.AddOns.Altezo
{
    /// <summary>
    /// Adaptador de una cuenta real de NinjaTrader a <see cref="ICuenta"/>. Conserva un
    /// objeto por orden, identifica un instrumento por su nombre y propaga los eventos.
    /// Los campos con estado (enganche y tabla de órdenes) se leen y escriben bajo un
    /// único cierre.
    /// </summary>
    internal class CuentaNT : ICuenta
    {
        private readonly Account a;
        private Action<ICuenta, EvOrden> alOrden;
        private Action<ICuenta, EvEjec> alEjec;
        private bool enganchada;
        /// <summary>
        /// Keyed by the platform Order reference. The same dictionary also serves as the lock
        /// object for alOrden, alEjec and enganchada, so subscription changes and wrapper creation
        /// never interleave.
        /// </summary>
        private readonly Dictionary<Order, OrdenNT> envolturas = new Dictionary<Order, OrdenNT>();
        /// <summary>
        /// Static, so all CuentaNT instances share one name-to-instrument cache keyed by
        /// Instrument.FullName. A concurrent dictionary is used because it is written from event
        /// handlers and read from order calls without taking the envolturas lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Instrument> instrumentos =
            new ConcurrentDictionary<string, Instrument>();

        public CuentaNT(Account cuenta) { a = cuenta; }

        public string Nombre      { get { return a.Name ?? ""; } }
        /// <summary>
        /// Each connection getter catches any exception from the platform objects and returns a
        /// fallback ("Unknown", empty string or false) instead of throwing to the caller.
        /// </summary>
        public string Proveedor   { get { try { return a.Provider.ToString(); } catch { return "Unknown"; } } }
        public string Conexion    { get { try { return a.Connection == null || a.Connection.Options == null ? "" : (a.Connection.Options.Name ?? ""); } catch { return ""; } } }
        public bool Conectada     { get { try { return a.Connection != null && a.Connection.Status == ConnectionStatus.Connected; } catch { return false; } } }

        public event Action<ICuenta, EvOrden> OrdenActualizada
        {
            // Adding a handler always calls Enganchar, which is a no-op after the first time, so
            // the platform events are attached once no matter how many handlers subscribe.
            add { lock (envolturas) { alOrden += value; Enganchar(); } }
            // Soltar detaches only when both alOrden and alEjec are null, so removing the last
            // order handler keeps the platform hooks while an execution handler remains.
            remove { lock (envolturas) { alOrden -= value; Soltar(); } }
        }
        public event Action<ICuenta, EvEjec> Ejecutada
        {
            add { lock (envolturas) { alEjec += value; Enganchar(); } }
            remove { lock (envolturas) { alEjec -= value; Soltar(); } }
        }

        private void Enganchar()
        {
            if (enganchada) return;
            a.OrderUpdate += AlOrdenNT;
            a.ExecutionUpdate += AlEjecNT;
            enganchada = true;
        }
        private void Soltar()
        {
            // Both ICuenta events share one pair of platform subscriptions, so this returns early
            // while either delegate still has subscribers.
            if (!enganchada || alOrden != null || alEjec != null) return;
            a.OrderUpdate -= AlOrdenNT;
            a.ExecutionUpdate -= AlEjecNT;
            enganchada = false;
        }

        /// <summary>Objeto de orden único por cada orden real. Guarda una referencia
        /// al instrumento, para no tener que pedirlo otra vez.</summary>
        private OrdenNT Envolver(Order o)
        {
            lock (envolturas)
            {
                OrdenNT w;
                if (envolturas.TryGetValue(o, out w)) return w;
                // Sweep of finished orders. For example, at 4001 entries the next new order
                // removes every Filled, Cancelled or Rejected key before adding its own. Live
                // orders are kept, so the table can still hold more than 4000 entries if most of
                // them are live.
                if (envolturas.Count > 4000)
                {
                    // Keys are collected first and removed afterwards because a Dictionary cannot
                    // be modified while its keys are being enumerated.
                    var muertas = new List<Order>();
                    foreach (Order k in envolturas.Keys)
                        if (k.OrderState == OrderState.Filled || k.OrderState == OrderState.Cancelled || k.OrderState == OrderState.Rejected)
                            muertas.Add(k);
                    foreach (Order k in muertas) envolturas.Remove(k);
                }
                w = new OrdenNT(o);
                envolturas[o] = w;
                // Caching the instrument here lets CrearOrden, Tick and ValorPunto later find it
                // by name without a platform lookup.
                if (o.Instrument != null) instrumentos[o.Instrument.FullName] = o.Instrument;
                return w;
            }
        }

        private void AlOrdenNT(object sender, OrderEventArgs e)
        {
            Action<ICuenta, EvOrden> h = alOrden;
            if (h == null || e == null || e.Order == null) return;
            // Orders whose type is Unknown are dropped and never reach the handler or the wrapper
            // table.
            if (e.Order.OrderType == OrderType.Unknown) return;
            var ev = new EvOrden();
            ev.Orden = Envolver(e.Order);
            ev.Estado = Estado(e.OrderState);
            ev.Cantidad = e.Quantity;
            ev.Llenado = e.Filled;
            ev.Limite = e.LimitPrice;
            ev.Stop = e.StopPrice;
            ev.PrecioMedio = e.AverageFillPrice;
            // The comment prefers the event's text, then the error code name, then an empty
            // string. If reading these throws, Comentario is simply left unset.
            try { ev.Comentario = !string.IsNullOrEmpty(e.Comment) ? e.Comment
                                : e.Error != ErrorCode.NoError ? e.Error.ToString() : ""; }
            catch { }
            h(this, ev);
        }

        private void AlEjecNT(object sender, ExecutionEventArgs e)
        {
            Action<ICuenta, EvEjec> h = alEjec;
            if (h == null || e == null || e.Execution == null || e.Execution.Instrument == null) return;
            // The event quantity is made positive and the sign is taken from MarketPosition. For
            // example, a quantity of 3 on a Short execution becomes -3, and any position that is
            // not Long is treated as negative.
            int cant = Math.Abs(e.Quantity);
            if (cant == 0) return;
            var ev = new EvEjec();
            ev.Instrumento = e.Execution.Instrument.FullName;
            ev.Cantidad = e.Execution.MarketPosition == MarketPosition.Long ? cant : -cant;
            ev.Precio = e.Price;
            // The name comes from the execution's order when there is one, otherwise from the
            // execution itself, and is never null.
            ev.NombreOrden = e.Execution.Order == null ? (e.Execution.Name ?? "") : (e.Execution.Order.Name ?? "");
            instrumentos[ev.Instrumento] = e.Execution.Instrument;
            h(this, ev);
        }

        // ------------------------------ instrumentos ------------------------------------

        private static Instrument Instr(string nombre)
        {
            Instrument i;
            // A cached null is ignored, and only a non-null result from Instrument.GetInstrument
            // is stored. Callers get null when the name cannot be resolved, so CrearOrden returns
            // null and Tick and ValorPunto return 0.
            if (instrumentos.TryGetValue(nombre, out i) && i != null) return i;
            try { i = Instrument.GetInstrument(nombre, false); }
            catch { i = null; }
            if (i != null) instrumentos[nombre] = i;
            return i;
        }

        // ------------------------------ órdenes -----------------------------------------

        public IOrden CrearOrden(string instrumento, AccionOrden accion, TipoOrden tipo, Tif tif,
                                 int cantidad, double limite, double stop, string oco, string nombre, DateTime gtd)
        {
            Instrument i = Instr(instrumento);
            if (i == null) return null;
            // Orders are always created with OrderEntry.Manual and a null OCO is turned into an
            // empty string. The given gtd is passed only for a Gtd order whose date is earlier
            // than Rz.SinFecha; every other case gets Globals.MaxDate.
            Order o = a.CreateOrder(i, AccionNT(accion), TipoNT(tipo), OrderEntry.Manual, TifNT(tif),
                                    cantidad, limite, stop, oco ?? "", nombre,
                                    tif == Tif.Gtd && gtd < Rz.SinFecha ? gtd : Globals.MaxDate, null);
            // A created order goes through Envolver, so the wrapper returned here is the same
            // object later delivered in its OrdenActualizada events.
            return o == null ? null : Envolver(o);
        }
        /// <summary>
        /// The cast requires an IOrden produced by this class; any other implementation throws
        /// InvalidCastException here, as it does in Cambiar and Cancelar.
        /// </summary>
        public void Enviar(IOrden o)     { a.Submit(new[] { ((OrdenNT)o).O }); }
        public void Cambiar(IOrden o, int cantidad, double limite, double stop)
        {
            Order n = ((OrdenNT)o).O;
            // All three changed values are always written, so a caller that wants to change only
            // one field must pass the current values for the other two.
            n.QuantityChanged = cantidad;
            n.LimitPriceChanged = limite;
            n.StopPriceChanged = stop;
            a.Change(new[] { n });
        }
        public void Cancelar(IOrden o)   { a.Cancel(new[] { ((OrdenNT)o).O }); }

        public List<PosInfo> Posiciones()
        {
            var r = new List<PosInfo>();
            // The platform Positions collection is enumerated under a lock on itself so it is not
            // walked while being modified under that same lock.
            lock (a.Positions)
            {
                foreach (Position p in a.Positions)
                {
                    if (p == null || p.Instrument == null) continue;
                    // Positions are signed: Long keeps its quantity and Short negates it, so Short
                    // 2 becomes -2. A flat position gives 0 and is skipped.
                    int q = p.MarketPosition == MarketPosition.Long ? p.Quantity
                          : p.MarketPosition == MarketPosition.Short ? -p.Quantity : 0;
                    if (q == 0) continue;
                    instrumentos[p.Instrument.FullName] = p.Instrument;
                    r.Add(new PosInfo { Instrumento = p.Instrument.FullName, Cantidad = q, PrecioMedio = p.AveragePrice });
                }
            }
            return r;
        }

        // Órdenes vivas de la cuenta, cada una con su objeto aunque todavía no haya
        // llegado ningún evento suyo.
        public List<IOrden> OrdenesVivas()
        {
            var src = new List<Order>();
            // Only matching orders are copied while the lock is held. Their wrappers are made
            // after it is released, so the lock on a.Orders is never held while Envolver takes the
            // envolturas lock.
            lock (a.Orders)
            {
                foreach (Order o in a.Orders)
                    if (o != null && o.Instrument != null && Rz.Viva(Estado(o.OrderState))) src.Add(o);
            }
            var r = new List<IOrden>(src.Count);
            foreach (Order o in src) r.Add(Envolver(o));
            return r;
        }

        public double Realizado
        {
            get
            {
                // The value is read in US dollars. Any exception returns 0, so a failed read
                // cannot be told apart from zero profit or loss, and the same holds for
                // NoRealizado.
                try { return a.Get(AccountItem.RealizedProfitLoss, Currency.UsDollar); }
                catch { return 0; }
            }
        }
        public double NoRealizado
        {
            get
            {
                try { return a.Get(AccountItem.UnrealizedProfitLoss, Currency.UsDollar); }
                catch { return 0; }
            }
        }

        // Tamaño del paso y valor del punto del instrumento; 0 si no se puede leer.
        public double Tick(string instrumento)
        {
            Instrument i = Instr(instrumento);
            return i == null || i.MasterInstrument == null ? 0 : i.MasterInstrument.TickSize;
        }
        public double ValorPunto(string instrumento)
        {
            Instrument i = Instr(instrumento);
            return i == null || i.MasterInstrument == null ? 0 : i.MasterInstrument.PointValue;
        }

        public static EstadoOrden Estado(OrderState s)
        {
            switch (s)
            {
                case OrderState.Initialized: return EstadoOrden.Initialized;
                case OrderState.Submitted: return EstadoOrden.Submitted;
                case OrderState.Accepted: return EstadoOrden.Accepted;
                // PendingSubmit is reported as Accepted because the neutral model has no separate
                // pending-submit state. Any state not listed becomes Unknown.
                case OrderState.PendingSubmit: return EstadoOrden.Accepted;
                case OrderState.Working: return EstadoOrden.Working;
                case OrderState.TriggerPending: return EstadoOrden.TriggerPending;
                case OrderState.ChangePending: return EstadoOrden.ChangePending;
                case OrderState.ChangeSubmitted: return EstadoOrden.ChangeSubmitted;
                case OrderState.CancelPending: return EstadoOrden.CancelPending;
                case OrderState.CancelSubmitted: return EstadoOrden.CancelSubmitted;
                case OrderState.PartFilled: return EstadoOrden.PartFilled;
                case OrderState.Filled: return EstadoOrden.Filled;
                case OrderState.Cancelled: return EstadoOrden.Cancelled;
                case OrderState.Rejected: return EstadoOrden.Rejected;
                default: return EstadoOrden.Unknown;
            }
        }
        public static AccionOrden Accion(OrderAction x)
        {
            switch (x) { case OrderAction.Sell: return AccionOrden.Sell;
                         case OrderAction.BuyToCover: return AccionOrden.BuyToCover;
                         case OrderAction.Buy: return AccionOrden.Buy;
                         // Every value other than Sell, BuyToCover or Buy maps to SellShort.
                         // Because AccionNT uses the same default, the two methods are inverses
                         // over the four neutral actions.
                         default: return AccionOrden.SellShort; }
        }
        private static OrderAction AccionNT(AccionOrden x)
        {
            switch (x) { case AccionOrden.Sell: return OrderAction.Sell;
                         case AccionOrden.BuyToCover: return OrderAction.BuyToCover;
                         case AccionOrden.Buy: return OrderAction.Buy;
                         default: return OrderAction.SellShort; }
        }
        public static TipoOrden Tipo(OrderType x)
        {
            switch (x) { case OrderType.Limit: return TipoOrden.Limit;
                         case OrderType.StopLimit: return TipoOrden.StopLimit;
                         case OrderType.StopMarket: return TipoOrden.StopMarket;
                         case OrderType.MIT: return TipoOrden.MIT;
                         // Only four platform types are recognised; all others, including Unknown,
                         // are reported as Market.
                         default: return TipoOrden.Market; }
        }
        private static OrderType TipoNT(TipoOrden x)
        {
            switch (x) { case TipoOrden.MIT: return OrderType.MIT;
                         case TipoOrden.StopLimit: return OrderType.StopLimit;
                         case TipoOrden.StopMarket: return OrderType.StopMarket;
                         case TipoOrden.Limit: return OrderType.Limit;
                         default: return OrderType.Market; }
        }
        public static Tif TifDe(TimeInForce x)
        {
            switch (x) { case TimeInForce.Gtd: return Tif.Gtd;
                         case TimeInForce.Opg: return Tif.Opg;
                         case TimeInForce.Ioc: return Tif.Ioc;
                         case TimeInForce.Gtc: return Tif.Gtc;
                         // Any time in force not listed is reported as Day, the same default TifNT
                         // uses in the other direction.
                         default: return Tif.Day; }
        }
        private static TimeInForce TifNT(Tif x)
        {
            switch (x) { case Tif.Gtd: return TimeInForce.Gtd;
                         case Tif.Opg: return TimeInForce.Opg;
                         case Tif.Ioc: return TimeInForce.Ioc;
                         case Tif.Gtc: return TimeInForce.Gtc;
                         default: return TimeInForce.Day; }
        }
    }
}
