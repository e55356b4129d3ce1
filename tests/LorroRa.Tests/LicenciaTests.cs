using System;
using System.IO;
using LorroRa;
using Xunit;

namespace LorroRa.Tests
{
	public class LicenciaTests
	{
		/// <summary>LicenciaRzr con una carpeta nueva y la red respondida por la prueba.</summary>
		internal static void Preparar(Func<string, string> http)
		{
			LicenciaRzr.Dir = Path.Combine(Path.GetTempPath(), "rzr-lic-" + Guid.NewGuid().ToString("N"));
			LicenciaRzr.Http = http;
			LicenciaRzr.Reiniciar();
			LicenciaRzr.Cargar();
		}

		[Fact]
		public void ClavePegadaSeCompruebaYElServidorLaRechaza()
		{
			string pedida = null;
			Preparar(url => { pedida = url; return "NO licencia desconocida"; });
			Assert.Equal("SIN LICENCIA", LicenciaRzr.MotivoBloqueo());
			Assert.StartsWith("La licencia del replicador es PULSE-REPL-", LicenciaRzr.PonerClave("PULSE-12"));
			Assert.Equal("", LicenciaRzr.PonerClave(" pulse-test-ab12-cd34 "));
			Assert.True(LicenciaRzr.Pendiente);
			LicenciaRzr.Comprobar(true);
			Assert.Contains("?key=PULSE-TEST-AB12-CD34&hwid=", pedida);
			Assert.Equal("LICENCIA DESCONOCIDA", LicenciaRzr.MotivoBloqueo());
			Assert.Equal("Licencia desconocida", LicenciaRzr.TextoEstado());

			// sin firma un OK no vale, y sin respuesta no hay conexión
			LicenciaRzr.Http = url => "OK replicador|producto=REPLICADOR|hwid=" + LicenciaRzr.HwidF() + "|bot=REPLICADOR|ts=" + LicenciaRzr.Ahora() + "|lotes=1|sig=AAAA";
			LicenciaRzr.Comprobar(true);
			Assert.Equal("RESPUESTA NO AUTÉNTICA DEL SERVIDOR", LicenciaRzr.MotivoBloqueo());
			LicenciaRzr.Http = url => null;
			LicenciaRzr.Comprobar(true);
			Assert.Equal("SIN CONEXIÓN CON EL SERVIDOR DE LICENCIAS", LicenciaRzr.MotivoBloqueo());

			// la clave guardada se vuelve a leer al cargar de nuevo
			LicenciaRzr.Reiniciar();
			Assert.Equal(LicenciaRzr.COMPROBANDO, LicenciaRzr.MotivoBloqueo());
		}
	}
}
