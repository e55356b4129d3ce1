/*
 * Drives the copy engine end to end through the `Escenario` harness: it builds accounts on a
 * simulated connection, joins a `Motor` with a leader and follower specs such as "Sim102:x2" or
 * "Sim103:fijo 3", and places, changes or cancels leader orders. `Pulsos`, `Ins.MoveTo` and `Hora`
 * advance the engine's periodic check, the price and the clock. Assertions then read positions,
 * live orders, follower rows, events and snapshots. Each test runs on its own scenario, so one
 * test's state never reaches another.
 */
using System;
using System.IO;
using System.Linq;
using LorroRa;
using NinjaTrader.Cbi;
using Xunit;

namespace LorroRa.Tests
{
	/// <summary>Un trabajo del motor por prueba, unido como lo une el add-on.</summary>
	public class MotorTests
	{
		/// <summary>
		/// Short aliases for the two order sides used by every test.
		/// </summary>
		static readonly OrderAction Compra = OrderAction.Buy, Venta = OrderAction.Sell;

		[Fact]
		public void ModoOrdenes_GemelasSiguenALaOrdenDeLaLider()
		{
			var esc = new Escenario("Sim101", "Sim102", "Sim103");
			esc.Motor("Sim101", "Sim102:x2", "Sim103:fijo 3");
			Order o = esc.Orden("Sim101", Compra, OrderType.Limit, 2, lim: 99);
			Order g2 = esc.Vivas("Sim102").Single(), g3 = esc.Vivas("Sim103").Single();
			// Both twins carry the same "RZR-" name, which is how a leader order is tied to its
			// copies in every account.
			Assert.StartsWith("RZR-", g2.Name);
			Assert.Equal(g2.Name, g3.Name);
			Assert.Equal(new[] { 4, 3 }, new[] { g2.Quantity, g3.Quantity });
			Assert.Equal(99, g2.LimitPrice);

			// Changing and cancelling the leader order must reach both twins at once, with no
			// pulse in between.
			esc.Cambiar("Sim101", o, 98.5);
			Assert.Equal(new[] { 98.5, 98.5 }, new[] { g2.LimitPrice, g3.LimitPrice });
			esc.Cancelar("Sim101", o);
			Assert.Equal(new[] { OrderState.Cancelled, OrderState.Cancelled }, new[] { g2.OrderState, g3.OrderState });

			// A market buy of 1 fills everywhere: 1 for the leader, 2 for the x2 account and 3 for
			// the fixed account.
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			esc.Pulsos(3);
			Assert.Equal(new[] { 1, 2, 3 }, new[] { esc.Pos("Sim101"), esc.Pos("Sim102"), esc.Pos("Sim103") });
			Assert.Equal(EstadoSeg.Igual, esc.Fila("Sim102").Estado);
		}

		[Fact]
		public void ModoEjecuciones_CadaLlenadoLlevaLasCuentasASuObjetivo()
		{
			var esc = new Escenario("Sim101", "Sim102", "Sim103");
			// In execution mode nothing is mirrored while the leader order rests; only fills
			// produce copies.
			esc.Motor("Sim101", "Sim102:x2", "Sim103:fijo 3").PonerModo(Modo.Ejecuciones);
			Order o = esc.Orden("Sim101", Compra, OrderType.Limit, 2, lim: 99);
			Assert.Empty(esc.Nuestras("Sim102"));
			// Moving the price to the limit fills the leader, and each follower then receives one
			// market order under the execution name.
			esc.Ins.MoveTo(99);
			Assert.Equal(OrderState.Filled, o.OrderState);
			Order e2 = esc.Nuestras("Sim102").Single(), e3 = esc.Nuestras("Sim103").Single();
			Assert.Equal(new[] { Rz.N_EJEC, Rz.N_EJEC }, new[] { e2.Name, e3.Name });
			Assert.Equal(new[] { OrderType.Market, OrderType.Market }, new[] { e2.OrderType, e3.OrderType });
			Assert.Equal(new[] { 4, 3 }, new[] { esc.Pos("Sim102"), esc.Pos("Sim103") });

			esc.Orden("Sim101", Venta, OrderType.Market, 1);
			// After the leader sells 1 and is left long 1, the x2 account goes to 2, and the test
			// expects the fixed account at 2 as well.
			Assert.Equal(new[] { 2, 2 }, new[] { esc.Pos("Sim102"), esc.Pos("Sim103") });
		}

