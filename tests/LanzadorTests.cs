/*
 * Integration tests that start the built launcher under mono, each run in a new temporary HOME,
 * and check it through its log file, the stdout of its child processes and raw HTTP requests to
 * its local server. Partida owns one run: its constructor creates the data folder and can first
 * register the browser stub, Arrancar starts the clock and the exe, and Dispose kills and waits
 * for every process it started before deleting HOME. The log helpers poll every 100 ms and give up
 * after 30 seconds. A few tests instead call private members of Lanzador by reflection inside the
 * test process.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

// Una partida: el exe construido, arrancado como lo arranca un usuario (mono, bajo el Xvfb de las
// pruebas), en un HOME temporal nuevo, con el sustituto del navegador registrado o sin él.
sealed class Partida : IDisposable {
    /// <summary>
    /// Four levels up from the test binaries; the stub and src/Lanzador.cs are found from here.
    /// </summary>
    public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each run gets its own HOME.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "lanoche-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The tests read registro.txt and puerto.txt from this folder.
    /// </summary>
    public string Carpeta { get { return Path.Combine(Home, ".local", "share", "LaNocheEterna"); } }
    /// <summary>
    /// Shared by every process started, the stub included; OutputDataReceived fires on pool
    /// threads, so all access locks on it.
    /// </summary>
    public readonly StringBuilder Salida = new StringBuilder();
    public readonly Stopwatch Reloj = new Stopwatch();
    public Process Proceso;
    /// <summary>
    /// Kept so that Dispose can reach the stub and any second launch, not only Proceso.
    /// </summary>
    readonly List<Process> procesos = new List<Process>();

    public Partida(bool navegador = true) {
        Directory.CreateDirectory(Carpeta);
        // Waits for the registration to finish, so the stub is in place before the launcher looks
        // for a browser.
        if (navegador) Iniciar(Path.Combine(Raiz, "stubs", "navegador"), "--registrar").WaitForExit();
    }

    public Partida Arrancar(string exe = null) {
        Reloj.Start();
        Proceso = Lanzar(exe);
        return this;
    }

    public Process Lanzar(string exe = null) {
        // The path is quoted so a folder with spaces stays one argument.
        return Iniciar("mono", "\"" + (exe ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaNocheEterna.exe")) + "\"");
    }

    Process Iniciar(string programa, string argumentos) {
        var inicio = new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardOutput = true };
        inicio.EnvironmentVariables["HOME"] = Home;
        // The static constructor of LanzadorTests sets XDG_DATA_HOME in this process and children
        // inherit it; removing it keeps the child's data under Home/.local/share.
        inicio.EnvironmentVariables.Remove("XDG_DATA_HOME");
        inicio.EnvironmentVariables["NAVEGADOR_SEGUNDOS"] = "2";
        var p = Process.Start(inicio);
        // The handler is attached before BeginOutputReadLine so no line is lost; at end of stream
        // e.Data is null and only a newline is appended.
        p.OutputDataReceived += (s, e) => { lock (Salida) Salida.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        procesos.Add(p);
        return p;
    }

    public string Registro {
        // An empty string until the file exists, so the polled Contains checks just return false.
        get { string ruta = Path.Combine(Carpeta, "registro.txt"); return File.Exists(ruta) ? File.ReadAllText(ruta) : ""; }
    }

    public void Esperar(Func<bool> condicion, string que) {
        // After 30 s the timeout message carries the whole log to show how far the launcher got.
        for (var reloj = Stopwatch.StartNew(); !condicion(); Thread.Sleep(100))
            if (reloj.Elapsed.TotalSeconds > 30) throw new TimeoutException("No llegó: " + que + "\n" + Registro);
    }

    public void EsperarRegistro(string texto) { Esperar(() => Registro.Contains(texto), texto); }

    public int Puerto {
        get {
            EsperarRegistro("Servidor escuchando en ");
            return int.Parse(Regex.Match(Registro, @"Servidor escuchando en http://127\.0\.0\.1:(\d+)/").Groups[1].Value);
        }
    }

    // Cierra lo que siga abierto y espera también al sustituto, que comparte la salida.
    public void Dispose() {
        foreach (var p in procesos) {
            // Kill, then wait, so no process still holds files in HOME when it is deleted.
            if (!p.HasExited) p.Kill();
            p.WaitForExit();
        }
        Directory.Delete(Home, true);
    }
}

public class LanzadorTests {
    static readonly Type Lanzador;
    static readonly string Latido;

    // CARPETA se fija al tocar Lanzador por primera vez: antes, los datos locales van a una
    // carpeta temporal y no a los del usuario.
    static LanzadorTests() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "lanoche-pruebas"));
        // Passing true makes a missing type fail the static constructor, and with it every test in
        // the class.
        Lanzador = Type.GetType("Lanzador, LaNocheEterna", true);
        // GetRawConstantValue works only because LATIDO is a const field.
        Latido = (string)Lanzador.GetField("LATIDO", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
    }

    static NetworkStream Conectar(int puerto) {
        var red = new TcpClient("127.0.0.1", puerto).GetStream();
        // After 5 s of silence a read throws instead of hanging the test.
        red.ReadTimeout = 5000;
        return red;
    }

    // Una petición por una conexión abierta; devuelve la respuesta entera (HEAD, sin cuerpo).
    static string Pedir(NetworkStream red, string metodo, string ruta) {
        // No Connection header, so HTTP/1.1 keep-alive lets several requests share one stream.
        var pedido = Encoding.ASCII.GetBytes(metodo + " " + ruta + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
        red.Write(pedido, 0, pedido.Length);
        var lector = new BinaryReader(red);
        var texto = new StringBuilder();
        while (!texto.ToString().EndsWith("\r\n\r\n")) texto.Append((char)lector.ReadByte());
        // A response without Content-Length leaves an empty group and int.Parse throws.
        int largo = int.Parse(Regex.Match(texto.ToString(), @"Content-Length: (\d+)").Groups[1].Value);
        // For HEAD the header still carries the full length, but nothing is read; reading it would
        // eat the next response.
        return texto + Encoding.UTF8.GetString(lector.ReadBytes(metodo == "HEAD" ? 0 : largo));
    }

    static string Pedir(int puerto, string ruta) {
        // One GET on its own connection, closed afterwards.
        using (var red = Conectar(puerto)) return Pedir(red, "GET", ruta);
    }

    [Fact]
    public void Arranca_abre_la_ventana_y_termina_cuando_calla_el_latido() {
        using (var p = new Partida().Arrancar()) {
            // The log is the failure message if the launcher does not exit within 60 s.
            Assert.True(p.Proceso.WaitForExit(60000), p.Registro);
            Assert.Equal(0, p.Proceso.ExitCode);
            Assert.Matches(@"(?s)---- Inicio .* · versión 0\.2\.0.*1 archivos del juego cargados\..*Servidor escuchando en http://127\.0\.0\.1:\d+/" +
                @".*Ventana del juego abierta\..*Fin\.", p.Registro);
            // El último latido llega después de arrancar, y luego más de 8 s de silencio.
            Assert.InRange(p.Reloj.Elapsed.TotalSeconds, 8, 60);
        }
    }

    [Fact]
    public void Sirve_los_archivos_por_http() {
        using (var p = new Partida(false).Arrancar())
        using (var red = Conectar(p.Puerto)) {
            string pagina = Pedir(red, "GET", "/");
            Assert.StartsWith("HTTP/1.1 200 OK", pagina);
            Assert.Contains("Content-Type: text/html; charset=utf-8", pagina);
            Assert.Contains("<title>La Noche Eterna</title>", pagina);
            // HEAD: la longitud entera y ningún cuerpo, o la siguiente respuesta saldría torcida.
            string cabeza = Pedir(red, "HEAD", "/");
            // The HEAD must announce the same Content-Length as the GET.
            Assert.Contains(Regex.Match(pagina, @"Content-Length: \d+").Value, cabeza);
            // Path case, the query string and the fragment are expected not to matter.
            Assert.StartsWith("HTTP/1.1 200 OK", Pedir(red, "GET", "/INDEX.HTML?v=2#arriba"));
            // "%2E" decodes to "." and finds index.html; "%3F" decodes to a literal "?" inside the
            // name, so 404.
            Assert.StartsWith("HTTP/1.1 200 OK", Pedir(red, "GET", "/index%2Ehtml"));
            string falta = Pedir(red, "GET", "/index.html%3Fv=2");
            Assert.StartsWith("HTTP/1.1 404 Not Found", falta);
            Assert.EndsWith("\r\n\r\nNo encontrado", falta);
            Assert.StartsWith("HTTP/1.1 405 Method Not Allowed", Pedir(red, "POST", "/"));
            // The identification endpoint answers with the game's name as the body.
            Assert.EndsWith("\r\n\r\nla-noche-eterna", Pedir(red, "POST", "/__lanoche"));
            Assert.StartsWith("HTTP/1.1 204 No Content", Pedir(red, "POST", "/__vivo"));

            // Una cabecera cortada no recibe respuesta: se cierra la conexión.
            using (var corta = new TcpClient("127.0.0.1", p.Puerto)) {
                var medio = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHo");
                corta.GetStream().Write(medio, 0, medio.Length);
                // Closing the send half gives the server end of stream mid-header; ReadByte
                // returning -1 means it closed without answering.
                corta.Client.Shutdown(SocketShutdown.Send);
                corta.GetStream().ReadTimeout = 5000;
                Assert.Equal(-1, corta.GetStream().ReadByte());
            }
        }
    }

    [Fact]
    public void La_pagina_lleva_el_latido_justo_antes_de_body() {
        using (var p = new Partida(false).Arrancar()) {
            Assert.EndsWith("<h1>La Noche Eterna</h1>\n" + Latido + "</body></html>\n", Pedir(p.Puerto, "/"));
        }
    }

    // Otro exe del mismo fuente, con una página sin </body> y un archivo de extensión desconocida.
    [Fact]
    public void Sin_body_el_latido_va_al_final_y_lo_desconocido_es_octet_stream() {
        using (var p = new Partida(false)) {
            string pagina = Path.Combine(p.Home, "index.html"), datos = Path.Combine(p.Home, "datos.xyz");
            File.WriteAllText(pagina, "<p>x</p>");
            File.WriteAllText(datos, "x");
            // The two files are embedded under the resource names juego/index.html and
            // juego/datos.xyz.
            var opciones = new CompilerParameters(new[] { "System.dll", "System.Windows.Forms.dll" }, Path.Combine(p.Home, "Variante.exe")) {
                GenerateExecutable = true,
                CompilerOptions = "-resource:\"" + pagina + "\",juego/index.html -resource:\"" + datos + "\",juego/datos.xyz"
            };
            // Compiled from the same source as the real exe.
            var resultado = new CSharpCodeProvider().CompileAssemblyFromFile(opciones, Path.Combine(Partida.Raiz, "src", "Lanzador.cs"));
            Assert.False(resultado.Errors.HasErrors);

            p.Arrancar(opciones.OutputAssembly);
            // With no </body>, the heartbeat is expected right after the page content.
            Assert.EndsWith("\r\n\r\n<p>x</p>" + Latido, Pedir(p.Puerto, "/"));
            Assert.Contains("Content-Type: application/octet-stream", Pedir(p.Puerto, "/datos.xyz"));
        }
    }

    [Fact]
    public void Prueba_antes_el_puerto_guardado_y_salta_el_ocupado() {
        // Holds 47045 on loopback so the launcher cannot bind it.
        var ocupado = new TcpListener(IPAddress.Loopback, 47045);
        ocupado.Start();
        try {
            using (var p = new Partida(false)) {
                string fichero = Path.Combine(p.Carpeta, "puerto.txt");
                // The saved port points at the occupied one, so it is tried first.
                File.WriteAllText(fichero, "47045");
                int puerto = p.Arrancar().Puerto;
                Assert.Contains("Puerto 47045 no disponible: AddressAlreadyInUse", p.Registro);
                // The fallback is expected among 47040–47044 and written back to puerto.txt.
                Assert.InRange(puerto, 47040, 47044);
                Assert.Equal(puerto.ToString(), File.ReadAllText(fichero));
            }
        } finally { ocupado.Stop(); }
    }

    [Fact]
    public void Un_segundo_arranque_abre_otra_ventana_sobre_el_juego_y_sale() {
        using (var p = new Partida().Arrancar()) {
            int puerto = p.Puerto;
            p.EsperarRegistro("Ventana del juego abierta.");
            var segundo = p.Lanzar();
            // The second launch must finish within 15 s while the first keeps running.
            Assert.True(segundo.WaitForExit(15000));
            Assert.Contains("El juego ya estaba abierto en el puerto " + puerto + ". Abro otra ventana.", p.Registro);
            // One "Navegador: " line per launch.
            Assert.Equal(2, Regex.Matches(p.Registro, "Navegador: ").Count);
            Assert.False(p.Proceso.HasExited);
        }
    }

    [Fact]
    public void Abre_el_juego_en_el_navegador_registrado() {
        using (var p = new Partida().Arrancar()) {
            p.EsperarRegistro("Ventana del juego abierta.");
            Assert.Contains("Navegador: " + Path.Combine(Partida.Raiz, "stubs", "navegador"), p.Registro);
            string linea = "navegador: La Noche Eterna — http://127.0.0.1:" + p.Puerto + "/";
            // The stub prints this line on its own stdout, which Partida collects.
            p.Esperar(() => { lock (p.Salida) return p.Salida.ToString().Contains(linea); }, linea);
            Assert.True(Directory.Exists(Path.Combine(p.Carpeta, "perfil")));
        }
    }

    [Fact]
    public void Sin_navegador_propio_termina_a_los_dos_minutos_si_la_pagina_no_carga() {
        using (var p = new Partida(false).Arrancar()) {
            // Without the stub the launcher waits two minutes for the page, so 180 s allows for
            // that wait.
            Assert.True(p.Proceso.WaitForExit(180000));
            Assert.Equal(0, p.Proceso.ExitCode);
            Assert.Matches(@"(?s)Tampoco el navegador por defecto: .*Sin Edge ni Chrome: abierto en el navegador por defecto\." +
                @".*La página no llegó a cargar en 2 minutos\..*Fin\.", p.Registro);
            Assert.InRange(p.Reloj.Elapsed.TotalSeconds, 120, 180);
        }
    }

    [Fact]
    public void El_perfil_sigue_en_uso_mientras_el_lockfile_esta_abierto() {
        // Calls private static parameterless methods in this process, so the profile path follows
        // the XDG_DATA_HOME set in the static constructor.
        Func<string, object> llamar = metodo => Lanzador.GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        string perfil = (string)llamar("Perfil");
        Directory.CreateDirectory(perfil);
        string marca = Path.Combine(perfil, "lockfile");
        // Clears a lockfile left by an earlier run.
        File.Delete(marca);
        Assert.False((bool)llamar("PerfilEnUso"));
        // FileShare.None opens the lockfile exclusively, as a running browser would.
        using (File.Open(marca, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            Assert.True((bool)llamar("PerfilEnUso"));
        // Once the handle is closed the profile is free again.
        Assert.False((bool)llamar("PerfilEnUso"));
    }

    [Fact]
    public void El_registro_vuelve_a_empezar_al_pasar_de_200_KB() {
        using (var p = new Partida(false)) {
            // 210000 characters exceeds 200 KB (204800 bytes), so the log is expected to restart.
            File.WriteAllText(Path.Combine(p.Carpeta, "registro.txt"), new string('x', 210000));
            p.Arrancar().EsperarRegistro("Servidor escuchando en ");
            Assert.Matches(@"^\d\d:\d\d:\d\d  ---- Inicio ", p.Registro);
            // Only the new start's lines remain, well under 10000 characters.
            Assert.InRange(p.Registro.Length, 1, 10000);
        }
    }

    [Fact]
    public void Un_fallo_al_arrancar_se_registra_y_el_aviso_espera() {
        using (var p = new Partida(false)) {
            // A directory named puerto.txt makes reading the saved port fail.
            Directory.CreateDirectory(Path.Combine(p.Carpeta, "puerto.txt"));
            p.Arrancar().EsperarRegistro("ERROR: ");
            // Two seconds on, the process is expected to be still waiting on the notice rather
            // than exited.
            Thread.Sleep(2000);
            Assert.False(p.Proceso.HasExited);
        }
    }
}
