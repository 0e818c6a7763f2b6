/*
 * Loads the game files embedded in the executable into memory, adding a keep-alive script to
 * index.html, then binds a loopback port and serves those files from a minimal HTTP/1.1 server on
 * a background thread. Before binding, it probes each candidate port for its own marker, so a
 * second launch only opens another window onto the instance already running. The main thread then
 * opens an app window in Edge or Chrome, or else the default browser, and polls the heartbeat time
 * that request handlers on pool threads record. When it judges the window closed, it stops the
 * listener. Every step is logged to a text file in the local application data folder, with writes
 * serialized by a lock.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Lanzador {
    const string TITULO = "La Noche Eterna";
    const string MARCA = "la-noche-eterna";
    const int PUERTO_PREFERIDO = 47040;
    // Latido del navegador: le dice "sigo abierto". Es lo que permite cerrar el
    // proceso cuando el jugador se va de verdad.
    const string LATIDO = "<script>(function(){function l(){fetch('/__vivo',{cache:'no-store'}).catch(function(){});}l();setInterval(l,2000);})();</script>";
    static readonly string CARPETA = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaNocheEterna");
    /// <summary>
    /// Keyed by path relative to the "juego/" prefix and case-insensitive, so "/Index.HTML" finds
    /// the same entry; filled once by CargarRecursos before the server thread starts, and only read
    /// afterwards.
    /// </summary>
    static readonly Dictionary<string, byte[]> archivos = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys include the leading dot, matching what Path.GetExtension returns; any extension not
    /// listed is served as application/octet-stream.
    /// </summary>
    static readonly Dictionary<string, string> tipos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        {".html","text/html; charset=utf-8"}, {".js","text/javascript; charset=utf-8"}, {".css","text/css; charset=utf-8"},
        {".woff2","font/woff2"}, {".png","image/png"}, {".ico","image/x-icon"}, {".json","application/json"}, {".svg","image/svg+xml"}
    };
    /// <summary>
    /// UTC ticks of the most recent /__vivo request; 0 means no heartbeat has arrived yet, which
    /// Esperar reads as the page still loading. Pool threads write it and the main thread reads it,
    /// so every access goes through Interlocked to keep the 64-bit value whole.
    /// </summary>
    static long ultimoLatido = 0;
    /// <summary>
    /// Serializes log writes coming from the main, accept and pool threads.
    /// </summary>
    static readonly object cerrojo = new object();

    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        // Any startup exception, including a failure to bind any port, ends in this message box
        // pointing at the log; Registro swallows its own errors, so logging inside the catch
        // cannot throw again.
        try {
            Directory.CreateDirectory(CARPETA);
            Registro("---- Inicio " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " · versión 0.2.0");
            Arrancar();
        } catch (Exception e) {
            Registro("ERROR: " + e);
            MessageBox.Show("No se ha podido arrancar La Noche Eterna.\n\n" + e.Message + "\n\nEnvíanos el archivo:\n" + Path.Combine(CARPETA, "registro.txt"),
                TITULO, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static void Arrancar() {
        CargarRecursos();
        int yaAbierto;
        TcpListener servidor = ElegirPuerto(out yaAbierto);
        // A null listener with a nonzero port means another instance answered the marker there;
        // that process keeps serving, so this one opens a window onto it and exits without
        // waiting.
        if (servidor == null && yaAbierto > 0) {
            Registro("El juego ya estaba abierto en el puerto " + yaAbierto + ". Abro otra ventana.");
            AbrirVentana("http://127.0.0.1:" + yaAbierto + "/");
            return;
        }
        if (servidor == null) throw new Exception("No hay ningún puerto local libre para el juego.");

        // The port is read back from the listener because the last fallback binds port 0 and the
        // OS picks the real number.
        int puerto = ((IPEndPoint)servidor.LocalEndpoint).Port;
        string url = "http://127.0.0.1:" + puerto + "/";
        Registro("Servidor escuchando en " + url);
        // Background thread, so a blocked AcceptTcpClient cannot keep the process alive once Main
        // returns.
        var hilo = new Thread(() => Servir(servidor)) { IsBackground = true };
        hilo.Start();

        bool conNavegadorPropio = AbrirVentana(url);
        Registro(conNavegadorPropio ? "Ventana del juego abierta." : "Sin Edge ni Chrome: abierto en el navegador por defecto.");
        // Esperar blocks here; Stop then makes AcceptTcpClient throw, which ends the Servir loop.
        Esperar(conNavegadorPropio);
        servidor.Stop();
        Registro("Fin.");
    }

    // Primero el puerto guardado, luego el preferido y los 9 siguientes, luego
    // unos de reserva y, si no, uno libre cualquiera. Si en uno ya responde el
    // juego, no se arranca otro servidor.
    static TcpListener ElegirPuerto(out int yaAbierto) {
        yaAbierto = 0;
        string fichero = Path.Combine(CARPETA, "puerto.txt");
        var candidatos = new List<int>();
        int guardado;
        if (File.Exists(fichero) && int.TryParse(File.ReadAllText(fichero).Trim(), out guardado)) candidatos.Add(guardado);
        candidatos.Add(PUERTO_PREFERIDO);
        for (int i = 1; i <= 9; i++) candidatos.Add(PUERTO_PREFERIDO + i);
        candidatos.AddRange(new int[] { 38040, 28040, 18040, 8040 });

        foreach (int porProbar in candidatos) {
            // The probe comes before the bind, which tells "our game is already here" apart from
            // "another program holds this port".
            if (EsNuestro(porProbar)) { yaAbierto = porProbar; return null; }
            try {
                var l = new TcpListener(IPAddress.Loopback, porProbar);
                l.Start();
                // The port is saved only after Start succeeds.
                File.WriteAllText(fichero, porProbar.ToString());
                return l;
            } catch (SocketException e) {
                Registro("Puerto " + porProbar + " no disponible: " + e.SocketErrorCode);
            }
        }
        // Port 0 asks the OS for any free port; if this Start also fails, the exception reaches
        // Main.
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        File.WriteAllText(fichero, ((IPEndPoint)libre.LocalEndpoint).Port.ToString());
        return libre;
    }

    /// <summary>
    /// Sends GET /__lanoche and compares the trimmed body to MARCA; Proxy = null keeps the loopback
    /// request off any system proxy, and any error, timeout or non-2xx status counts as false.
    /// </summary>
    static bool EsNuestro(int puerto) {
        try {
            var peticion = WebRequest.Create("http://127.0.0.1:" + puerto + "/__lanoche");
            peticion.Timeout = 700;
            peticion.Proxy = null;
            using (var respuesta = peticion.GetResponse())
            using (var lector = new StreamReader(respuesta.GetResponseStream()))
                return lector.ReadToEnd().Trim() == MARCA;
        } catch { return false; }
    }

    // El juego sigue abierto mientras llegan latidos. Con el navegador propio se
    // cierra cuando el latido lleva más de 8 s callado y el perfil ya no está
    // bloqueado; en cualquier caso, a los 150 s sin latido. Si la página no
    // llega a cargar en 2 minutos, también se cierra.
    static void Esperar(bool conNavegadorPropio) {
        var tope = Stopwatch.StartNew();
        while (true) {
            Thread.Sleep(1000);
            // With heartbeats every 2 s, 8 s of silence means several missed beats. The 120 s
            // page-load limit applies only while no heartbeat has ever arrived. Without its own
            // browser there is no profile to check, so only the 150 s rule ends the wait.
            long ultimo = Interlocked.Read(ref ultimoLatido);
            if (ultimo == 0) {
                if (tope.Elapsed.TotalSeconds > 120) { Registro("La página no llegó a cargar en 2 minutos."); return; }
                continue;
            }
            double espera = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - ultimo).TotalSeconds;
            // Both conditions must hold: while the profile lock is still held, a silent heartbeat
            // alone waits until the 150 s limit.
            if (conNavegadorPropio && espera > 8 && !PerfilEnUso()) return;
            if (espera > 150) break;
        }
    }

    /// <summary>
    /// The same folder is passed as --user-data-dir and checked for its lockfile, so both must keep
    /// using this path.
    /// </summary>
    static string Perfil() { return Path.Combine(CARPETA, "perfil"); }

    // Mientras el navegador vive, el lockfile del perfil no se puede abrir en
    // exclusiva (share 0). Un error que no sea de E/S se toma como perfil libre.
    static bool PerfilEnUso() {
        string marca = Path.Combine(Perfil(), "lockfile");
        // No lockfile counts as a free profile.
        if (!File.Exists(marca)) return false;
        try {
            using (File.Open(marca, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            return false;
        } catch (IOException) {
            return true;
        } catch { return false; }
    }

    // --- archivos del juego dentro del exe ---
    // Cada recurso con prefijo "juego/" se guarda con su ruta relativa (p. ej. "src/es.js").
    static void CargarRecursos() {
        Assembly a = Assembly.GetExecutingAssembly();
        foreach (string nombre in a.GetManifestResourceNames()) {
            if (!nombre.StartsWith("juego/")) continue;
            using (Stream s = a.GetManifestResourceStream(nombre))
            using (var ms = new MemoryStream()) {
                s.CopyTo(ms);
                // Names that differ only in case collapse into one key, and the later resource
                // overwrites the earlier one.
                archivos[nombre.Substring("juego/".Length)] = ms.ToArray();
            }
        }
        // El latido entra en la página que se sirve, no en el fuente de index.html.
        byte[] idx;
        if (archivos.TryGetValue("index.html", out idx)) {
            string texto = Encoding.UTF8.GetString(idx);
            // LastIndexOf puts the script just before the final tag: "<p>x</p></body></html>"
            // becomes "<p>x</p><script>…</script></body></html>"; with no </body>, it is appended
            // at the end.
            int cierre = texto.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            archivos["index.html"] = Encoding.UTF8.GetBytes(cierre < 0 ? texto + LATIDO : texto.Insert(cierre, LATIDO));
        }
        Registro(archivos.Count + " archivos del juego cargados.");
    }

    // --- servidor HTTP mínimo ---
    static void Servir(TcpListener servidor) {
        while (true) {
            TcpClient cliente;
            // Stop makes this throw, which is how the loop ends; each connection then goes to a
            // pool thread, so a keep-alive connection does not hold up accepting others.
            try { cliente = servidor.AcceptTcpClient(); }
            catch { break; }
            ThreadPool.QueueUserWorkItem(_ => Atender(cliente));
        }
    }

    static void Atender(TcpClient cliente) {
        try {
            using (cliente)
            using (NetworkStream red = cliente.GetStream()) {
                // An idle keep-alive connection makes ReadByte throw after 10 s; the outer catch
                // ends the handler and the using blocks close the socket.
                red.ReadTimeout = 10000;
                while (true) {
                    string cabecera = LeerCabecera(red);
                    if (cabecera == null) return;      // el navegador cerró la conexión
                    string[] linea = cabecera.Split('\n')[0].Trim().Split(' ');
                    if (linea.Length < 2) return;
                    // "GET /src/es.js?v=2 HTTP/1.1" gives method "GET" and, after cutting at ? or
                    // # and removing the leading slash, "src/es.js"; unescaping comes after the
                    // cut, so an encoded %3F stays part of the path.
                    string ruta = Uri.UnescapeDataString(linea[1].Split('?', '#')[0]).TrimStart('/');
                    if (ruta == "") ruta = "index.html";

                    string estado = "200 OK";
                    string tipo = "text/plain; charset=utf-8";
                    byte[] cuerpo;
                    // The heartbeat and the marker are answered for any method, before the method
                    // check.
                    if (ruta == "__vivo") {
                        Interlocked.Exchange(ref ultimoLatido, DateTime.UtcNow.Ticks);
                        estado = "204 No Content";
                        cuerpo = new byte[0];
                    } else if (ruta == "__lanoche") {
                        cuerpo = Encoding.ASCII.GetBytes(MARCA);
                    } else if (linea[0] != "GET" && linea[0] != "HEAD") {
                        estado = "405 Method Not Allowed"; cuerpo = new byte[0];
                    } else if (!archivos.TryGetValue(ruta, out cuerpo)) {
                        estado = "404 Not Found"; cuerpo = Encoding.UTF8.GetBytes("No encontrado");
                    } else if (!tipos.TryGetValue(Path.GetExtension(ruta), out tipo)) {
                        tipo = "application/octet-stream";
                    }

                    // Content-Length is the full body length even for HEAD, whose body is left out
                    // below, as HTTP defines.
                    string respuesta = "HTTP/1.1 " + estado + "\r\nContent-Type: " + tipo +
                        "\r\nContent-Length: " + cuerpo.Length + "\r\nCache-Control: no-cache\r\nConnection: keep-alive\r\n\r\n";
                    byte[] cabeza = Encoding.ASCII.GetBytes(respuesta);
                    red.Write(cabeza, 0, cabeza.Length);
                    if (linea[0] != "HEAD" && cuerpo.Length > 0) red.Write(cuerpo, 0, cuerpo.Length);
                }
            }
        } catch { }
    }

    // Lee hasta el fin de las cabeceras (línea vacía). Evita usar StreamReader,
    // que se comería bytes del cuerpo de las peticiones.
    static string LeerCabecera(NetworkStream red) {
        var sb = new StringBuilder();
        int b, seguidos = 0;
        // seguidos counts consecutive CR/LF bytes, so "\r\n\r\n" (4) ends the headers. Each byte
        // maps to one char. Past 16384 chars the partial header is returned, and a close before
        // the end gives null even if bytes were read.
        while ((b = red.ReadByte()) != -1) {
            sb.Append((char)b);
            seguidos = (b == '\r' || b == '\n') ? seguidos + 1 : 0;
            if (seguidos >= 4 || sb.Length > 16384) return sb.ToString();
        }
        return null;
    }

    // --- ventana ---
    static bool AbrirVentana(string url) {
        string navegador = BuscarNavegador();
        if (navegador != null) {
            Directory.CreateDirectory(Perfil());
            // --user-data-dir NO es opcional: sin él, si ya hay Edge o Chrome abierto
            // este comando "abre" una ventana y se rinde, y la ventana del juego
            // no aparece nunca. Con perfil propio siempre abre una ventana nueva.
            // El resto son banderas de FORMA, no de función: "no-first-run" y
            // "no-default-browser-check" amortiguan la hoja de bienvenida de
            // Chromium; "disable-features=Translate" quita la franja de
            // "¿Quieres traducir esta página?" que encoge el área útil cuando el
            // navegador está en otro idioma; "autoplay" deja que la música
            // arranque sola.
            var args = "--app=" + url +
                       " --user-data-dir=\"" + Perfil() + "\"" +
                       " --window-size=1280,760" +
                       " --no-first-run --no-default-browser-check" +
                       " --disable-features=Translate" +
                       " --autoplay-policy=no-user-gesture-required";
            try {
                // Returns true once the process starts, whether or not a window appears, so
                // Esperar then relies on the profile lockfile.
                Process.Start(new ProcessStartInfo(navegador, args) { UseShellExecute = false });
                Registro("Navegador: " + navegador);
                return true;
            } catch (Exception e) { Registro("No se pudo abrir " + navegador + ": " + e.Message); }
        }
        // 2ª opción: el navegador por defecto en una pestaña
        try { Process.Start(url); } catch (Exception e) { Registro("Tampoco el navegador por defecto: " + e.Message); }
        return false;
    }

    // Edge o Chrome: primero por App Paths del registro, luego en las rutas de
    // instalación habituales.
    static string BuscarNavegador() {
        // Edge is preferred over Chrome, and for each one HKLM is checked before HKCU.
        foreach (string exe in new[] { "msedge.exe", "chrome.exe" }) {
            foreach (RegistryKey raiz in new[] { Registry.LocalMachine, Registry.CurrentUser }) {
                try {
                    using (RegistryKey clave = raiz.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe)) {
                        // The App Paths key's default value holds the executable path, which may
                        // be quoted, so quotes are trimmed before the existence check.
                        string ruta = clave == null ? null : clave.GetValue("") as string;
                        if (!string.IsNullOrEmpty(ruta) && File.Exists(ruta.Trim('"'))) return ruta.Trim('"');
                    }
                } catch { }
            }
        }
        string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] posibles = {
            Path.Combine(x86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf,  @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf,  @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(x86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe")
        };
        // The first existing file wins, so installed Edge again takes priority over Chrome.
        foreach (string p in posibles) if (File.Exists(p)) return p;
        return null;
    }

    /// <summary>
    /// Each call opens, appends and closes the file, so lines written before a crash are already on
    /// disk.
    /// </summary>
    static void Registro(string linea) {
        try {
            lock (cerrojo) {
                string ruta = Path.Combine(CARPETA, "registro.txt");
                // El registro no debe crecer sin freno: se borra al pasar de ~200 KB.
                if (File.Exists(ruta) && new FileInfo(ruta).Length > 200000) File.Delete(ruta);
                File.AppendAllText(ruta, DateTime.Now.ToString("HH:mm:ss") + "  " + linea + Environment.NewLine);
            }
        } catch { /* el registro es opcional: nunca debe tumbar el juego */ }
    }
}
