using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorroRa;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.Altezo;
using Xunit;

// Account.All, el registro de instrumentos y LicenciaRzr son estáticos: las pruebas van de una en una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorroRa.Tests
{
	/// <summary>
	/// Una conexión simulada con sus cuentas en Account.All, un instrumento propio de la prueba a
	/// 100 y, si se pide, un Motor unido como lo une el add-on: sobre ProveedorNT, con el reloj de
	/// la prueba y sin hilo de disco.
	/// </summary>
	internal class Escenario
	{
		static int n;
		public readonly Connection Con = new Connection("Sim", ConnectionStatus.Connected);
		public readonly Instrument Ins;
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "rzr-" + Guid.NewGuid().ToString("N"));
		public DateTime Hora = new DateTime(2026, 12, 15, 10, 0, 0);
		public Motor M;

		public Escenario(params string[] cuentas)
		{
			lock (Account.All) Account.All.Clear();
			Ins = new Instrument("ES " + (++n) + "-27", 0.25, 50, 100);
			foreach (string c in cuentas) Cuenta(c);
		}

		public Account Cuenta(string nombre, Connection con = null)
		{
			var a = new Account(nombre, Provider.Simulator, con ?? Con);
			lock (Account.All) Account.All.Add(a);
			return a;
		}
		public Account this[string nombre] { get { lock (Account.All) return Account.All.First(a => a.Name == nombre); } }

		/// <summary>Motor con su líder y las seguidoras reanudadas, cada una con su tamaño.</summary>
		public Motor Motor(string lider, params string[] seguidoras)
		{
			M = NuevoMotor();
			M.PonerLider(lider);
			foreach (string s in seguidoras)
			{
				string[] p = s.Split(':');
				Assert.Null(M.Reanudar(p[0]));
				if (p.Length > 1) Assert.Null(M.PonerTam(p[0], p[1]));
			}
			return M;
		}
		public Motor NuevoMotor()
		{
			var m = new Motor(new ProveedorNT(), Dir) { DiscoEnHilo = false };
			m.Ahora = () => Hora;
			m.Arrancar();
			return m;
		}

		/// <summary>Pulsos de un segundo, como los ve el motor, y lo que quede en los carriles.</summary>
		public void Pulsos(int veces)
		{
			for (int i = 0; i < veces; i++) { Hora = Hora.AddSeconds(1); M.Pulso(); M.EsperarCarriles(3000); }
		}

		public Order Orden(string cuenta, OrderAction accion, OrderType tipo, int cant, double lim = 0, double stop = 0, string oco = "", string nombre = "manual")
		{
			Account a = this[cuenta];
			Order o = a.CreateOrder(Ins, accion, tipo, OrderEntry.Manual, TimeInForce.Day, cant, lim, stop, oco, nombre, NinjaTrader.Core.Globals.MaxDate, null);
			a.Submit(new[] { o });
			// una cuenta que tardó (p. ej. la primera compilación en caliente) pasa a su carril
			if (M != null) M.EsperarCarriles(3000);
			return o;
		}
		public void Cambiar(string cuenta, Order o, double lim)
		{
			o.LimitPriceChanged = lim;
			this[cuenta].Change(new[] { o });
		}
		public void Cancelar(string cuenta, Order o) { this[cuenta].Cancel(new[] { o }); }

		public int Pos(string cuenta)
		{
			Position p = this[cuenta].Positions.FirstOrDefault(x => x.Instrument == Ins);
			return p == null ? 0 : (p.MarketPosition == MarketPosition.Short ? -p.Quantity : p.Quantity);
		}
		/// <summary>Órdenes del replicador en la cuenta, en el orden en que se enviaron.</summary>
		public List<Order> Nuestras(string cuenta)
		{
			lock (this[cuenta].Orders) return this[cuenta].Orders.Where(o => Rz.EsNuestra(o.Name)).ToList();
		}
		public List<Order> Vivas(string cuenta)
		{
			return Nuestras(cuenta).Where(o => o.OrderState == OrderState.Working).ToList();
		}
		public FotoSeg Fila(string cuenta) { return M.Fotografia().Segs.FirstOrDefault(s => s.Nombre == cuenta); }
		public bool Evento(string texto) { return M.Fotografia().Eventos.Any(e => e.Texto.Contains(texto)); }
	}
}