		[Fact]
		public void Pulso_CorrigeAplanaOSoloAvisaUnaCuentaQueNoCuadra()
		{
			// The leader sits on a second connection so that the test can drop it alone later.
			var otra = new Connection("Otra", ConnectionStatus.Connected);
			var esc = new Escenario("Sim102");
			esc.Cuenta("Sim101", otra);
			Motor m = esc.Motor("Sim101", "Sim102");
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			esc.Orden("Sim102", Compra, OrderType.Market, 2);   // la cuenta opera a mano: 3 donde toca 1
			// A single pulse with a mismatch (3 held, 1 expected) sends no adjustment; the second
			// pulse sends a sell of 2 that brings the account back to 1.
			esc.Pulsos(1);
			Assert.DoesNotContain(esc.Nuestras("Sim102"), o => o.Name == Rz.N_AJUSTE);
			esc.Pulsos(1);
			Order aj = esc.Nuestras("Sim102").Single(o => o.Name == Rz.N_AJUSTE);
			Assert.Equal(new[] { 2, 1 }, new[] { aj.Quantity, esc.Pos("Sim102") });
			Assert.Equal(OrderAction.Sell, aj.OrderAction);

			// Under flatten mode the extra buy leaves the account at 2 against 1, and two pulses
			// close it to 0.
			m.PonerAjuste(Ajuste.Aplanar);
			esc.Orden("Sim102", Compra, OrderType.Market, 1);
			esc.Pulsos(2);
			Assert.Equal(0, esc.Pos("Sim102"));
			// One more pulse after the flatten leaves the row in the waiting state, which stops
			// copying.
			esc.Pulsos(1);
			Assert.Equal(EstadoSeg.Esperando, esc.Fila("Sim102").Estado);
			// The leader adds 1 while the account waits; the copy must not happen, and a one-pulse
			// disconnect of the leader must not wake it either.
			esc.Orden("Sim101", Compra, OrderType.Market, 1);   // mientras espera no copia
			otra.Status = ConnectionStatus.Disconnected;         // la líder, aún larga, cae un pulso
			esc.Pulsos(1);
			otra.Status = ConnectionStatus.Connected;
			esc.Pulsos(3);
			Assert.Equal(0, esc.Pos("Sim102"));
			Assert.False(esc.Evento("Sim102 vuelve a copiar"));
			// Only once the leader is flat (2 sold) does the next pulse return the account to
			// copying.
			esc.Orden("Sim101", Venta, OrderType.Market, 2);
			esc.Pulsos(1);
			Assert.True(esc.Evento("Sim102 vuelve a copiar"));

			// In warn-only mode the manual sell leaves the account short 1 against a flat target;
			// the engine logs a warning and marks the row, but does not trade.
			m.PonerAjuste(Ajuste.Avisar);
			esc.Orden("Sim102", Venta, OrderType.Market, 1);
			esc.Pulsos(3);
			Assert.Equal(-1, esc.Pos("Sim102"));
			Assert.True(esc.Evento("Sim102 no está igual que la líder"));
			Assert.Equal(EstadoSeg.Corrigiendo, esc.Fila("Sim102").Estado);
		}

