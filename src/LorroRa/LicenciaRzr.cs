/*
 * Keeps a pasted licence key on disk, asks a remote server about it at most every CADA_MIN
 * minutes, and trusts only answers whose RSA-SHA256 signature, machine id, bot tag, product and
 * timestamp all check out. All changing state sits in static fields guarded by lk. CargarSinLock
 * fills that state lazily from the saved key file and the last stored signed OK. Comprobar fetches
 * a fresh answer and Aplicar turns it into a verdict, then rewrites or deletes the OK file.
 * MotivoBloqueo and TextoEstado read the state to decide whether copying may run and to build the
 * status text. Http, Ahora and HwidF are replaceable delegates for the network, the clock and the
 * machine id.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;

namespace LorroRa
{
    /// <summary>
    /// Licencia del replicador: clave propia en su propia carpeta (no comparte fichero con otros productos),
    /// veredicto firmado RSA-SHA256 verificado con la clave PÚBLICA embebida, HWID anclado, licencia por producto
    /// y validez de 24 h desde el último OK firmado. Se comprueba con el servidor como mucho cada 30 min.
    /// </summary>
    public static class LicenciaRzr
    {
        public const string BOT = "REPLICADOR";
        public const string PRODUCTO = "REPLICADOR";
        public const string PLAN = "replicador";
        /// <summary>
        /// Allowed clock skew in seconds. Live answers must be this close to the local clock, and a
        /// stored OK may carry a timestamp up to this far in the future.
        /// </summary>
        public const int TOLERANCIA_SEG = 600;
        /// <summary>
        /// A signed OK keeps the licence valid for this many hours after its server timestamp,
        /// except on the owner plan.
        /// </summary>
        public const int VALIDEZ_HORAS = 24;
        /// <summary>
        /// Minimum gap between unforced server checks: 30 minutes, that is 1800 s.
        /// </summary>
        public const int CADA_MIN = 30;
        /// <summary>
        /// Also serves as the motivo value meaning "key present, no verdict yet". Pendiente and
        /// TextoEstado compare against it.
        /// </summary>
        public const string COMPROBANDO = "COMPROBANDO LICENCIA";
        public const string URL_FICHAS = "https://licencias.example/pulse/replicador/licencia";
        public const string URL_COMPRA = "https://licencias.example/pulse/app/fichas";
        /// <summary>
        /// When set, replaces the default documents folder for both the key file and the OK file.
        /// </summary>
        public static string Dir;

        /// <summary>Versión de este add-on, enviada al servidor en cada comprobación.</summary>
        public static string VERSION = "0.4.2";

        /// <summary>
        /// Comprobar appends key, hwid, bot and ver query parameters to this endpoint. The
        /// environment variable RZR_URL_LICENCIA, when set, points it elsewhere.
        /// </summary>
        public static string URL { get { return Environment.GetEnvironmentVariable("RZR_URL_LICENCIA") ?? "http://203.0.113.10/pulse/check"; } }
        /// <summary>
        /// When non-null, used instead of PUB for every signature check.
        /// </summary>
        internal static string ClavePublica = null;
        /// <summary>
        /// Takes a full URL and returns the body, or null. Aplicar treats null as no connection,
        /// and Comprobar also catches exceptions thrown here.
        /// </summary>
        public static System.Func<string, string> Http = new System.Func<string, string>(Descargar);
        /// <summary>
        /// Every freshness comparison in the class reads the time through this delegate, in Unix
        /// seconds.
        /// </summary>
        public static System.Func<long> Ahora = new System.Func<long>(EpochAhora);
        /// <summary>
        /// Sent to the server, and required to equal the hwid= field of any signed answer.
        /// </summary>
        public static System.Func<string> HwidF = new System.Func<string>(HwidMaquina);
        /// <summary>
        /// Receives progress messages; the default discards them.
        /// </summary>
        public static System.Action<string> Log = new System.Action<string>(delegate { });

        /// <summary>Clave pública RSA con la que se verifica el veredicto del servidor.</summary>
        private static string PUB
        {
            get
            {
                // XML RSA public key read by RSACryptoServiceProvider.FromXmlString.
                return "<RSAKeyValue><Modulus>30om3P0XpflsaTXX4OOb/8+3Xd5Jn8AB3zQEyQIqydKuPE5K2ab8bVuhG2b/Gp6MOuDJObNRLOmUWNNb+gG2hiu5wNxI2uit519X3to2V+VmSkIZNgEhTjLRQBx3AEdvsYVWjn/KUd/GWMxe1hGzIDZK/urzi9wiSrViDF8n7+Gx9A4Olozqyfq2OhWlffO9s6qrR1hVb9jFORi71ZnBo19IQu3PfMJk/CvlnzCc2bbVvcDl/1Xv0I5GR3P6j544E3NgfJ0fyL4+0p0HOttTa36sPUdmVIZO1kcCV0cswj+fWZVvhCMEdcM23s4Wn7qLABfkXTCdjrS40QLHTu9DTQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            }
        }

        /// <summary>
        /// Guards clave, cargada, ultimaComprobacion and every verdict field. comprobando and
        /// peticiones use Interlocked instead.
        /// </summary>
        private static readonly object lk = new object();
        /// <summary>Hay clave guardada pero todavía no hay veredicto válido: se está comprobando.</summary>
        public static bool Pendiente { get { lock (lk) { if (!cargada) CargarSinLock(); return clave.Length > 0 && !Vale() && motivo == COMPROBANDO; } } }

        private static string Carpeta()
        {
            if (Dir != null) return Dir;
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NinjaTrader 8"), "RYZENREPLICATOR");
        }
        private static string FicheroClave() { return Path.Combine(Carpeta(), "licencia.txt"); }
        private static string FicheroOk() { return Path.Combine(Carpeta(), "licencia_ok.txt"); }

        /// <summary>
        /// Whole seconds since the Unix epoch; the fraction is truncated.
        /// </summary>
        public static long EpochAhora()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static bool FormatoValido(string k)
        {
            // Null counts as empty and fails. Lowercase also fails, so callers run Normalizar
            // first. Example: "PULSE-REPL-AB12-CD34" matches.
            return Regex.IsMatch(k ?? "", "^PULSE-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$");
        }

        public static string Normalizar(string k) { return (k ?? "").Trim().ToUpperInvariant(); }

        /// <summary>
        /// "" whenever there is no key in valid format; never null.
        /// </summary>
        private static string clave = "";
        // Veredicto: solo se apunta tras verificar la firma (las respuestas no firmadas se ignoran y se reintenta).
        private static bool vigente; private static bool dueno; private static bool sinRed;
        /// <summary>
        /// tsOk is the server timestamp of the accepted OK, and 0 means none. finOk comes from
        /// fin=. For diasOk and mediasOk, -1 means unknown.
        /// </summary>
        private static long tsOk, finOk; private static int diasOk = -1, mediasOk = -1;
        /// <summary>
        /// An empty motivo means the last verdict was accepted. Otherwise it holds the upper-case
        /// reason shown to the user.
        /// </summary>
        private static string modoOk = "", motivo = COMPROBANDO, detalle = "";

        public static string Clave { get { lock (lk) return clave; } }
        /// <summary>
        /// True only while the owner verdict is still valid.
        /// </summary>
        public static bool Dueno { get { lock (lk) return dueno && Vale(); } }
        /// <summary>Medias fichas disponibles (impar = media ficha); negativo si no se conoce.</summary>
        public static int MediasDisponibles { get { lock (lk) return mediasOk; } }
        public static long FinAutorizado { get { lock (lk) return finOk; } }
        public static int Dias { get { lock (lk) return diasOk; } }
        public static string Modo { get { lock (lk) return modoOk; } }
        public static string Detalle { get { lock (lk) return detalle; } }
        /// <summary>Hay una petición al servidor en curso.</summary>
        public static bool Comprobando { get { return Thread.VolatileRead(ref comprobando) != 0; } }
        /// <summary>Número de peticiones al servidor desde el arranque.</summary>
        public static int Peticiones { get { return Thread.VolatileRead(ref peticiones); } }

        /// <summary>Qué impide operar. "" = todo en regla.</summary>
        public static string MotivoBloqueo()
        {
            lock (lk)
            {
                // MotivoBloqueo checks in this order: no key, then a valid verdict, then an
                // accepted verdict (empty motivo) that Vale rejects because it has aged past
                // VALIDEZ_HORAS, then whatever motivo holds.
                if (!cargada) CargarSinLock();
                if (clave.Length == 0) return "SIN LICENCIA";
                if (Vale()) return "";
                if (vigente && motivo.Length == 0) return "LICENCIA SIN CONFIRMAR (MÁS DE " + VALIDEZ_HORAS + " H SIN CONEXIÓN)";
                return motivo.Length > 0 ? motivo : "LICENCIA SIN COMPROBAR";
            }
        }

        /// <summary>Estado legible, pie del panel.</summary>
        public static string TextoEstado()
        {
            lock (lk)
            {
                // MotivoBloqueo takes lk again; C# lock is re-entrant on the same thread, so this
                // does not deadlock.
                string m = MotivoBloqueo();
                if (m.Length > 0)
                {
                    // Todo lo que pueda mostrar el panel va en frase de usuario (sin NT8/ninjatrader/plataforma).
                    if (m == "SIN LICENCIA") return "Sin licencia · pega tu clave PULSE-REPL-… (1 día de prueba gratis)";
                    if (m == COMPROBANDO) return "Comprobando la licencia…";
                    return Frase(m) + (m == "SIN FICHAS" || m == "LICENCIA VENCIDA" ? " · compra fichas para seguir replicando" : "");
                }
                // Remaining offline validity in whole hours. Example: tsOk 10 h ago gives (86400 −
                // 36000) / 3600 = 14, so "vale 14 h más". Math.Max stops it going below 0.
                string sc = sinRed && !dueno ? " · sin conexión con el servidor (vale " + Math.Max(0, (VALIDEZ_HORAS * 3600 - (Ahora() - tsOk)) / 3600) + " h más)" : "";
                if (dueno) return "En regla · dueño";
                if (modoOk == "prueba")
                {
                    if (finOk <= 0) return "Prueba gratis · vencimiento no disponible · después 1 ficha por día de uso" + sc;
                    long s = finOk - Ahora();
                    // Example: s = 7300 shows "quedan 2 h"; s = 1800 shows 30 min; s = 30 shows 1
                    // min through Math.Max; s ≤ 0 shows "termina hoy".
                    return "Prueba gratis · " + (s > 3600 ? "quedan " + (s / 3600) + " h" : s > 0 ? "quedan " + Math.Max(1, s / 60) + " min" : "termina hoy") + " · después 1 ficha por día de uso" + sc;
                }
                // mediasOk == 2 is exactly one token, so the singular is used. Fichas turns the
                // halves into tokens.
                if (modoOk == "fichas") return "En regla · el día de hoy ya está pagado" + (mediasOk >= 0 ? " · te quedan " + Fichas(mediasOk) + (mediasOk == 2 ? " ficha" : " fichas") : "") + sc;
                if (modoOk == "vida") return "En regla · de por vida" + sc;
                // The day count is shown only when it lies between 0 and 8999.
                return "En regla" + (diasOk >= 0 && diasOk < 9000 ? " · " + diasOk + (diasOk == 1 ? " día" : " días") : "") + sc;
            }
        }

        /// <summary>"SIN FICHAS" → "Sin fichas" (solo la primera letra en mayúscula, el resto minúscula).</summary>
        private static string Frase(string mayus)
        {
            if (string.IsNullOrEmpty(mayus)) return "";
            string s = mayus.ToLowerInvariant();
            // Lower-cases everything, then capitalises the first character: "SIN FICHAS" becomes
            // "Sin fichas".
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>Carga la licencia GUARDADA y el último OK almacenado (firmado+ligado a la clave+no caducado).</summary>
        public static void Cargar()
        {
            lock (lk) CargarSinLock();
        }

        /// <summary>Olvida todo el estado; se vuelve a cargar desde disco en el siguiente acceso.</summary>
        public static void Reiniciar()
        {
            lock (lk)
            {
                cargada = false; clave = ""; vigente = false; dueno = false; sinRed = false;
                tsOk = 0; finOk = 0; diasOk = -1; mediasOk = -1; modoOk = ""; motivo = COMPROBANDO; detalle = "";
                ultimaComprobacion = 0;
            }
        }

        /// <summary>
        /// Caller holds lk. cargada is set first, so a failed load still counts as loaded. The
        /// flags, tsOk and motivo are reset, but diasOk, mediasOk, modoOk and finOk keep their
        /// values unless Apuntar runs.
        /// </summary>
        private static void CargarSinLock()
        {
            cargada = true;
            clave = "";
            // Read errors are swallowed, which leaves clave empty, so motivo becomes "SIN
            // LICENCIA".
            try { if (File.Exists(FicheroClave())) clave = Normalizar(File.ReadAllText(FicheroClave(), Encoding.UTF8)); } catch { }
            if (!FormatoValido(clave)) clave = "";
            vigente = false; dueno = false; sinRed = false; tsOk = 0;
            motivo = clave.Length == 0 ? "SIN LICENCIA" : COMPROBANDO;
            try
            {
                if (clave.Length > 0 && File.Exists(FicheroOk()))
                {
                    // Expected layout: first line the key, second line the signed answer, as
                    // Aplicar writes it with CRLF. Carriage returns are stripped first.
                    string[] p = File.ReadAllText(FicheroOk(), Encoding.UTF8).Replace("\r", "").Split('\n');
                    // A stored OK that belongs to a different key is ignored.
                    if (p.Length >= 2 && Normalizar(p[0]) == clave)
                    {
                        string ok = p[1].Trim();
                        string plan = Plan(ok);
                        long a = Ahora();
                        bool inmortal = plan == "dueno";
                        if (Derecho(ok))
                        {
                            string motivoVerif; long ts; int lotes;
                            // The verifier's tolerance doubles as the expiry here: 24 h, or
                            // int.MaxValue for the owner plan. The extra ts check rejects stamps
                            // more than 600 s ahead. Example: a non-owner OK 30 h old gives 108000
                            // > 86400, so it is rejected and motivo stays COMPROBANDO.
                            if (VerificarRespuestaFirmada(ok, ClavePublica ?? PUB, HwidF(), BOT, a, inmortal ? int.MaxValue : VALIDEZ_HORAS * 3600, out motivoVerif, out ts, out lotes)
                                && ts <= a + TOLERANCIA_SEG)
                            {
                                Apuntar(ok, plan, ts);
                                detalle = "ultimo OK firmado del servidor (" + plan + ")";
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Caller holds lk. Copies the verdict out of the answer's fields. A missing field yields
        /// -1, "" or 0, and the owner plan forces modo to "dueno".
        /// </summary>
        private static void Apuntar(string linea, string plan, long ts)
        {
            vigente = true; dueno = plan == "dueno"; tsOk = ts; motivo = "";
            diasOk = Entero(Campo(linea, "dias"), -1);
            modoOk = dueno ? "dueno" : Campo(linea, "modo");
            mediasOk = Entero(Campo(linea, "medias"), -1);
            finOk = Largo(Campo(linea, "fin"), 0);
        }

        /// <summary>
        /// Example: "PULSE-REPL-AB12-CD34" becomes "PULSE-REPL-****". Keys of 10 characters or
        /// fewer come back unchanged.
        /// </summary>
        public static string Oculta(string k) { k = k ?? ""; return k.Length > 10 ? k.Substring(0, 10) + "-****" : k; }

        /// <summary>Guarda la clave pegada. Devuelve "" o el error de formato para el usuario.</summary>
        public static string PonerClave(string k)
        {
            k = Normalizar(k);
            if (!FormatoValido(k)) return "La licencia del replicador es PULSE-REPL-XXXX-XXXX (cópiala en licencias.example/pulse/replicador/licencia)";
            lock (lk)
            {
                // A write failure is ignored; the key is still held in memory for this session.
                try { Directory.CreateDirectory(Carpeta()); File.WriteAllText(FicheroClave(), k, new UTF8Encoding(false)); } catch { }
                // Only a different key drops the verdict and deletes the stored OK. Pasting the
                // same key again keeps its current validity.
                if (k != clave) { vigente = false; dueno = false; sinRed = false; tsOk = 0; try { if (File.Exists(FicheroOk())) File.Delete(FicheroOk()); } catch { } }
                clave = k;
                cargada = true;
                if (!Vale()) motivo = COMPROBANDO;
                // Zero disables the throttle, so the next Comprobar sends a request straight away.
                ultimaComprobacion = 0;
            }
            Log("LICENCIA: nueva licencia pegada (" + Oculta(k) + ")");
            return "";
        }

        /// <summary>Petición + aplicación del veredicto. Inline o en hilo.</summary>
        public static void Comprobar(bool forzar)
        {
            string k;
            // The throttle is checked under lk, but the request runs outside it, so a slow server
            // never blocks readers.
            lock (lk)
            {
                if (!cargada) CargarSinLock();
                k = clave;
                if (k.Length == 0) { motivo = "SIN LICENCIA"; return; }
                // Example: with CADA_MIN 30 the gap is 1800 s, so a call 1000 s after the last one
                // returns without a request.
                if (!forzar && ultimaComprobacion > 0 && Ahora() - ultimaComprobacion < CADA_MIN * 60) return;
                // The time is recorded before the request, so callers arriving during it are
                // throttled too.
                ultimaComprobacion = Ahora();
            }
            // Only one request may be in flight. A second caller returns here without calling
            // Aplicar.
            if (Interlocked.Exchange(ref comprobando, 1) != 0) return;
            string resp = null;
            try
            {
                string url = URL + "?key=" + Uri.EscapeDataString(k) + "&hwid=" + Uri.EscapeDataString(HwidF()) + "&bot=REPLICADOR&ver=" + Uri.EscapeDataString(VERSION);
                Interlocked.Increment(ref peticiones);
                // A local copy, so a concurrent reassignment of Http cannot change between the
                // null check and the call.
                var http = Http;
                resp = http != null ? http(url) : null;
            }
            catch { resp = null; }
            finally { Interlocked.Exchange(ref comprobando, 0); }
            // Passes the key that was sent, so Aplicar can drop the answer if the key changed in
            // the meantime.
            Aplicar(k, resp);
        }

        /// <summary>
        /// Public, so a response can also be fed in directly. The order is: null means offline; a
        /// verified signature is checked for product and accepted; an unverified NO rejects;
        /// anything else is ignored.
        /// </summary>
        public static void Aplicar(string k, string resp)
        {
            lock (lk)
            {
                // The key changed while the request was running, so this answer is stale and
                // discarded.
                if (k != clave) return;
                if (resp == null)
                {
                    sinRed = true;
                    if (!Vale()) motivo = "SIN CONEXIÓN CON EL SERVIDOR DE LICENCIAS";
                    // Reintenta a los 5 min en vez de esperar los 30 del ciclo normal.
                    ultimaComprobacion = Ahora() - (CADA_MIN * 60 - 300);
                    Log("LICENCIA: sin conexion con el servidor (" + (Vale() ? "vale el ultimo OK firmado" : "sin licencia valida") + ")");
                    return;
                }
                resp = resp.Trim();
                string plan = Plan(resp);
                string motivoVerif; long ts; int lotes;
                // A live answer gets only the 600 s tolerance, so its timestamp must be within 10
                // minutes of the local clock.
                if (VerificarRespuestaFirmada(resp, ClavePublica ?? PUB, HwidF(), BOT, Ahora(), TOLERANCIA_SEG, out motivoVerif, out ts, out lotes))
                {
                    if (!Derecho(resp))
                    {
                        // Licencia de OTRO producto: NUNCA vale para el replicador.
                        Rechazar("ESA LICENCIA ES DE OTRO PRODUCTO", "Pega la licencia del replicador (PULSE-REPL-...): https://licencias.example/pulse/replicador/licencia");
                        return;
                    }
                    sinRed = false;
                    Apuntar(resp, plan, ts);
                    detalle = "OK firmado (" + plan + (modoOk.Length > 0 ? ", " + modoOk : "") + ")";
                    // Stored as the key, CRLF, then the answer: the layout CargarSinLock reads
                    // back.
                    try { Directory.CreateDirectory(Carpeta()); File.WriteAllText(FicheroOk(), k + "\r\n" + resp, new UTF8Encoding(false)); } catch { }
                    Log("LICENCIA OK (" + plan + (modoOk.Length > 0 ? ", " + modoOk : "") + ")");
                    return;
                }
                sinRed = false;
                // Signed answers start with OK, so a NO never passes verification. It is acted on
                // here without a signature.
                if (resp.StartsWith("NO", StringComparison.OrdinalIgnoreCase))
                {
                    // The detail is the text after the first three characters: "NO sin fichas"
                    // gives "sin fichas".
                    Rechazar(MotivoCorto(resp), resp.Length > 3 ? resp.Substring(3).Trim() : resp);
                    return;
                }
                // Any other text leaves a still-valid verdict untouched and only changes motivo
                // when nothing is valid.
                sinRed = true;   // respuesta no firmada: se ignora y se reintentará
                if (!Vale()) motivo = "RESPUESTA NO AUTÉNTICA DEL SERVIDOR";
                Log("LICENCIA: respuesta no autentica (" + motivoVerif + ")");
            }
        }

        /// <summary>Plan de un OK: lo que va tras "OK" hasta el primer '|', en minúsculas; "" si no es un OK.</summary>
        public static string Plan(string ok)
        {
            string s = (ok ?? "").Trim();
            if (!s.StartsWith("OK", StringComparison.OrdinalIgnoreCase)) return "";
            string rest = s.Substring(2).TrimStart();
            int bar = rest.IndexOf('|');
            // Example: "OK replicador|producto=REPLICADOR|…" gives "replicador"; "OK" alone gives
            // "".
            return (bar >= 0 ? rest.Substring(0, bar) : rest).Trim().ToLowerInvariant();
        }

        private static string Campo(string ok, string nombre)
        {
            foreach (string t in (ok ?? "").Split('|'))
                if (t.StartsWith(nombre + "=", StringComparison.Ordinal)) return t.Substring(nombre.Length + 1).Trim();
            return "";
        }
        /// <summary>
        /// Unparseable or empty text returns the default.
        /// </summary>
        private static int Entero(string t, int def) { int n; return int.TryParse(t, out n) ? n : def; }
        private static long Largo(string t, long def) { long n; return long.TryParse(t, out n) ? n : def; }

        /// <summary>Motivo de la licencia PARA EL USUARIO: frases de producto, nunca "NinjaTrader"/"la plataforma"/"NT8".
        /// Si el servidor manda un texto no listado, se da uno genérico.</summary>
        public static string MotivoCorto(string no)
        {
            string m = (no ?? "").ToLowerInvariant();
            // Substring tests run in order and the first match wins. A text holding both "vencid"
            // and "otra maquina" yields LICENCIA VENCIDA.
            if (m.Contains("no del replicador")) return "ESA LICENCIA ES DE OTRO PRODUCTO";
            if (m.Contains("no te quedan fichas") || m.Contains("sin fichas")) return "SIN FICHAS";
            if (m.Contains("vencid") || m.Contains("caduc") || m.Contains("expir")) return "LICENCIA VENCIDA";
            if (m.Contains("otra maquina") || m.Contains("otra máquina") || m.Contains("otra pc")) return "LICENCIA EN OTRA MÁQUINA";
            if (m.Contains("desactivada") || m.Contains("baja")) return "LICENCIA DESACTIVADA";
            if (m.Contains("desconocida")) return "LICENCIA DESCONOCIDA";
            if (m.Contains("bloquead")) return "USUARIO BLOQUEADO";
            return "LICENCIA RECHAZADA";
        }

        /// <summary>Válido AHORA: valida + fresco (franja única 24 h; dueño inmortal).</summary>
        private static bool Vale()
        {
            // Caller holds lk. Example: tsOk 23 h ago is valid and 25 h ago is not. Stamps up to
            // 600 s in the future are accepted.
            if (!vigente || tsOk <= 0) return false;
            if (dueno) return true;
            long e = Ahora() - tsOk;
            return e >= -TOLERANCIA_SEG && e < VALIDEZ_HORAS * 3600;
        }

        /// <summary>La licencia es del replicador: plan replicador con producto=REPLICADOR (o dueño). Una
        /// licencia de otro producto NO vale aquí aunque la clave y el veredicto sean buenos.</summary>
        public static bool Derecho(string linea)
        {
            string plan = Plan(linea ?? "");
            if (plan == "dueno") return true;
            if (plan != PLAN) return false;
            // Bars are padded around the line so the match must be a whole field:
            // "producto=REPLICADOR2" does not count.
            string s = "|" + (linea ?? "") + "|";
            return s.Contains("|producto=" + PRODUCTO + "|");
        }

        /// <summary>
        /// 0 means no check has been made since loading or resetting.
        /// </summary>
        private static long ultimaComprobacion;
        /// <summary>
        /// A 0/1 flag changed only through Interlocked.
        /// </summary>
        private static int comprobando;
        private static int peticiones;
        private static bool cargada;

        /// <summary>
        /// Halves become tokens with a decimal comma: 7 gives "3,5" and 4 gives "2".
        /// </summary>
        private static string Fichas(int medias) { return (medias / 2) + (medias % 2 != 0 ? ",5" : ""); }

        /// <summary>
        /// Caller holds lk. Clears the verdict and deletes the stored OK, so a restart cannot bring
        /// the rejected licence back.
        /// </summary>
        private static void Rechazar(string corto, string det)
        {
            // Un NO del servidor SIEMPRE para: fuera el OK guardado, él manda. Y el motivo en frase de usuario.
            vigente = false; dueno = false; tsOk = 0; diasOk = -1; mediasOk = -1; modoOk = ""; finOk = 0;
            motivo = corto; detalle = det ?? "";
            try { if (File.Exists(FicheroOk())) File.Delete(FicheroOk()); } catch { }
            Log("LICENCIA RECHAZADA: " + corto + " (" + detalle + ")");
        }

        /// <summary>Comprueba fuera del hilo de NT (la petición tiene 8 s de techo y no bloquea la app).</summary>
        public static void ComprobarEnHilo(bool forzar)
        {
            // This check and the queuing are not atomic; the Interlocked guard in Comprobar is
            // what actually allows only one request.
            if (Comprobando) return;   // una petición en curso basta: no se encolan más
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Exceptions are swallowed because an unhandled exception on a thread-pool thread
                // ends the process.
                try { Comprobar(forzar); }
                catch { }
            });
        }

        private static string Descargar(string url)
        {
            try
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Method = "GET";
                r.UserAgent = "REPLICADOR";
                // 8-second limits on connecting and on reading. A timeout, or an HTTP error
                // status, raises an exception and so returns null.
                r.Timeout = 8000;
                r.ReadWriteTimeout = 8000;
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch { return null; }
        }

        public static string HwidMaquina()
        {
            // Computed once per process. Concurrent first calls compute the same value, so the
            // race is harmless.
            if (hwidCache != null) return hwidCache;
            try
            {
                string g = "";
                try
                {
                    // The 64-bit registry view, so a 32-bit process reads the same MachineGuid.
                    using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    using (var k = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        if (k != null) g = Convert.ToString(k.GetValue("MachineGuid"));
                }
                catch { }
                // If MachineGuid cannot be read, g stays empty and only "|" plus the machine name
                // is hashed.
                string basex = g + "|" + Environment.MachineName;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(basex));
                    StringBuilder sb = new StringBuilder();
                    // Keeps the first 8 bytes of the SHA-256 hash, which gives 16 upper-case hex
                    // characters.
                    for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
                    hwidCache = sb.ToString().ToUpperInvariant();
                }
            }
            catch { hwidCache = "SIN-ID"; }
            return hwidCache;
        }
        private static string hwidCache;

        /// <summary>Verifica la respuesta firmada RSA-SHA256.
        /// La clave privada SOLO vive en el servidor; aquí queda lo público.</summary>
        public static bool VerificarRespuestaFirmada(string respuesta, string clavePublicaXml, string hwidPropio, string botPropio, long ahoraEpoch, int toleranciaSeg, out string motivo, out long ts, out int lotes)
        {
            // The outputs are set first, so every early return leaves them defined.
            motivo = ""; ts = 0; lotes = 0;
            try
            {
                string s = (respuesta ?? "").Trim();
                if (!s.StartsWith("OK", StringComparison.OrdinalIgnoreCase)) { motivo = "no es OK"; return false; }
                const string sep = "|sig=";
                // The signature covers everything before the last "|sig=". In "OK
                // plan|…|ts=…|sig=B64" the signed bytes are "OK plan|…|ts=…" in UTF-8.
                int i = s.LastIndexOf(sep, StringComparison.Ordinal);
                if (i < 0) { motivo = "sin firma"; return false; }
                string campos = s.Substring(0, i);
                // Invalid Base64 throws and is reported through the catch below.
                byte[] sig = Convert.FromBase64String(s.Substring(i + sep.Length).Trim());
                byte[] datos = Encoding.UTF8.GetBytes(campos);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(clavePublicaXml);
                    // VerifyData with "SHA256" checks a PKCS#1 v1.5 signature over the SHA-256
                    // hash of the bytes.
                    if (!rsa.VerifyData(datos, "SHA256", sig)) { motivo = "firma invalida"; return false; }
                }
                string hwid = "", bot = "", tss = "", lot = "";
                // Unlike Campo, a repeated field here ends up with its last value.
                foreach (string parte in campos.Split('|'))
                {
                    if (parte.StartsWith("hwid=", StringComparison.Ordinal)) hwid = parte.Substring(5).Trim();
                    else if (parte.StartsWith("bot=", StringComparison.Ordinal)) bot = parte.Substring(4).Trim();
                    else if (parte.StartsWith("ts=", StringComparison.Ordinal)) tss = parte.Substring(3).Trim();
                    else if (parte.StartsWith("lotes=", StringComparison.Ordinal)) lot = parte.Substring(6).Trim();
                }
                if (!long.TryParse(tss, out ts)) { motivo = "sin marca de tiempo"; return false; }
                if (hwid != hwidPropio) { motivo = "respuesta de otro PC"; return false; }
                if (bot != botPropio) { motivo = "respuesta de otro bot"; return false; }
                // Example: with a tolerance of 600, a ts 700 s away from now is rejected.
                if (Math.Abs(ahoraEpoch - ts) > toleranciaSeg) { motivo = "marca de tiempo fuera de rango (pon en hora el PC)"; return false; }
                // lotes must be a non-negative integer, or the whole answer is rejected.
                if (!int.TryParse(lot, out lotes) || lotes < 0) { motivo = "sin techo de contratos"; return false; }
                return true;
            }
            catch (Exception ex) { motivo = "error verificando: " + ex.Message; return false; }
        }
    }
}
