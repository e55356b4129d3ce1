/*
 * Shared types and helpers for the trade copier: small records for orders, leader executions and
 * positions, and the Rz helpers for order-name tagging, order-state grouping, rounding and number
 * text. ConfCuenta holds one follower's size rule, which LeerTam parses from user text and
 * TextoTam shows back. Config.Texto writes all settings as key=value lines and Config.Leer parses
 * them, skipping bad lines and keeping defaults where values are missing or invalid. The Foto
 * classes are plain snapshots the engine fills and the panel reads, and a NaN in their double
 * fields means no value yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript;

namespace LorroRa
{
    /// <summary>
    /// Mutable record for one tracked order: the IOrden reference plus its last seen state,
    /// quantities and prices. Comentario starts empty rather than null.
    /// </summary>
    public class EvOrden
    {
        public IOrden Orden;
        public EstadoOrden Estado;
        public int Cantidad;
        public int Llenado;
        public double Limite;
        public double Stop;
        public double PrecioMedio;
        public string Comentario = "";
    }

    // Ejecucion observada en la cuenta lider (modo Ejecuciones).
    public class EvEjec
    {
        public int Cantidad;
        public double Precio;
        public string Instrumento = "";
        public string NombreOrden = "";
    }

    /// <summary>
    /// Position record; Instrumento starts empty, so callers can compare it without a null check.
    /// </summary>
    public class PosInfo
    {
        public int Cantidad;
        public double PrecioMedio;
        public string Instrumento = "";
    }

    public static class Rz
    {
        /// <summary>
        /// Inv is for text that must parse back the same on any machine, as file values do through
        /// Dec and ADoble. Es is only for display, e.g. Num(1234.5) gives "1.234,50".
        /// </summary>
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly CultureInfo Es = new CultureInfo("es-ES");
        public static readonly DateTime SinFecha = new DateTime(2099, 12, 1);

        public const string VERSION = "0.4.2";
        public const string PREFIJO = "RZR";
        public const string N_AJUSTE = "RZR-AJUSTE";
        public const string N_APLANAR = "RZR-APLANAR";
        public const string N_EJEC = "RZR-EJEC";

        /// <summary>
        /// Matching ignores case, so "rzr-x" also counts; null returns false.
        /// </summary>
        public static bool EsNuestra(string nombre)
        {
            return nombre != null && nombre.StartsWith(PREFIJO, StringComparison.OrdinalIgnoreCase);
        }

        // Token de una entrada Ma<i>, o null si no lo es.
        public static string TokenDe(string nombre)
        {
            // Skips the prefix plus one separator character: "RZR-7" gives "7", while "RZR-" alone
            // (length 4) returns null. The fixed adjust, flatten and execution names are excluded
            // on the next line, so they never yield a token.
            if (nombre == null || nombre.Length <= PREFIJO.Length + 1 || !EsNuestra(nombre)) return null;
            if (nombre == N_AJUSTE || nombre == N_APLANAR || nombre == N_EJEC) return null;
            return nombre.Substring(PREFIJO.Length + 1);
        }

        public static int Signo(AccionOrden a)
        {
            // Only Buy and BuyToCover give +1; every other action, such as Sell or SellShort,
            // gives -1, so Signo times a quantity is a signed position change.
            return (a == AccionOrden.Buy || a == AccionOrden.BuyToCover) ? 1 : -1;
        }

        public static bool Viva(EstadoOrden e)
        {
            // Initialized and the cancel states count as live because the order may still fill
            // until a terminal state arrives.
            return e == EstadoOrden.Submitted || e == EstadoOrden.Accepted
                || e == EstadoOrden.Working || e == EstadoOrden.TriggerPending
                || e == EstadoOrden.ChangePending || e == EstadoOrden.ChangeSubmitted
                || e == EstadoOrden.CancelPending || e == EstadoOrden.CancelSubmitted
                || e == EstadoOrden.PartFilled || e == EstadoOrden.Initialized;
        }

        public static bool Terminal(EstadoOrden e)
        {
            // Filled, Cancelled and Rejected are the only end states, and none of them is in Viva,
            // so the two sets never overlap.
            return e == EstadoOrden.Filled || e == EstadoOrden.Cancelled || e == EstadoOrden.Rejected;
        }

        public static bool Cancelando(EstadoOrden e)
        {
            return e == EstadoOrden.CancelPending || e == EstadoOrden.CancelSubmitted;
        }

        // Unknown tambien cuenta como transito: hasta que el callback
        // no confirme el estado real, la orden puede seguir viva en NinjaTrader.
        public static bool Transito(EstadoOrden e)
        {
            // Working, Accepted, PartFilled and TriggerPending are live but not in transit, so an
            // order can be Viva without being Transito. Unknown is the reverse: Transito but
            // neither Viva nor Terminal.
            return e == EstadoOrden.Unknown || e == EstadoOrden.Submitted
                || e == EstadoOrden.ChangePending || e == EstadoOrden.ChangeSubmitted
                || Cancelando(e);
        }

        public static int Redondea(double x)
        {
            // Halves round away from zero: 2.5 gives 3 and -2.5 gives -3, where default banker's
            // rounding would give 2 and -2.
            return (int)Math.Round(x, MidpointRounding.AwayFromZero);
        }

        public static string Num(double x)
        {
            return x.ToString("N2", Es);
        }

        public static string Dec(double x)
        {
            // Up to eight decimals, a dot and no group separator, so ADoble reads it back
            // unchanged: 1.5 gives "1.5" and 2 gives "2".
            return x.ToString("0.########", Inv);
        }

        public static double ADoble(string t, double def)
        {
            double v;
            // Null becomes empty and fails the parse. A comma is turned into a dot, so "1,5" reads
            // as 1.5. Any failure returns def, which LeerTam passes as NaN to tell bad input
            // apart.
            return double.TryParse((t ?? "").Trim().Replace(',', '.'),
                NumberStyles.Float, Inv, out v) ? v : def;
        }
    }

    // Configuracion por cuenta seguidora.
    public class ConfCuenta
    {
        /// <summary>
        /// Used as the key in Config.Cuentas and written first in each cuenta= line.
        /// </summary>
        public string Nombre = "";
        // Fijo=false -> multiplicador del lider; Fijo=true -> cantidad fija.
        public bool Fijo;
        /// <summary>
        /// Multiplier when Fijo is false, quantity when true; LeerTam and Leer keep it in (0,
        /// 1000].
        /// </summary>
        public double Valor = 1;
        public bool Pausada = true;       // una cuenta nueva empieza pausada hasta un Prueba
        // Limite de replicacion diario: a partir de este importe de beneficio u
        // perdida (>= este valor, en valor absoluto), la cuenta no replica nada
        // mas por ese dia. 0 = sin limite.
        public double LimiteDiario = 0;

        public string TextoTam()
        {
            // Multipliers use the Spanish culture, so 1.5 shows as "x1,5", which LeerTam reads
            // back because ADoble accepts the comma. Fixed sizes are rounded, so 2 shows as "fijo
            // 2".
            return Fijo
                ? "fijo " + Rz.Redondea(Valor).ToString(Rz.Inv)
                : "x" + Valor.ToString("0.###", Rz.Es);
        }

        // Acepta: fijo 2, fijo2, x1.5, x 1.5.
        public static bool LeerTam(string t, out bool fijo, out double valor)
        {
            // Outputs start as a 1x multiplier. On a false return they may be partly set, so
            // callers should use them only when it returns true.
            fijo = false;
            valor = 1;
            t = (t ?? "").Trim().ToLowerInvariant();
            // Text with neither prefix, such as "3", is read as a multiplier of 3.
            if (t.StartsWith("fijo")) { fijo = true; t = t.Substring(4).Trim(); }
            else if (t.StartsWith("x")) { t = t.Substring(1).Trim(); }
            double v = Rz.ADoble(t, double.NaN);
            // Rejects non-numbers, zero, negatives and anything above 1000. "fijo 2.5" fails on
            // the next line because a fixed size must be whole.
            if (double.IsNaN(v) || v <= 0 || v > 1000) return false;
            if (fijo && v != Math.Floor(v)) return false;
            valor = v;
            return true;
        }
    }

    // Fichero de configuracion que escribe la app Replicador-Gui al guardar.
    // El addon lo relee y actualiza lider, modo, multiplicadores y estado de
    // cada cuenta sin reiniciar NinjaTrader.
    public class Config
    {
        public string Lider = "";
        public Modo Modo = Modo.Ordenes;
        public Ajuste Ajuste = Ajuste.Corregir;
        /// <summary>
        /// Checked with Hora, so it must be H:mm or HH:mm within 24 hours.
        /// </summary>
        public string Cierre = "16:55";      // HH:mm hora de NinjaTrader
        public string Reapertura = "18:00";
        public bool CierreActivo = true;     // el cierre programado esta armado
        public bool Pausa = false;           // pausa global: el motor no actua
        // Clave: nombre de cuenta en NinjaTrader (orden tal cual).
        public Dictionary<string, ConfCuenta> Cuentas =
            new Dictionary<string, ConfCuenta>(StringComparer.OrdinalIgnoreCase);

        public static bool Hora(string t, out TimeSpan h)
        {
            h = TimeSpan.Zero;
            // Needs exactly one colon: "9:5" is accepted as 09:05, while "24:00", "9:60" and
            // "16:55:00" are rejected and h stays zero.
            string[] p = (t ?? "").Trim().Split(':');
            int m, s;
            if (p.Length != 2 || !int.TryParse(p[0], out m) || !int.TryParse(p[1], out s)
                || m < 0 || m > 23 || s < 0 || s > 59) return false;
            h = new TimeSpan(m, s, 0);
            return true;
        }

        // Formato: claves "clave=valor", una linea cada una; las lineas
        // cuenta= repiten valor y llevan el nombre de cuenta. '#' comenta.
        public string Texto()
        {
            // Lines end in CRLF; Leer splits on LF and trims, so the CR is dropped when reading.
            StringBuilder sb = new StringBuilder();
            sb.Append("# RYZENREPLICATOR " + Rz.VERSION + " - configuracion\r\n");
            sb.Append("lider=" + Lider + "\r\n");
            sb.Append("modo=" + (Modo == Modo.Ordenes ? "ordenes" : "ejecuciones") + "\r\n");
            sb.Append("ajuste=" + (Ajuste == Ajuste.Corregir ? "corregir"
                : Ajuste == Ajuste.Aplanar ? "aplanar" : "avisar") + "\r\n");
            sb.Append("cierre=" + Cierre + "\r\n");
            sb.Append("reapertura=" + Reapertura + "\r\n");
            sb.Append("cierre_activo=" + (CierreActivo ? "1" : "0") + "\r\n");
            sb.Append("pausa=" + (Pausa ? "1" : "0") + "\r\n");
            // Each account line is name|fijo or x|value|daily limit|pausada or replica, matching
            // the five fields Leer requires.
            foreach (ConfCuenta c in Cuentas.Values)
                sb.Append("cuenta=" + c.Nombre + "|" + (c.Fijo ? "fijo" : "x")
                    + "|" + Rz.Dec(c.Valor) + "|" + Rz.Dec(c.LimiteDiario) + "|" + (c.Pausada ? "pausada" : "replica")
                    + "\r\n");
            return sb.ToString();
        }

        public static Config Leer(string texto)
        {
            // Starts from defaults, so any key missing from the text keeps its default value.
            Config c = new Config();
            foreach (string raw in (texto ?? "").Split('\n'))
            {
                string l = raw.Trim();
                int i = l.IndexOf('=');
                // Skips empty lines, '#' lines, lines without '=' and lines starting with '='.
                // Splitting at the first '=' lets a value itself contain '='. Unknown keys are
                // ignored.
                if (l.Length == 0 || l[0] == '#' || i < 1) continue;
                string k = l.Substring(0, i).Trim().ToLowerInvariant();
                string v = l.Substring(i + 1).Trim();
                // A repeated key overwrites the earlier value. Unrecognised modo and ajuste words
                // fall back to Ordenes and Corregir. cierre_activo is on unless its value is
                // exactly "0", while pausa is on only for "1", so an unreadable value arms the
                // close and leaves the engine running.
                if (k == "lider") c.Lider = v;
                else if (k == "modo") c.Modo = v == "ejecuciones" ? Modo.Ejecuciones : Modo.Ordenes;
                else if (k == "ajuste") c.Ajuste = v == "aplanar" ? Ajuste.Aplanar
                    : v == "avisar" ? Ajuste.Avisar : Ajuste.Corregir;
                else if (k == "cierre") { TimeSpan t;
                    // An invalid time keeps the value already held, either the default or an
                    // earlier line, instead of failing the whole read.
                    if (Hora(v, out t)) c.Cierre = v; }
                else if (k == "reapertura") { TimeSpan t;
                    if (Hora(v, out t)) c.Reapertura = v; }
                else if (k == "cierre_activo") c.CierreActivo = v != "0";
                else if (k == "pausa") c.Pausa = v == "1";
                else if (k == "cuenta")
                {
                    string[] f = v.Split('|');
                    // Lines with fewer than five fields or a blank name are dropped; extra fields
                    // are ignored.
                    if (f.Length < 5 || f[0].Trim().Length == 0) continue;
                    ConfCuenta cc = new ConfCuenta();
                    cc.Nombre = f[0].Trim();
                    // Only an exact lowercase "fijo" gives a fixed size; anything else, including
                    // "x", is a multiplier.
                    cc.Fijo = f[1] == "fijo";
                    cc.Valor = Rz.ADoble(f[2], 1);
                    // Unreadable or negative limits become 0, which means no limit.
                    cc.LimiteDiario = Math.Max(0, Rz.ADoble(f[3], 0));
                    // Any word other than "replica" leaves the account paused, so an unclear state
                    // never starts copying.
                    cc.Pausada = f[4] != "replica";
                    // Unreadable values already came back as 1; out-of-range ones are reset to 1
                    // here.
                    if (cc.Valor <= 0 || cc.Valor > 1000) cc.Valor = 1;
                    // The dictionary ignores case, so a repeated name, even in a different case,
                    // replaces the earlier entry.
                    c.Cuentas[cc.Nombre] = cc;
                }
            }
            return c;
        }
    }

    // Fotografia publicada por el motor (Strategy) para la caja del Addon.
    public class FotoEvento
    {
        public DateTime Hora;
        public int Tono;        // -1 error / 0 neutral / 1 ok / 2 aviso / 3 pausa
        public string Texto = "";
        public string Meta = "";
    }

    public class FotoSeg
    {
        public bool Demo;
        public bool ConDatos;
        public bool Pausada;
        public int Pos;
        public int Objetivo;
        public double Hoy;
        public double Limite;
        public string Nombre = "";
        public string Conexion = "";
        public string Tam = "x1";
        public string Motivo = "";
        /// <summary>
        /// NaN until the engine has a price gap or timing for this account.
        /// </summary>
        public double DifTicks = double.NaN;
        public double Ms = double.NaN;
        /// <summary>
        /// A new snapshot shows the account as paused until the engine sets its state.
        /// </summary>
        public EstadoSeg Estado = EstadoSeg.EnPausa;
    }

    public class Foto
    {
        public bool LiderConectada, Pausa, EnCierre, PlanasForzadas, LicPendiente;
        public Modo Modo;
        public Ajuste Ajuste;
        public DateTime Ahora;
        public int Replicadas, Esperadas, RechSinResolver, Saltadas, Fills, Divergencias;
        public int LiderPos;
        public double LiderPrecio, LiderHoy;
        // Campos de cabecera, para el panel del Addon (no disponibles en el Strategy).
        public string Version = Rz.VERSION;
        public string Instrumento = "";
        public string Lider = "";
        public bool CierreActivo = true;
        public string LicMotivo = "";
        public string Cierre = "16:55", Reapertura = "18:00";
        // Metricas, calculadas por el motor, tal como se vera en el Addon.
        public double MsMedia = double.NaN, MsPeor = double.NaN;
        /// <summary>
        /// Starts as an empty array rather than null, so readers can loop over it without a check.
        /// </summary>
        public double[] MsSerie = new double[0];          // diferencia de tiempo por orden, en ms
        public double DifMedia = double.NaN;              // precio lider - precio seguidora, en ticks
        public double PctMismo = double.NaN;              // % de ordenes al mismo precio
        public string DivTexto = "";
        // Objetivo REAL enviado al mercado (las cuentas donde saltan limites
        // no salen del total), para que panel y eventos coincidan entre si.
        public double LiderObjetivo = double.NaN;
        public double LiderStop = double.NaN;
        public double LiderUltimo = double.NaN;
        /// <summary>
        /// Both lists start empty, never null, when a snapshot is created.
        /// </summary>
        public List<FotoEvento> Eventos = new List<FotoEvento>();
        public List<FotoSeg> Segs = new List<FotoSeg>();
        // Cuentas disponibles para elegir como lider.
        public List<string> CuentasLider = new List<string>();
    }
}