		[Fact]
		public void LimiteDiario_AplanaYDejaFueraHastaLaSesionSiguiente()
		{
			var esc = new Escenario("Sim101", "Sim102");
			Motor m = esc.Motor("Sim101", "Sim102");
			// `PonerLimite` returns null on success and an error text otherwise; here it sets a
			// daily loss limit of 100.
			Assert.Null(m.PonerLimite("Sim102", "100"));
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			// The comments imply 50 $ per point: a drop of 1.5 points on 1 contract is -75 $ and 2
			// points is -100 $, which reaches the limit.
			esc.Ins.MoveTo(98.5);   // -75 $: dentro del límite
			esc.Pulsos(1);
			Assert.Equal(1, esc.Pos("Sim102"));
			esc.Ins.MoveTo(98);     // -100 $: lo toca
			esc.Pulsos(1);
			Assert.Equal(0, esc.Pos("Sim102"));
			Assert.Equal(EstadoSeg.FueraLimite, esc.Fila("Sim102").Estado);
			// Once out on its limit, the account ignores new leader trades over several pulses.
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			esc.Pulsos(3);
			Assert.Equal(0, esc.Pos("Sim102"));

			// The leader is flattened first and the clock moved to a later session; the pulse then
			// lets the account back in, and the next buy copies at once.
			esc.Orden("Sim101", Venta, OrderType.Market, 2);
			esc.Hora = new DateTime(2026, 12, 16, 9, 0, 0);
			esc.Pulsos(1);
			Assert.True(esc.Evento("Sim102 vuelve tras su límite de ayer"));
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			Assert.Equal(1, esc.Pos("Sim102"));
		}

		[Fact]
		public void CierreObligatorio_AplanaYNoCopiaHastaLaReapertura()
		{
			var esc = new Escenario("Sim101", "Sim102");
			Motor m = esc.Motor("Sim101", "Sim102");
			// A null return means the closing time "10:30" was accepted with forced closing on.
			Assert.Null(m.PonerCierre("10:30", true));
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			esc.Orden("Sim101", Venta, OrderType.Limit, 1, lim: 102);
			Order gemela = esc.Vivas("Sim102").Single();
			// Reaching the closing time flattens the follower, cancels its twin of the resting
			// sell and sets `EnCierre`.
			esc.Hora = new DateTime(2026, 12, 15, 10, 30, 0);
			esc.Pulsos(1);
			Assert.Equal(0, esc.Pos("Sim102"));
			Assert.Equal(OrderState.Cancelled, gemela.OrderState);
			Assert.True(m.Fotografia().EnCierre);
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			esc.Pulsos(2);
			Assert.Equal(0, esc.Pos("Sim102"));
			Assert.Equal(EstadoSeg.Cierre, esc.Fila("Sim102").Estado);

			esc.Orden("Sim101", Venta, OrderType.Market, 2);
			// At a later hour past reopening the closing state clears, and a new leader buy is
			// copied straight away.
			esc.Hora = new DateTime(2026, 12, 15, 18, 0, 0);
			esc.Pulsos(1);
			Assert.False(m.Fotografia().EnCierre);
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			Assert.Equal(1, esc.Pos("Sim102"));
		}

		[Fact]
		public void PausaGlobal_NoCopiaNadaNuevoHastaReanudar()
		{
			var esc = new Escenario("Sim101", "Sim102");
			Motor m = esc.Motor("Sim101", "Sim102");
			m.PonerPausa(true);
			// The order placed during the pause is never copied, not even after resuming; only the
			// later order at 98 produces a twin.
			esc.Orden("Sim101", Compra, OrderType.Limit, 1, lim: 99);
			esc.Pulsos(3);
			Assert.Empty(esc.Nuestras("Sim102"));
			m.PonerPausa(false);
			esc.Orden("Sim101", Compra, OrderType.Limit, 1, lim: 98);
			Assert.Equal(98, esc.Vivas("Sim102").Single().LimitPrice);
		}

		[Fact]
		public void AplanarTodas_CierraCancelaYPausa()
		{
			var esc = new Escenario("Sim101", "Sim102", "Sim103");
			Motor m = esc.Motor("Sim101", "Sim102", "Sim103");
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			esc.Orden("Sim101", Venta, OrderType.Limit, 1, lim: 102);
			// One call flattens every follower, cancels their live orders and leaves the engine
			// paused with forced-flat set, so later pulses do not rebuild the leader's long
			// position.
			m.AplanarTodas();
			Assert.Equal(new[] { 0, 0 }, new[] { esc.Pos("Sim102"), esc.Pos("Sim103") });
			Assert.Empty(esc.Vivas("Sim102").Concat(esc.Vivas("Sim103")));
			Foto f = m.Fotografia();
			Assert.True(f.Pausa && f.PlanasForzadas);
			esc.Pulsos(3);
			Assert.Equal(new[] { 0, 0 }, new[] { esc.Pos("Sim102"), esc.Pos("Sim103") });
		}

