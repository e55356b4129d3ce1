/*
 * Checks rules of the Motor through an Escenario with Sim101 as leader and the other accounts as
 * followers. Each test places leader orders, advances the clock with Pulsos and reads the result
 * from the accounts and from Fotografia. The areas covered are rejections against a position
 * limit, OCO ids per follower, a closing window that spans midnight, and a slow account moved to
 * its own lane.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using LorroRa;
using NinjaTrader.Cbi;
using Xunit;

namespace LorroRa.Tests
{
	/// <summary>Reglas, ramas y errores del motor que no quedan ya en el camino de un trabajo.</summary>
	public class MotorReglasTests
	{
		static readonly OrderAction Compra = OrderAction.Buy, Venta = OrderAction.Sell;

		[Fact]
		public void Rechazos_LaGemelaSeReintentaUnaVezYLaCorreccionParaTrasElMaximo()
		{
			var esc = new Escenario("Sim101", "Sim102");
			// With a limit of 1, any copy of a 2-lot buy is rejected, because 0 + 2 exceeds 1. The
			// test expects two rejected twins, the first one and a single retry, leaving one
			// unresolved rejection.
			esc["Sim102"].MaxPosition = 1;
			Motor m = esc.Motor("Sim101", "Sim102");
			// A buy limit at 99 below the price of 100 rests in the leader without filling, so
			// only the twin is tested against the limit.
			esc.Orden("Sim101", Compra, OrderType.Limit, 2, lim: 99);
			esc.Pulsos(6);
			Assert.Equal(new[] { OrderState.Rejected, OrderState.Rejected }, esc.Nuestras("Sim102").Select(o => o.OrderState).ToArray());
			Assert.Equal(1, m.Fotografia().RechSinResolver);
			Assert.StartsWith("Orden rechazada: Order would exceed", esc.Fila("Sim102").Motivo);

			// A market buy of 3 leaves the leader long 3. Every correction order the follower gets
			// still breaks its limit, so exactly MAX_RECHAZOS_AJUSTE of them are sent before the
			// row is left in Diferencia.
			esc.Orden("Sim101", Compra, OrderType.Market, 3);
			esc.Pulsos(12);
			Assert.Equal(Motor.MAX_RECHAZOS_AJUSTE, esc.Nuestras("Sim102").Count(o => o.Name == Rz.N_AJUSTE));
			Assert.Equal(EstadoSeg.Diferencia, esc.Fila("Sim102").Estado);
			Assert.StartsWith("Corrección rechazada", esc.Fila("Sim102").Motivo);
		}

		[Fact]
		public void Oco_LasGemelasDeUnGrupoCompartenIdEnCadaCuenta()
		{
			var esc = new Escenario("Sim101", "Sim102", "Sim103");
			esc.Motor("Sim101", "Sim102", "Sim103");
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			// After the leader buys 1 at 100, a sell stop at 97 and a sell limit at 103 both rest
			// under the group g1. Each follower must give its two twins one shared id of its own.
			esc.Orden("Sim101", Venta, OrderType.StopMarket, 1, stop: 97, oco: "g1");
			esc.Orden("Sim101", Venta, OrderType.Limit, 1, lim: 103, oco: "g1");
			string[] oco2 = esc.Vivas("Sim102").Select(o => o.Oco).Distinct().ToArray(), oco3 = esc.Vivas("Sim103").Select(o => o.Oco).Distinct().ToArray();
			Assert.Single(oco2);
			Assert.Single(oco3);
			Assert.NotEqual(oco2[0], oco3[0]);
			// At 103 the leader's sell limit fills and its OCO stop is cancelled. The followers'
			// twins must do the same, leaving every position flat, no order live and no id mapping
			// kept.
			esc.Ins.MoveTo(103);
			esc.Pulsos(3);
			Assert.Equal(new[] { 0, 0, 0 }, new[] { esc.Pos("Sim101"), esc.Pos("Sim102"), esc.Pos("Sim103") });
			Assert.Empty(esc.Vivas("Sim102").Concat(esc.Vivas("Sim103")));
			Assert.Equal(0, esc.M.MapasVivos);
		}

		[Fact]
		public void Horario_CierreQueCruzaLaMedianocheYSesionQueEmpiezaEnLaReapertura()
		{
			var esc = new Escenario("Sim101", "Sim102");
			Directory.CreateDirectory(esc.Dir);
			// Closing at 23:00 and reopening at 01:00 makes a closing window that crosses
			// midnight.
			File.WriteAllText(Path.Combine(esc.Dir, "config.txt"), new Config { Cierre = "23:00", Reapertura = "01:00" }.Texto());
			Motor m = esc.Motor("Sim101", "Sim102");
			esc.Orden("Sim101", Compra, OrderType.Limit, 1, lim: 99);
			// One pulse advances the clock a second to 22:58:01, still before the close.
			esc.Hora = new DateTime(2026, 12, 15, 22, 58, 0);
			esc.Pulsos(1);
			Assert.False(m.Fotografia().EnCierre);
			esc.Hora = new DateTime(2026, 12, 15, 23, 30, 0);
			esc.Pulsos(1);
			Assert.True(m.Fotografia().EnCierre);
			// At 00:59:01 the window is still open, and the leader's resting limit counts as one
			// waiting order. At 01:00:01 that count falls to zero and a new session is logged.
			esc.Hora = new DateTime(2026, 12, 16, 0, 59, 0);
			esc.Pulsos(1);
			Foto f = m.Fotografia();
			Assert.True(f.EnCierre);
			Assert.Equal(1, f.Esperadas);
			esc.Hora = new DateTime(2026, 12, 16, 1, 0, 0);
			esc.Pulsos(1);
			f = m.Fotografia();
			Assert.False(f.EnCierre);
			Assert.Equal(0, f.Esperadas);
			Assert.Contains(f.Eventos, e => e.Texto == "Nueva sesión 2026-12-17");
		}

		[Fact]
		public void CuentaLenta_PasaASuCarrilYLasDemasNoLaEsperan()
		{
			var esc = new Escenario("Sim101", "Sim102", "Sim103");
			var puerta = new ManualResetEvent(false);
			bool primera = true;
			// The motor's first submission to Sim102 sleeps 40 ms, which gets it logged as slow.
			// Later submissions block on the gate for up to 3 s.
			esc["Sim102"].OrderUpdate += (s, e) =>
			{
				if (e.OrderState != OrderState.Submitted || !Rz.EsNuestra(e.Order.Name)) return;
				if (primera) { primera = false; Thread.Sleep(40); } else puerta.WaitOne(3000);
			};
			Motor m = esc.Motor("Sim101", "Sim102", "Sim103");
			esc.Orden("Sim101", Compra, OrderType.Limit, 1, lim: 99);
			Assert.True(esc.Evento("Sim102 responde lento"));
			// The order is submitted straight to the account, skipping the lane wait in
			// Escenario.Orden. Sim103 must get its second twin while Sim102 still shows only one.
			esc["Sim101"].Submit(new[] { esc["Sim101"].CreateOrder(esc.Ins, Compra, OrderType.Limit, OrderEntry.Manual, TimeInForce.Day, 1, 98, 0, "", "manual", Rz.SinFecha, null) });
			Assert.Equal(2, esc.Vivas("Sim103").Count);
			Assert.Single(esc.Vivas("Sim102"));
			puerta.Set();
			m.EsperarCarriles(3000);
			Assert.Equal(2, esc.Vivas("Sim102").Count);
		}
	}
}
