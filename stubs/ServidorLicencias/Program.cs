/*
 * STAND-IN for the licence server, not the real one: it listens on 127.0.0.1 at the port given on
 * its command line and answers every GET of /pulse/check with a plain-text refusal, whatever key
 * it is sent. It always refuses and signs nothing. Start: dotnet run --project
 * stubs/ServidorLicencias -- 8765, then point the add-on at it with
 * RZR_URL_LICENCIA=http://127.0.0.1:8765/pulse/check.
 */
using System;
using System.Net;
using System.Text;

int puerto = args.Length > 0 ? int.Parse(args[0]) : 8765;
var http = new HttpListener();
http.Prefixes.Add("http://127.0.0.1:" + puerto + "/pulse/check/");
http.Start();
Console.WriteLine("Servidor de licencias (stand-in) en http://127.0.0.1:" + puerto + "/pulse/check");
while (true)
{
	HttpListenerContext c = http.GetContext();
	Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery);
	byte[] cuerpo = Encoding.UTF8.GetBytes("NO licencia desconocida");
	c.Response.StatusCode = c.Request.HttpMethod == "GET" ? 200 : 405;
	c.Response.ContentType = "text/plain; charset=utf-8";
	c.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
	c.Response.Close();
}