		[Fact]
		public void PonerLider_CambiaLaLiderYCancelaLasGemelasDeLaAnterior()
		{
			var esc = new Escenario("Sim101", "Sim102", "Sim103");
			Motor m = esc.Motor("Sim101", "Sim102", "Sim103");
			esc.Orden("Sim101", Compra, OrderType.Limit, 1, lim: 99);
			Order g3 = esc.Vivas("Sim103").Single();
			// Switching leader cancels the twins of the old leader's orders; the old leader joins
			// as a paused follower, and the new leader has no follower row.
			Assert.Null(m.PonerLider("Sim102"));
			Assert.Equal(OrderState.Cancelled, g3.OrderState);
			Foto f = m.Fotografia();
			Assert.Equal("Sim102", f.Lider);
			Assert.True(f.LiderConectada);
			Assert.True(esc.Fila("Sim101").Pausada);
			Assert.Null(esc.Fila("Sim102"));
			// The old leader's order is not copied because it is paused, while the new leader's
			// order at 97 is.
			esc.Orden("Sim101", Compra, OrderType.Limit, 1, lim: 98);
			esc.Orden("Sim102", Compra, OrderType.Limit, 1, lim: 97);
			Assert.Equal(97, esc.Vivas("Sim103").Single().LimitPrice);
		}

		[Fact]
		public void PausarYReanudar_UnaCuenta()
		{
			var esc = new Escenario("Sim101", "Sim102", "Sim103");
			// Sim104 sits on a disconnected connection so that `Reanudar` can be checked against
			// an account that is not connected.
			esc.Cuenta("Sim104", new Connection("Otra", ConnectionStatus.Disconnected));
			Motor m = esc.Motor("Sim101", "Sim102");
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			esc.Orden("Sim101", Compra, OrderType.Limit, 1, lim: 99);
			Order gemela = esc.Vivas("Sim102").Single();
			// Pausing one account cancels its twins but keeps its position of 1, and later leader
			// trades and pulses leave that position alone.
			Assert.Null(m.Pausar("Sim102"));
			Assert.Equal(OrderState.Cancelled, gemela.OrderState);
			Assert.Equal(1, esc.Pos("Sim102"));
			esc.Orden("Sim101", Venta, OrderType.Market, 1);
			esc.Pulsos(3);
			Assert.Equal(1, esc.Pos("Sim102"));
			esc.Orden("Sim102", Venta, OrderType.Market, 1);
			esc.Pulsos(1);

			// After resuming, a new leader order of 2 is mirrored at x1 as 2.
			Assert.Null(m.Reanudar("Sim102"));
			esc.Orden("Sim101", Compra, OrderType.Limit, 2, lim: 98);
			Assert.Equal(2, esc.Vivas("Sim102").Single(o => o.LimitPrice == 98).Quantity);
			// Unknown and disconnected accounts give the same error text.
			Assert.Equal("La cuenta no está conectada", m.Pausar("Nadie"));
			Assert.Equal("La cuenta no está conectada", m.Reanudar("Sim104"));
		}

		[Fact]
		public void TamanoYLimite_AceptanYRechazanSusTextos()
		{
			var esc = new Escenario("Sim101", "Sim102");
			Motor m = esc.Motor("Sim101", "Sim102");
			// Accepted size texts take a comma or a dot as the decimal mark and any letter case;
			// the last one wins and is shown with a comma, as "x1,5".
			foreach (string t in new[] { "x0,5", "fijo 3", "X 1.5" }) Assert.Null(m.PonerTam("Sim102", t));
			Assert.Equal("x1,5", esc.Fila("Sim102").Tam);
			// Rejected: a zero multiplier, a fractional fixed size, a negative number and "x1001".
			foreach (string t in new[] { "x0", "fijo 2,5", "-5", "x1001" })
				Assert.Equal("Tamaño no válido. Ejemplos: x1 · x0,5 · fijo 3", m.PonerTam("Sim102", t));
			Assert.Equal("Cuenta desconocida", m.PonerTam("Nadie", "x1"));
			// The limit text "1.500" reads as 1500, while an empty text sets the limit to 0.
			Assert.Null(m.PonerLimite("Sim102", "1.500"));
			Assert.Equal(1500, esc.Fila("Sim102").Limite);
			Assert.Null(m.PonerLimite("Sim102", ""));
			Assert.Equal(0, esc.Fila("Sim102").Limite);
			foreach (string t in new[] { "-5", "mil" })
				Assert.Equal("Límite no válido. Escribe una cantidad en dólares o déjalo vacío", m.PonerLimite("Sim102", t));
		}

