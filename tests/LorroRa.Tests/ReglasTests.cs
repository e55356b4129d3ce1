/*
 * Checks the pure rules under the engine: `Config` text serialisation and parsing with its
 * fallbacks, size and time parsing in `ConfCuenta` and `Config.Hora`, and the `Rz` helpers for
 * order names, state groups, rounding and number reading. No scenario or engine is built; every
 * call works on plain values.
 */
using System;
using LorroRa;
using Xunit;

namespace LorroRa.Tests
{
	/// <summary>Reglas de texto y de estado en las que se apoyan los trabajos.</summary>
	public class ReglasTests
	{
		[Fact]
		public void Config_IdaYVueltaYSusValoresPorDefecto()
		{
			var c = new Config { Lider = "Sim101", Modo = Modo.Ejecuciones, Ajuste = Ajuste.Avisar, Cierre = "15:30", Reapertura = "17:00", CierreActivo = false, Pausa = true };
			c.Cuentas["Sim102"] = new ConfCuenta { Nombre = "Sim102", Fijo = true, Valor = 3, LimiteDiario = 1500.5, Pausada = false };
			c.Cuentas["Sim103"] = new ConfCuenta { Nombre = "Sim103", Valor = 0.5 };
			// Writing then reading a full config must give back the same text.
			Assert.Equal(c.Texto(), Config.Leer(c.Texto()).Texto());

			// Malformed lines, lines with no key and "#" lines are skipped; unknown or invalid
			// values fall back, so the closing time "24:00" becomes "16:55", while "9:5" for
			// reopening is kept as written.
			Config l = Config.Leer("=x\nsin igual\n# lider=no\nmodo=EJECUCIONES\najuste=otro\ncierre=24:00\nreapertura=9:5\n"
				+ "cierre_activo=si\npausa=si\ncuenta=Sim102|x|5000|-3|replica\ncuenta=Sim103|fijo|2\ncuenta= |x|1|0|replica\n");
			Assert.Equal("", l.Lider);
			Assert.Equal(Modo.Ordenes, l.Modo);
			Assert.Equal(Ajuste.Corregir, l.Ajuste);
			Assert.Equal("16:55", l.Cierre);
			Assert.Equal("9:5", l.Reapertura);
			Assert.True(l.CierreActivo);
			Assert.False(l.Pausa);
			// Only one account line survives parsing, and it has value 1, limit 0 and is not
			// paused.
			ConfCuenta s = Assert.Single(l.Cuentas.Values);
			Assert.Equal(new[] { 1.0, 0 }, new[] { s.Valor, s.LimiteDiario });
			Assert.False(s.Pausada);
		}

		[Fact]
		public void Tamano_Y_Hora()
		{
			bool fijo; double v;
			// A bare number is a multiplier, and "FIJO2" is read as fixed 2 regardless of spaces
			// or case; "fijo" alone has no number and fails.
			Assert.True(ConfCuenta.LeerTam("3", out fijo, out v) && !fijo && v == 3);
			Assert.True(ConfCuenta.LeerTam(" FIJO2 ", out fijo, out v) && fijo && v == 2);
			Assert.False(ConfCuenta.LeerTam("fijo", out fijo, out v));
			Assert.Equal("x0,5", new ConfCuenta { Valor = 0.5 }.TextoTam());
			Assert.Equal("fijo 3", new ConfCuenta { Fijo = true, Valor = 3 }.TextoTam());

			TimeSpan h;
			// Hours may be unpadded and are trimmed; hour 24, minute 60, seconds, negatives, empty
			// and null are all rejected.
			Assert.True(Config.Hora(" 9:5 ", out h) && h == new TimeSpan(9, 5, 0));
			foreach (string t in new[] { "24:00", "9:60", "16:55:00", "-1:00", "", null })
				Assert.False(Config.Hora(t, out h));
		}

		[Fact]
		public void Rz_NombresYGruposDeEstados()
		{
			// The "RZR-" prefix is matched in any case, and the token is the rest of the name; an
			// empty token or a fixed engine name gives null.
			Assert.True(Rz.EsNuestra("rzr-x"));
			Assert.False(Rz.EsNuestra(null));
			Assert.Equal("7", Rz.TokenDe("RZR-7"));
			foreach (string n in new[] { "RZR-", Rz.N_AJUSTE, Rz.N_APLANAR, Rz.N_EJEC, "manual-7", null })
				Assert.Null(Rz.TokenDe(n));
			// Every order state except Unknown is exactly one of live or terminal; Unknown is
			// neither.
			foreach (EstadoOrden e in Enum.GetValues(typeof(EstadoOrden)))
			{
				Assert.False(Rz.Viva(e) && Rz.Terminal(e));
				Assert.Equal(e != EstadoOrden.Unknown, Rz.Viva(e) || Rz.Terminal(e));
			}
			Assert.True(Rz.Transito(EstadoOrden.Unknown) && Rz.Transito(EstadoOrden.ChangeSubmitted) && Rz.Transito(EstadoOrden.CancelPending));
			Assert.False(Rz.Transito(EstadoOrden.Working) || Rz.Transito(EstadoOrden.PartFilled) || Rz.Transito(EstadoOrden.Filled));
			// Halves round away from zero: 2.5 gives 3 and -2.5 gives -3.
			Assert.Equal(new[] { 3, -3 }, new[] { Rz.Redondea(2.5), Rz.Redondea(-2.5) });
			// A comma is read as the decimal mark, so "1,5" gives 1.5.
			Assert.Equal(1.5, Rz.ADoble("1,5", 0));
		}
	}
}
