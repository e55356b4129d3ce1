/*
 * Drives ProveedorNT and its account wrapper over the simulated broker of an Escenario. It checks
 * that the account list is cached, that order states pass through in order, and that fills come up
 * signed. It then moves the price to check the open profit against the wrapper. Everything runs
 * synchronously, so each assertion can read the events right after the call that caused them.
 */
using System.Collections.Generic;
using System.Linq;
using LorroRa;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.Altezo;
using Xunit;

namespace LorroRa.Tests
{
	public class AdaptadorTests
	{
		[Fact]
		public void ProveedorYCuentaTraducenCuentasOrdenesYEjecuciones()
		{
			var esc = new Escenario("Sim101", "Backtest", "Sim102");
			var prov = new ProveedorNT();
			List<ICuenta> todas = prov.Todas();
			// ProveedorNT.Todas leaves the account named Backtest out of the list, and the next
			// assertion requires a second call to return the same wrapper object, not a fresh one.
			Assert.Equal(new[] { "Sim101", "Sim102" }, todas.Select(c => c.Nombre));
			Assert.Same(todas[0], prov.Todas()[0]);
			ICuenta c = todas[1];
			Assert.True(c.Conectada);
			Assert.Equal("Simulator", c.Proveedor);

			var estados = new List<EstadoOrden>();
			var ejec = new List<EvEjec>();
			c.OrdenActualizada += (cu, ev) => estados.Add(ev.Estado);
			c.Ejecutada += (cu, ev) => ejec.Add(ev);
			// A sell limit at 101 while the price is 100 cannot fill, so it rests as Working, and
			// Cambiar and Cancelar then act on a live order.
			IOrden o = c.CrearOrden(esc.Ins.FullName, AccionOrden.Sell, TipoOrden.Limit, Tif.Day, 2, 101, 0, null, "RZR-x", Rz.SinFecha);
			c.Enviar(o);
			c.Cambiar(o, 3, 102, 0);
			Assert.Equal(102, o.Limite);
			Assert.Equal(3, o.Cantidad);
			Assert.Same(o, c.OrdenesVivas().Single());
			c.Cancelar(o);
			Assert.Equal(new[] { EstadoOrden.Submitted, EstadoOrden.Accepted, EstadoOrden.Working, EstadoOrden.ChangeSubmitted,
				EstadoOrden.Working, EstadoOrden.CancelSubmitted, EstadoOrden.Cancelled }, estados.ToArray());
			Assert.Empty(c.OrdenesVivas());

			// un llenado sube como Ejecutada con la cantidad firmada y deja su posición
			c.Enviar(c.CrearOrden(esc.Ins.FullName, AccionOrden.SellShort, TipoOrden.Market, Tif.Day, 2, 0, 0, "", "manual", Rz.SinFecha));
			// The short market order fills at once at the instrument's 100. Ejecutada reports it
			// as -2 because it is a sell, and that leaves a short position of 2.
			Assert.Equal(EstadoOrden.Filled, estados.Last());
			Assert.Equal(-2, ejec.Single().Cantidad);
			Assert.Equal(100, ejec.Single().Precio);
			Assert.Equal(-2, c.Posiciones().Single().Cantidad);
			esc.Ins.MoveTo(99);
			Assert.Equal(100, c.NoRealizado);   // 2 contratos x 1 punto x 50
		}
	}
}