		[Fact]
		public void Cuentas_NuevasEnPausaCaidasFueraYBacktestNunca()
		{
			// An account named "Backtest" never becomes a follower, even on the same connection.
			var esc = new Escenario("Sim101", "Sim102", "Backtest");
			var otra = new Connection("Otra", ConnectionStatus.Connected);
			Motor m = esc.Motor("Sim101", "Sim102");
			// An account that appears after the engine starts shows up on the next pulse, in
			// pause.
			esc.Cuenta("Sim103", otra);
			esc.Pulsos(1);
			Assert.Equal(new[] { "Sim102", "Sim103" }, m.Fotografia().Segs.Select(s => s.Nombre).OrderBy(n => n).ToArray());
			Assert.Equal(EstadoSeg.EnPausa, esc.Fila("Sim103").Estado);
			Assert.Null(m.Reanudar("Sim103"));
			// Once both connections drop, the snapshot lists no followers and no leader
			// connection, and the stored config marks Sim103 paused even though it had been
			// resumed; it stays paused after reconnecting.
			esc.Con.Status = ConnectionStatus.Disconnected;
			otra.Status = ConnectionStatus.Disconnected;
			esc.Pulsos(1);
			Foto f = m.Fotografia();
			Assert.Empty(f.Segs);
			Assert.False(f.LiderConectada);
			Assert.True(m.ConfigCopia().Cuentas["Sim103"].Pausada);
			otra.Status = ConnectionStatus.Connected;
			esc.Pulsos(1);
			Assert.True(esc.Fila("Sim103").Pausada);
		}

		[Fact]
		public void Fotografia_RecogeLiderContadoresCuentasYEventos()
		{
			var esc = new Escenario("Sim101", "Sim102");
			// With x2 on a single follower, the leader's 3 orders (entry, then a stop and a target
			// in one OCO group) give 3 replicated, 3 expected and 1 fill.
			Motor m = esc.Motor("Sim101", "Sim102:x2");
			esc.Orden("Sim101", Compra, OrderType.Limit, 1, lim: 99);
			esc.Ins.MoveTo(99);
			esc.Orden("Sim101", Venta, OrderType.StopMarket, 1, stop: 97, oco: "g1");
			esc.Orden("Sim101", Venta, OrderType.Limit, 1, lim: 103, oco: "g1");
			esc.Ins.MoveTo(99.5);
			esc.Pulsos(1);
			m.PonerAjuste(Ajuste.Avisar);
			Foto f = m.Fotografia();
			Assert.Equal(esc.Ins.FullName, f.Instrumento);
			// The leader is long 1 from 99, with a stop at 97, a target at 103 and the last price
			// at 99.5.
			Assert.Equal(new[] { 1, 99, 97, 103, 99.5 }, new[] { f.LiderPos, f.LiderPrecio, f.LiderStop, f.LiderObjetivo, f.LiderUltimo });
			Assert.Equal(new[] { 3, 3, 1 }, new[] { f.Replicadas, f.Esperadas, f.Fills });
			Assert.Equal(new[] { 0.0, 100 }, new[] { f.DifMedia, f.PctMismo });
			Assert.Equal(3, f.MsSerie.Length);
			FotoSeg s = f.Segs.Single();
			Assert.Equal(new[] { 2, 2 }, new[] { s.Pos, s.Objetivo });
			Assert.Equal(EstadoSeg.Igual, s.Estado);
			// The follower's day result is 2 contracts times 0.5 points times 50 $ per point,
			// which is 50.
			Assert.Equal(50, s.Hoy);
			Assert.Equal(0, s.DifTicks);
			// The newest event comes first: the adjustment-mode change made just before the
			// snapshot.
			Assert.StartsWith("Al detectar una diferencia", f.Eventos[0].Texto);
			Assert.Contains(f.Eventos, e => e.Texto == "Compra 1 límite en 99,00" && e.Meta == "Llenadas 1 de 1 · 0 ticks de diferencia");
		}

