/*
 * STAND-IN for NinjaTrader 8's NinjaTrader.Cbi namespace: not NinjaTrader's code. It is written
 * from what the add-on calls, plus what a host needs to create accounts, connections and
 * instruments and to move a price. It does the work of a simulated broker account synchronously on
 * the caller's thread: orders go Submitted, Accepted and Working; a market order fills at once at
 * the instrument's price, and limit, stop, stop-limit and MIT orders rest until a price move
 * reaches them. A fill updates the position, books realized profit and cancels the OCO siblings.
 * One account rule, MaxPosition, rejects an order that would take the position past it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.Cbi
{
	public enum OrderState
	{
		Initialized, Submitted, Accepted, PendingSubmit, Working, TriggerPending, ChangePending, ChangeSubmitted,
		CancelPending, CancelSubmitted, PartFilled, Filled, Cancelled, Rejected, Unknown
	}
	public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
	public enum OrderType { Market, Limit, StopMarket, StopLimit, MIT, Unknown }
	public enum TimeInForce { Day, Gtc, Ioc, Opg, Gtd }
	public enum OrderEntry { Manual, Automated }
	public enum MarketPosition { Flat, Long, Short }
	public enum ErrorCode { NoError, OrderRejected }
	public enum AccountItem { RealizedProfitLoss, UnrealizedProfitLoss }
	public enum Currency { UsDollar }
	public enum ConnectionStatus { Disconnected, Connecting, Connected }
	public enum Provider { Simulator, Playback, Live }

	public class MasterInstrument
	{
		public double TickSize;
		public double PointValue;
	}

	/// <summary>Instrumento con su último precio. Los creados quedan registrados por nombre.</summary>
	public class Instrument
	{
		static readonly Dictionary<string, Instrument> registro = new Dictionary<string, Instrument>();
		public string FullName { get; private set; }
		public MasterInstrument MasterInstrument { get; private set; }
		public double Price { get; private set; }

		public Instrument(string fullName, double tickSize, double pointValue, double price)
		{
			FullName = fullName; Price = price;
			MasterInstrument = new MasterInstrument { TickSize = tickSize, PointValue = pointValue };
			lock (registro) registro[fullName] = this;
		}

		public static Instrument GetInstrument(string name, bool create)
		{
			Instrument i;
			lock (registro) return registro.TryGetValue(name ?? "", out i) ? i : null;
		}

		/// <summary>Mueve el precio y llena en cada cuenta las órdenes que ese precio alcanza.</summary>
		public void MoveTo(double price)
		{
			Price = price;
			List<Account> cuentas;
			lock (Account.All) cuentas = Account.All.ToList();
			foreach (Account a in cuentas) a.Revisar(this);
		}
	}

	public class ConnectionOptions { public string Name; }

	public class ConnectionStatusEventArgs : EventArgs
	{
		public Connection Connection;
		public ConnectionStatus Status;
	}

	public class Connection
	{
		public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusUpdate;
		public ConnectionOptions Options { get; private set; }
		ConnectionStatus status;

		public Connection(string name, ConnectionStatus status)
		{
			Options = new ConnectionOptions { Name = name };
			this.status = status;
		}

		/// <summary>Un cambio de estado avisa de la conexión y de cada cuenta suya.</summary>
		public ConnectionStatus Status
		{
			get { return status; }
			set
			{
				if (status == value) return;
				status = value;
				var h = ConnectionStatusUpdate;
				if (h != null) h(this, new ConnectionStatusEventArgs { Connection = this, Status = value });
				List<Account> cuentas;
				lock (Account.All) cuentas = Account.All.Where(a => a.Connection == this).ToList();
				foreach (Account a in cuentas) Account.AvisarEstado(a);
			}
		}
	}

	public class Order
	{
		public string OrderId { get; internal set; }
		public string Name { get; internal set; }
		public Instrument Instrument { get; internal set; }
		public OrderAction OrderAction { get; internal set; }
		public OrderType OrderType { get; internal set; }
		public TimeInForce TimeInForce { get; internal set; }
		public DateTime Gtd { get; internal set; }
		public string Oco { get; internal set; }
		public int Quantity { get; internal set; }
		public int Filled { get; internal set; }
		public double LimitPrice { get; internal set; }
		public double StopPrice { get; internal set; }
		public double AverageFillPrice { get; internal set; }
		public OrderState OrderState { get; internal set; }
		public int QuantityChanged { get; set; }
		public double LimitPriceChanged { get; set; }
		public double StopPriceChanged { get; set; }
		internal bool Disparada;   // stop-límite cuyo stop ya se tocó

		internal bool Compra { get { return OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover; } }
	}

	public class OrderEventArgs : EventArgs
	{
		public Order Order;
		public OrderState OrderState;
		public int Quantity, Filled;
		public double LimitPrice, StopPrice, AverageFillPrice;
		public string Comment = "";
		public ErrorCode Error;
	}

	public class Execution
	{
		public Instrument Instrument;
		public MarketPosition MarketPosition;
		public Order Order;
		public string Name;
	}

	public class ExecutionEventArgs : EventArgs
	{
		public Execution Execution;
		public int Quantity;
		public double Price;
	}

	public class Position
	{
		public Instrument Instrument { get; internal set; }
		public MarketPosition MarketPosition { get; internal set; }
		public int Quantity { get; internal set; }
		public double AveragePrice { get; internal set; }
		internal int Firmada { get { return MarketPosition == MarketPosition.Short ? -Quantity : Quantity; } }
	}

	public class AccountStatusEventArgs : EventArgs
	{
		public Account Account;
	}

	/// <summary>Cuenta simulada: cada llamada se resuelve en el hilo que la hace.</summary>
	public class Account
	{
		public const string BackTestAccountName = "Backtest";
		public static readonly List<Account> All = new List<Account>();
		public static event EventHandler<AccountStatusEventArgs> AccountStatusUpdate;

		public event EventHandler<OrderEventArgs> OrderUpdate;
		public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
		public string Name { get; private set; }
		public Provider Provider { get; private set; }
		public Connection Connection { get; private set; }
		public readonly List<Order> Orders = new List<Order>();
		public readonly List<Position> Positions = new List<Position>();
		/// <summary>Regla de la cuenta: posición máxima en valor absoluto; 0 = sin regla.</summary>
		public int MaxPosition;
		double realizado;
		static int ids;

		public Account(string name, Provider provider, Connection connection)
		{
			Name = name; Provider = provider; Connection = connection;
		}

		internal static void AvisarEstado(Account a)
		{
			var h = AccountStatusUpdate;
			if (h != null) h(a, new AccountStatusEventArgs { Account = a });
		}

		public Order CreateOrder(Instrument instrument, OrderAction action, OrderType type, OrderEntry entry, TimeInForce tif,
			int quantity, double limitPrice, double stopPrice, string oco, string name, DateTime gtd, object custom)
		{
			return new Order
			{
				Instrument = instrument, OrderAction = action, OrderType = type, TimeInForce = tif, Quantity = quantity,
				LimitPrice = limitPrice, StopPrice = stopPrice, Oco = oco ?? "", Name = name ?? "", Gtd = gtd,
				OrderState = OrderState.Initialized, QuantityChanged = quantity, LimitPriceChanged = limitPrice, StopPriceChanged = stopPrice
			};
		}

		public void Submit(IEnumerable<Order> orders)
		{
			foreach (Order o in orders.ToList())
			{
				if (o.OrderState != OrderState.Initialized) continue;
				o.OrderId = "NT" + System.Threading.Interlocked.Increment(ref ids);
				lock (Orders) Orders.Add(o);
				Estado(o, OrderState.Submitted);
				int pos = PosicionDe(o.Instrument) + (o.Compra ? o.Quantity : -o.Quantity);
				if (MaxPosition > 0 && Math.Abs(pos) > MaxPosition)
				{
					Estado(o, OrderState.Rejected, "Order would exceed the account's maximum position of " + MaxPosition, ErrorCode.OrderRejected);
					continue;
				}
				Estado(o, OrderState.Accepted);
				Estado(o, OrderState.Working);
				Intentar(o);
			}
		}

		public void Change(IEnumerable<Order> orders)
		{
			foreach (Order o in orders.ToList())
			{
				if (o.OrderState != OrderState.Working && o.OrderState != OrderState.Accepted) continue;
				o.Quantity = o.QuantityChanged; o.LimitPrice = o.LimitPriceChanged; o.StopPrice = o.StopPriceChanged;
				Estado(o, OrderState.ChangeSubmitted);
				Estado(o, OrderState.Working);
				Intentar(o);
			}
		}

		public void Cancel(IEnumerable<Order> orders)
		{
			foreach (Order o in orders.ToList())
			{
				if (o.OrderState != OrderState.Working && o.OrderState != OrderState.Accepted) continue;
				Estado(o, OrderState.CancelSubmitted);
				Estado(o, OrderState.Cancelled);
			}
		}

		public double Get(AccountItem item, Currency currency)
		{
			// The currency argument is ignored, and the unrealized item is summed over every
			// position of the account at each instrument's last price. NinjaTrader reports the
			// item in the currency asked for.
			if (item == AccountItem.RealizedProfitLoss) return realizado;
			double r = 0;
			lock (Positions)
				foreach (Position p in Positions)
					r += (p.Instrument.Price - p.AveragePrice) * p.Firmada * p.Instrument.MasterInstrument.PointValue;
			return r;
		}

		// llena las órdenes que trabajan en este instrumento y que el precio alcanza
		internal void Revisar(Instrument i)
		{
			List<Order> vivas;
			lock (Orders) vivas = Orders.Where(o => o.Instrument == i && o.OrderState == OrderState.Working).ToList();
			foreach (Order o in vivas) if (o.OrderState == OrderState.Working) Intentar(o);
		}

		void Intentar(Order o)
		{
			// One price stands for every fill here: market orders fill at it and resting orders
			// are tested against it. NinjaTrader's simulator fills market buys at the ask and
			// market sells at the bid.
			double p = o.Instrument.Price;
			bool c = o.Compra;
			bool limite = c ? p <= o.LimitPrice : p >= o.LimitPrice;
			bool stop = c ? p >= o.StopPrice : p <= o.StopPrice;
			if (o.OrderType == OrderType.StopLimit && stop) o.Disparada = true;
			bool llena = o.OrderType == OrderType.Market
				|| (o.OrderType == OrderType.Limit && limite)
				|| (o.OrderType == OrderType.StopMarket && stop)
				|| (o.OrderType == OrderType.StopLimit && o.Disparada && limite)
				|| (o.OrderType == OrderType.MIT && (c ? p <= o.StopPrice : p >= o.StopPrice));
			if (!llena) return;
			// una orden límite se llena a su precio o mejor
			if (o.OrderType == OrderType.Limit || o.OrderType == OrderType.StopLimit)
				p = c ? Math.Min(p, o.LimitPrice) : Math.Max(p, o.LimitPrice);
			Llenar(o, p);
		}

		void Llenar(Order o, double precio)
		{
			int q = o.Quantity - o.Filled;
			Apuntar(o.Instrument, o.Compra ? q : -q, precio);
			o.Filled = o.Quantity;
			o.AverageFillPrice = precio;
			Estado(o, OrderState.Filled);
			var h = ExecutionUpdate;
			if (h != null)
				h(this, new ExecutionEventArgs
				{
					Execution = new Execution { Instrument = o.Instrument, MarketPosition = o.Compra ? MarketPosition.Long : MarketPosition.Short, Order = o, Name = o.Name },
					Quantity = q, Price = precio
				});
			if (o.Oco.Length == 0) return;
			List<Order> hermanas;
			lock (Orders) hermanas = Orders.Where(x => x != o && x.Oco == o.Oco && x.OrderState == OrderState.Working).ToList();
			Cancel(hermanas);
		}

		// posición media y beneficio realizado sobre la parte que se cierra
		void Apuntar(Instrument i, int q, double precio)
		{
			lock (Positions)
			{
				Position p = Positions.FirstOrDefault(x => x.Instrument == i);
				int antes = p == null ? 0 : p.Firmada;
				double media = p == null ? 0 : p.AveragePrice;
				int despues = antes + q;
				if (antes != 0 && Math.Sign(antes) != Math.Sign(q))
				{
					int cerrada = Math.Min(Math.Abs(antes), Math.Abs(q));
					realizado += cerrada * (precio - media) * Math.Sign(antes) * i.MasterInstrument.PointValue;
					if (Math.Sign(despues) != Math.Sign(antes)) media = precio;
				}
				else media = (media * Math.Abs(antes) + precio * Math.Abs(q)) / Math.Abs(despues);
				if (p != null) Positions.Remove(p);
				if (despues != 0)
					Positions.Add(new Position { Instrument = i, Quantity = Math.Abs(despues), AveragePrice = media,
						MarketPosition = despues > 0 ? MarketPosition.Long : MarketPosition.Short });
			}
		}

		int PosicionDe(Instrument i)
		{
			lock (Positions) { Position p = Positions.FirstOrDefault(x => x.Instrument == i); return p == null ? 0 : p.Firmada; }
		}

		void Estado(Order o, OrderState s, string comment = "", ErrorCode error = ErrorCode.NoError)
		{
			o.OrderState = s;
			var h = OrderUpdate;
			if (h != null)
				h(this, new OrderEventArgs
				{
					Order = o, OrderState = s, Quantity = o.Quantity, Filled = o.Filled, LimitPrice = o.LimitPrice,
					StopPrice = o.StopPrice, AverageFillPrice = o.AverageFillPrice, Comment = comment, Error = error
				});
		}
	}
}