		[Fact]
		public void Persistencia_ConfigEstadoYRegistroSobrevivenAlReinicio()
		{
			var esc = new Escenario("Sim101", "Sim102");
			Motor m = esc.Motor("Sim101", "Sim102:x2");
			m.PonerLimite("Sim102", "250");
			m.PonerCierre("9:05", false);
			string ruta = Path.Combine(esc.Dir, "registro_20261215.csv");
			m.VolcarDisco();
			Order o;
			// The log is locked with no sharing while the engine flushes; the row queued then must
			// not be lost, and it shows up in the CSV once the engine stops.
			using (new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.None))   // otro programa tiene el registro abierto
			{
				o = esc.Orden("Sim101", Compra, OrderType.Limit, 1, lim: 99);
				m.VolcarDisco();
			}
			m.Parar();
			string[] csv = File.ReadAllLines(ruta);
			Assert.Equal(Motor.CSV_CABECERA, csv[0]);
			Assert.Contains(csv, l => l.Contains(";ALTA;") && l.Contains(";Sim102;"));
			Assert.Contains("mapa=", File.ReadAllText(Path.Combine(esc.Dir, "estado.txt")));

			// A fresh engine on the same folder must reload the config, with "9:05" stored as
			// "09:05", the x2 size, the 250 limit and the follower unpaused.
			m = esc.NuevoMotor();
			Config c = m.ConfigCopia();
			Assert.Equal("Sim101", c.Lider);
			Assert.Equal("09:05", c.Cierre);
			Assert.False(c.CierreActivo);
			ConfCuenta cc = c.Cuentas["Sim102"];
			Assert.Equal(new[] { 2, 250.0 }, new[] { cc.Valor, cc.LimiteDiario });
			Assert.False(cc.Pausada);
			// After pulses the restarted engine links the existing twin back to the leader order
			// (one live map), so a price change still reaches it.
			esc.Pulsos(3);
			Order gemela = esc.Nuestras("Sim102").Single();
			Assert.Equal(1, m.MapasVivos);
			esc.Cambiar("Sim101", o, 98);
			Assert.Equal(98, gemela.LimitPrice);
		}

		[Fact]
		public void Licencia_SinElla_NoSeReanudaYLaCuentaQueCopiaSePausaAlQuedarPlana()
		{
			var esc = new Escenario("Sim101", "Sim102", "Sim103");
			Motor m = esc.Motor("Sim101", "Sim102");
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			// The license check is given a refusal reply, and the engine reads its block reason
			// and pending flag from `LicenciaRzr`.
			LicenciaTests.Preparar(url => "NO licencia desconocida");
			m.LicMotivo = LicenciaRzr.MotivoBloqueo;
			m.LicPendiente = () => LicenciaRzr.Pendiente;
			// Without a license, an account that is copying and not flat stays unpaused, while
			// resuming any account is refused.
			esc.Pulsos(2);
			Assert.False(esc.Fila("Sim102").Pausada);
			Assert.True(esc.Evento("Licencia: sin licencia"));
			Assert.StartsWith("Sin licencia válida (sin licencia). ", m.Reanudar("Sim103"));
			// The leader's sell is still copied to flatten Sim102; the next pulse then pauses it,
			// so the following buy is not copied.
			esc.Orden("Sim101", Venta, OrderType.Market, 1);
			Assert.Equal(0, esc.Pos("Sim102"));
			esc.Pulsos(1);
			Assert.True(esc.Fila("Sim102").Pausada);
			esc.Orden("Sim101", Compra, OrderType.Market, 1);
			Assert.Equal(0, esc.Pos("Sim102"));
		}
	}
}
