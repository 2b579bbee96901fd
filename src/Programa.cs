/*
 * Starts a local engine process, keeps an icon in the notification area and shows the engine's
 * page in a separate browser window with a profile of its own. Main allows one launcher per
 * session through a named mutex, then calls Arrancar, CrearIcono and VigilarVentana in that order,
 * and waits in Application.Run. All the methods share static state: the engine process, its port,
 * the icon, the log writer and the saliendo flag that background threads check. Quitting from the
 * icon, or the engine exiting by itself, ends the message loop, and Apagar stops the engine,
 * closes the browser window and closes the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AvisaX
{
    // Lanzador de AvisaX: un .exe sencillo de abrir.
    // Arranca el motor (servidor HTTP) en un puerto libre, lo deja en la bandeja
    // del reloj y abre la misma página que se usa en el navegador, en una
    // ventana aparte (modo aplicación de Edge o Chrome, que ya vienen con Windows).
    public static class Programa
    {
        const string Titulo = "AvisaX";
        /// <summary>
        /// Text that the body of /api/estado must contain before a server on one of the scanned
        /// ports counts as the engine, so any other local server on those ports is ignored.
        /// </summary>
        const string Marca = "avisax-motor";   // para reconocer la identidad del motor
        /// <summary>
        /// Header that Pedir adds to every POST, which is how the engine receives the shutdown
        /// request from the launcher.
        /// </summary>
        const string Cabecera = "X-AvisaX";
        /// <summary>
        /// PuertoDesde and PuertoHasta form an inclusive range of eleven ports (8810 to 8820), used
        /// both to pick a port and to look for an engine already running.
        /// </summary>
        const int PuertoDesde = 8810;
        const int PuertoHasta = 8820;

        /// <summary>
        /// Folder of the executable, set at the start of Main; the engine, Python and icon paths
        /// are all built from it.
        /// </summary>
        static string raiz;
        static readonly string local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AvisaX");
        // Un perfil de navegador propio: si es el único del navegador, nada del
        // usuario se abre con la ventana de AvisaX.
        static readonly string perfil = Path.Combine(local, "ventana");
        /// <summary>
        /// The engine process started by Arrancar; it stays null if startup fails before or in
        /// Start, so Apagar checks for null.
        /// </summary>
        static Process motor;
        /// <summary>
        /// Port chosen by PuertoLibre and passed to the engine; every later request and window URL
        /// uses it.
        /// </summary>
        static int puerto;
        static NotifyIcon icono;
        /// <summary>
        /// Log writer opened in Arrancar; before that it is null and Escribir writes nothing.
        /// </summary>
        static StreamWriter registro;
        /// <summary>
        /// Lock for Escribir, because engine output arrives on thread-pool threads while the UI
        /// thread also writes to the log.
        /// </summary>
        static readonly object cerrojo = new object();
        /// <summary>
        /// Set only by Apagar; it is volatile because the engine-exit watcher and the window
        /// watcher read it from their own threads.
        /// </summary>
        static volatile bool saliendo;
        /// <summary>
        /// Hidden control created on the UI thread, so background threads can post work to that
        /// thread with BeginInvoke.
        /// </summary>
        static Control hiloUi;

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr h, int orden);
        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr h);

        // Factor de escala de pantalla (1, 1.25, 1.5, 2…). Windows escala las
        // ventanas, no las medidas de la página: sin este factor el tamaño y
        // la posición de la ventana se calculan como si la pantalla fuese la
        // escala 100 %, y la ventana no cabe en pantallas con escala.
        public static float Escala()
        {
            // Example: at 120 DPI this returns 120 / 96 = 1.25, and at 144 DPI it returns 1.5. If
            // the screen cannot be read it returns 1, so sizes are treated as 100 % scale.
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    return g.DpiX / 96f;
                }
            }
            catch
            {
                return 1f;
            }
        }

        /// <summary>
        /// Entry point. The named mutex is held for the whole run, including Application.Run, so
        /// any launch during that time finds the mutex taken.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Pantalla nítida en pantallas de alta resolución.
            try
            {
                // Any failure of this call is ignored; the launcher then runs without DPI
                // awareness.
                SetProcessDPIAware();
            }
            catch
            {
            }

            raiz = AppDomain.CurrentDomain.BaseDirectory;
            bool segundoPlano = false;
            foreach (string a in args)
            {
                // Leading and trailing slashes and hyphens are trimmed and case is ignored, so
                // "/segundoplano", "--segundoplano" and "-SegundoPlano" all select background
                // mode.
                if (a.Trim(new char[] { '/', '-' }).Equals("segundoplano", StringComparison.OrdinalIgnoreCase))
                {
                    segundoPlano = true;                          // lanzado desde Windows al entrar
                }
            }

            bool nuevo;
            // The "Local\" prefix limits the mutex to the current session; nuevo is false when
            // another launcher in the session already owns it.
            using (Mutex lanzador = new Mutex(true, @"Local\AvisaX-Lanzador", out nuevo))
            {
                // A second launcher starts nothing. In normal mode it finds the running engine by
                // scanning the ports and raises or opens its window; in background mode it just
                // returns.
                if (!nuevo)
                {
                    if (!segundoPlano)                            // ¿segunda vez? pasa al frente
                    {
                        int p = BuscarMotor();
                        if (p > 0)
                        {
                            AbrirVentana(p);
                        }
                    }
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The local data folder must exist before Arrancar opens the log in it and before
                // AbrirVentana creates the profile under it.
                Directory.CreateDirectory(local);

                Inicio pantalla = null;
                try
                {
                    if (!segundoPlano)
                    {
                        // The start screen is shown and its events are pumped once, so it appears
                        // before the engine starts; Arrancar updates its status text while
                        // waiting.
                        pantalla = new Inicio(raiz);              // se ve al instante
                        pantalla.Show();
                        Application.DoEvents();
                    }
                    // Arrancar throws if the engine cannot start, and control goes to the catch
                    // below; the icon is only created after the engine answers.
                    Arrancar(pantalla);
                    CrearIcono();
                    if (!segundoPlano)
                    {
                        // El motor ya está listo; ahora se abre AvisaX. Si tarda, la
                        // carga de Edge sigue sola en primer plano y el aviso cambia
                        // de texto: así nunca se queda en "Abriendo…" sin más.
                        if (pantalla != null)
                        {
                            pantalla.Estado = "Abriendo la ventana…";
                        }
                        // The window opens on the port Arrancar just chose.
                        AbrirVentana(puerto);
                        Inicio aviso = pantalla;
                        new Thread(delegate()
                        {
                            // desde holds the start time of the loop. Visibility is polled every
                            // 300 ms for at most 45 s, and the status text changes once, after 4 s
                            // without a visible window.
                            DateTime desde = DateTime.Now;
                            bool cambiado = false;
                            while ((DateTime.Now - desde).TotalSeconds < 45 && !VentanaVisible())
                            {
                                if (!cambiado && (DateTime.Now - desde).TotalSeconds > 4)
                                {
                                    cambiado = true;
                                    try
                                    {
                                        // The start screen belongs to the UI thread, so this
                                        // thread only posts changes to it with BeginInvoke; an
                                        // error from a screen already closed is ignored.
                                        aviso.BeginInvoke((Action)(delegate()
                                            {
                                                aviso.Estado = "Preparando la ventana. La primera vez tarda un poco más…";
                                            }));
                                    }
                                    catch
                                    {
                                    }
                                }
                                Thread.Sleep(300);
                            }
                            Thread.Sleep(700);                    // que dé tiempo a ver ya la página
                            try
                            {
                                // The 700 ms pause leaves the loaded page in view before the start
                                // screen is closed and disposed, and this happens even when the 45
                                // s run out without a visible window.
                                aviso.BeginInvoke((Action)(delegate()
                                    {
                                        aviso.Close();
                                        aviso.Dispose();
                                    }));
                            }
                            catch
                            {
                            }
                        })
                        { IsBackground = true }.Start();
                        // With the reference cleared, the catch below does not close a start
                        // screen that this thread now handles.
                        pantalla = null;                          // lo cierra el hilo de arriba
                    }
                    // This must come after CrearIcono, because the watcher posts its balloon
                    // through hiloUi, which CrearIcono creates.
                    VigilarVentana();
                    // Application.Run with no form runs until Application.Exit is called, either
                    // from the icon's Salir item or by the engine-exit watcher.
                    Application.Run();                            // hasta que se salga del icono
                }
                catch (Exception e)
                {
                    if (pantalla != null)
                    {
                        pantalla.Close();
                    }
                    MessageBox.Show(e.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Apagar also runs when startup threw, so it has to handle a null or already
                    // exited engine.
                    Apagar();
                }
            }
        }

        // ---------------------------------------------------------------------
        // arranque del motor
        // ---------------------------------------------------------------------
        static void Arrancar(Inicio inicio)
        {
            // Starts the engine and waits until it answers. A log larger than 1 MiB (1048576
            // bytes) is deleted first, and a new one is then opened in append mode, so the log
            // never grows much past that size between starts.
            string log = Path.Combine(local, "lanzador.log");
            try
            {
                if (File.Exists(log) && new FileInfo(log).Length > 1048576)
                {
                    File.Delete(log);
                }
            }
            catch
            {
            }
            // AutoFlush writes every line at once, so the log is complete even if the process ends
            // abruptly.
            registro = new StreamWriter(log, true, new UTF8Encoding(false)) { AutoFlush = true };
            Escribir("---- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " arranque");

            // Si ya hay un motor de AvisaX corriendo, se le apaga para no
            // mezclar datos.
            int antiguo = BuscarMotor();
            if (antiguo > 0)
            {
                try
                {
                    // An engine from an earlier run is asked over HTTP to shut down, then given
                    // 1.5 s to free its port and files before the new one starts.
                    Pedir("http://127.0.0.1:" + antiguo + "/api/apagar", "POST", 2000);
                }
                catch
                {
                }
                Thread.Sleep(1500);
            }

            // ¿Hay ya un motor compilado (instalación normal)? Si no, se usa Python.
            string exe = Path.Combine(raiz, @"servidor\avisax-motor.exe");
            string argumentos;
            string previos;
            // The packaged engine executable takes no arguments. Without it, app\server.py is run
            // with a Python found by BuscarPython, and the script path is quoted because the
            // folder may contain spaces.
            if (File.Exists(exe))
            {
                argumentos = "";
            }
            else
            {
                string script = Path.Combine(raiz, @"app\server.py");
                if (!File.Exists(script))
                {
                    throw new Exception("No encuentro el motor de AvisaX (servidor\\avisax-motor.exe). Vuelve a instalar el programa.");
                }
                if (!BuscarPython(out exe, out previos))
                {
                    throw new Exception("No encuentro Python para ejecutar AvisaX. Vuelve a instalar el programa.");
                }
                // Example: with the py launcher, previos is "-3 ", so the arguments become -3
                // "<raiz>app\server.py"; the trailing space in previos keeps the two apart.
                argumentos = previos + "\"" + script + "\"";
            }

            if (inicio != null)
            {
                inicio.Estado = "Arrancando…";
            }
            // The free port reaches the engine only through the AVISAX_PUERTO variable; the other
            // variables are set for the engine and for Python's output encoding and bytecode
            // files.
            puerto = PuertoLibre();

            ProcessStartInfo arr = new ProcessStartInfo(exe, argumentos);
            arr.UseShellExecute = false;
            arr.CreateNoWindow = true;
            arr.WorkingDirectory = raiz;
            // Both engine output streams are redirected and read asynchronously, line by line,
            // into the launcher log, so engine errors end up in lanzador.log.
            arr.RedirectStandardOutput = true;
            arr.RedirectStandardError = true;
            arr.StandardOutputEncoding = Encoding.UTF8;
            arr.StandardErrorEncoding = Encoding.UTF8;
            arr.EnvironmentVariables["AVISAX_PUERTO"] = puerto.ToString();
            arr.EnvironmentVariables["AVISAX_SIN_NAVEGADOR"] = "1";
            arr.EnvironmentVariables["AVISAX_LANZADOR"] = "1";
            arr.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            arr.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";

            Process proceso = new Process();
            proceso.StartInfo = arr;
            proceso.OutputDataReceived += delegate(object s, DataReceivedEventArgs a)
            {
                if (a.Data != null) Escribir(a.Data);
            };
            proceso.ErrorDataReceived += delegate(object s, DataReceivedEventArgs a)
            {
                if (a.Data != null) Escribir(a.Data);
            };
            proceso.Start();
            motor = proceso;                    // solo un proceso ya arrancado es el motor
            // This is done right after Start, so the engine is inside the job before the launcher
            // can end.
            Trabajo.Asignar(motor);             // si AvisaX se cierra de golpe, Windows cierra el motor
            motor.BeginOutputReadLine();
            motor.BeginErrorReadLine();

            // Si el motor se cierra solo (error o actualización), AvisaX se cierra.
            new Thread(delegate()
            {
                try
                {
                    // Runs on its own thread. When the engine exits while saliendo is still false,
                    // Application.Exit ends the message loop and Main's finally block runs Apagar.
                    motor.WaitForExit();
                }
                catch
                {
                    return;
                }
                if (!saliendo)
                {
                    Escribir("El motor se ha cerrado; salgo.");
                    Application.Exit();
                }
            })
            { IsBackground = true }.Start();

            // Espera a que responda diciendo que es AvisaX.
            if (!EsperarMotor(puerto, 40))
            {
                // The log path is only suggested when the engine has already exited, because then
                // its output in the log explains the failure.
                throw new Exception("AvisaX no ha podido arrancar." +
                    (motor.HasExited ? "\n\nRevisa " + Path.Combine(local, "lanzador.log") : ""));
            }
        }

        // Python que se lanza para arrancar el motor: primero el que va dentro
        // del programa (instalación normal, sin instalar nada más); si no, el
        // que tenga el usuario. El motor pide Python 3.9 o más nuevo.
        static bool BuscarPython(out string exe, out string previos)
        {
            // A bundled python\python.exe wins without any version test. Otherwise the py launcher
            // and then python are each run with a script that exits 0 only on version 3.9 or
            // later.
            previos = "";
            exe = Path.Combine(raiz, @"python\python.exe");
            if (File.Exists(exe))
            {
                return true;
            }
            string[][] pruebas = new string[][]
            {
                new string[] { "py", "-3 " },
                new string[] { "python", "" },
            };
            foreach (string[] prueba in pruebas)
            {
                try
                {
                    using (Process c = Process.Start(new ProcessStartInfo(prueba[0],
                        prueba[1] + "-c \"import sys; sys.exit(0 if sys.version_info >= (3, 9) else 1)\"")
                    { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        // A candidate that has not exited within 8 s, or that exits with a code
                        // other than 0, is skipped; a program missing from the PATH throws, and
                        // that throw is ignored.
                        c.WaitForExit(8000);
                        if (c.HasExited && c.ExitCode == 0)
                        {
                            exe = prueba[0];
                            previos = prueba[1];
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first port in the range that can be bound on loopback, releasing it at once
        /// for the engine. With every port busy it throws, and Main shows that message.
        /// </summary>
        static int PuertoLibre()
        {
            for (int p = PuertoDesde; p <= PuertoHasta; p++)
            {
                try
                {
                    TcpListener l = new TcpListener(IPAddress.Loopback, p);
                    l.Start();
                    l.Stop();
                    return p;
                }
                catch (SocketException)
                {
                }
            }
            throw new Exception("No hay ningún puerto libre entre " + PuertoDesde + " y " + PuertoHasta + ".");
        }

        /// <summary>
        /// Sends a request to the local engine. The proxy is disabled so loopback calls never go
        /// through a system proxy, and ms is used as both the connect timeout and the read timeout.
        /// A POST sends an empty JSON object with the launcher header. An error status or a timeout
        /// makes GetResponse throw, so every caller wraps this method in try/catch.
        /// </summary>
        static string Pedir(string url, string metodo, int ms)
        {
            HttpWebRequest peticion = (HttpWebRequest)WebRequest.Create(url);
            peticion.Method = metodo;
            peticion.Timeout = ms;
            peticion.ReadWriteTimeout = ms;
            peticion.Proxy = null;
            if (metodo == "POST")
            {
                peticion.Headers.Add(Cabecera, "lanzador");
                peticion.ContentType = "application/json";
                byte[] cuerpo = Encoding.UTF8.GetBytes("{}");
                peticion.ContentLength = cuerpo.Length;
                using (Stream flujo = peticion.GetRequestStream())
                {
                    flujo.Write(cuerpo, 0, cuerpo.Length);
                }
            }
            using (HttpWebResponse respuesta = (HttpWebResponse)peticion.GetResponse())
            using (StreamReader lector = new StreamReader(respuesta.GetResponseStream(), Encoding.UTF8))
            {
                return lector.ReadToEnd();
            }
        }

        /// <summary>
        /// Polls /api/estado until the body contains Marca or the time runs out. An engine that has
        /// already exited ends the wait with false at once.
        /// </summary>
        static bool EsperarMotor(int p, int segundos)
        {
            DateTime hasta = DateTime.Now.AddSeconds(segundos);
            while (DateTime.Now < hasta)
            {
                if (motor != null && motor.HasExited)
                {
                    return false;
                }
                try
                {
                    string cuerpo = Pedir("http://127.0.0.1:" + p + "/api/estado", "GET", 800);
                    if (cuerpo.Contains(Marca))
                    {
                        return true;
                    }
                }
                catch
                {
                }
                // Entre intentos se atiende la pantalla de inicio para que no se congele.
                for (int t = 0; t < 10; t++)
                {
                    // About 250 ms of short pauses that pump messages between attempts; each
                    // attempt itself can take up to 800 ms.
                    Application.DoEvents();
                    Thread.Sleep(25);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first port in the range whose /api/estado contains Marca, or 0 when none
        /// does. Each port waits at most 400 ms, so a full scan of silent ports takes at most about
        /// 4.4 s.
        /// </summary>
        static int BuscarMotor()
        {
            for (int p = PuertoDesde; p <= PuertoHasta; p++)
            {
                try
                {
                    if (Pedir("http://127.0.0.1:" + p + "/api/estado", "GET", 400).Contains(Marca))
                    {
                        return p;
                    }
                }
                catch
                {
                }
            }
            return 0;
        }

        // Navegador basado en Chromium: abre la página sin las cosas de
        // navegador (barra, pestañas) y en una ventana sin borde.
        static string BuscarNavegador()
        {
            // The first existing path in the candidates list wins, so the order of the list sets
            // which browser is preferred. It returns null when none is installed.
            string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string x64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string datosLocales = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] candidatos = new string[]
            {
                Path.Combine(x86, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(x64, @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(x64, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(x86, @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(datosLocales, @"Google\Chrome\Application\chrome.exe"),
            };
            foreach (string c in candidatos)
            {
                if (File.Exists(c))
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// A window already open is only raised, and the anchor is not applied to it. With no
        /// browser found, the URL is opened with the shell, which uses the default browser.
        /// </summary>
        static void AbrirVentana(int p, string ancla = "")
        {
            string url = "http://127.0.0.1:" + p + "/" + ancla;
            if (TraerAlFrente())
            {
                return;                              // ya está abierta: se le lleva arriba
            }
            string navegador = BuscarNavegador();
            if (navegador == null)
            {
                Process.Start(url);
                return;
            }
            Directory.CreateDirectory(perfil);
            // The profile is marked as cleanly closed before each launch, so the browser does not
            // offer to restore a session when the window opens.
            MarcarCierreNormal();

            // Tamaño y posición: como mucho 1360×880 lógicos y el 92 % de la
            // pantalla sobre la que está el cursor, centrada. Las medidas se
            // pasan divididas entre la escala de la pantalla. El área de trabajo
            // ya descuenta la barra de tareas.
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            float escala = Escala();
            // Example: a 1920×1040 work area at scale 1.25 gives 1536×832 logical units. The width
            // is min(1360, 1413) = 1360 and the height is min(880, 765) = 765. Then x = 0 + (1536
            // − 1360) / 2 = 88 and y = 0 + (832 − 765) / 2 = 33.
            int ancho = Math.Min(1360, (int)(area.Width / escala * 0.92));
            int alto = Math.Min(880, (int)(area.Height / escala * 0.92));
            int x = (int)(area.Left / escala) + ((int)(area.Width / escala) - ancho) / 2;
            int y = (int)(area.Top / escala) + ((int)(area.Height / escala) - alto) / 2;

            // The --user-data-dir value is the same profile path that ProcesosVentana searches for
            // in command lines, so that is how this window is found later.
            ProcessStartInfo arr = new ProcessStartInfo(navegador,
                "--app=" + url +
                " --user-data-dir=\"" + perfil + "\"" +
                " --window-size=" + ancho + "," + alto +
                " --window-position=" + x + "," + y +
                " --no-first-run --no-default-browser-check --disable-features=Translate --lang=es");
            arr.UseShellExecute = false;

            try
            {
                Process.Start(arr);
            }
            catch (Exception e)
            {
                // If the browser fails to start, the failure is logged and the URL is opened with
                // the shell instead.
                Escribir("No se ha podido abrir la ventana: " + e.Message);
                Process.Start(url);
            }
        }

        // ---------------------------------------------------------------------
        // la ventana propia: localizarla, traerla o seguir vigilándola
        // ---------------------------------------------------------------------
        static List<Process> ProcesosVentana()
        {
            // Lists every process of the listed browsers whose command line contains this
            // launcher's profile path, which includes helper processes with no window. WMI
            // failures are logged and give an empty list.
            List<Process> lista = new List<Process>();
            try
            {
                using (ManagementObjectSearcher consulta = new ManagementObjectSearcher(
                    "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='msedge.exe' OR Name='chrome.exe'"))
                {
                    foreach (ManagementObject proceso in consulta.Get())
                    {
                        string orden = proceso["CommandLine"] as string;
                        // El perfil propio es la señal: la ventana la abrió AvisaX y
                        // nada del navegador del usuario entra por aquí.
                        if (orden != null && orden.IndexOf(perfil, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            try
                            {
                                // A process that has exited between the query and this call
                                // throws, and it is skipped.
                                lista.Add(Process.GetProcessById(Convert.ToInt32(proceso["ProcessId"])));
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Escribir("No puedo listar las ventanas: " + e.Message);
            }
            return lista;
        }

        /// <summary>
        /// True when any process of the profile has a main window that is visible. VigilarVentana
        /// and Main's start-screen thread poll this.
        /// </summary>
        static bool VentanaVisible()
        {
            foreach (Process p in ProcesosVentana())
            {
                IntPtr ventana = p.MainWindowHandle;
                if (ventana != IntPtr.Zero && IsWindowVisible(ventana))
                {
                    return true;
                }
            }
            return false;
        }

        // Si la ventana ya está abierta, se le lleva al frente; si está minimizada,
        // se restaura. Devuelve si había ventana que traer.
        static bool TraerAlFrente()
        {
            // Only visible top-level windows are used. A minimized one is restored before it is
            // brought to the front, and the first one found ends the search.
            foreach (Process p in ProcesosVentana())
            {
                IntPtr ventana = p.MainWindowHandle;
                if (ventana == IntPtr.Zero || !IsWindowVisible(ventana))
                {
                    continue;
                }
                if (IsIconic(ventana))
                {
                    ShowWindow(ventana, 9);                  // SW_RESTORE
                }
                SetForegroundWindow(ventana);
                return true;
            }
            return false;
        }

        // Cuando la ventana, que se veía, desaparece, avisa una vez de que
        // AvisaX sigue vivo en la bandeja.
        static void VigilarVentana()
        {
            // Polls every 3 s on a background thread. The balloon only shows when one poll saw the
            // window and the next did not, so a window that was never shown triggers nothing.
            // After one balloon the thread ends.
            new Thread(delegate()
            {
                bool se_ha_visto = false;
                bool avisado = false;
                while (!saliendo && !avisado)
                {
                    Thread.Sleep(3000);
                    bool visible = VentanaVisible();
                    if (se_ha_visto && !visible && !saliendo)
                    {
                        avisado = true;
                        try
                        {
                            // The balloon is posted to the UI thread through hiloUi, because the
                            // icon was created there.
                            hiloUi.BeginInvoke((MethodInvoker)delegate()
                            {
                                Globo("AvisaX sigue abierto",
                                    "Está aquí, junto al reloj, para las campañas programadas. " +
                                    "Para cerrarlo del todo: botón derecho → Salir.",
                                    ToolTipIcon.Info);
                            });
                        }
                        catch
                        {
                        }
                    }
                    se_ha_visto = visible;
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Asks each window to close as its close button would, then gives all processes of the
        /// profile one shared 3 s deadline. Example: if the first process takes 2 s to exit, the
        /// rest share the last second, and any still running are killed. Helper processes without a
        /// window are never asked to close, so they only end by exiting with the browser or by
        /// Kill.
        /// </summary>
        static void CerrarVentanas()
        {
            List<Process> ventanas = ProcesosVentana();
            foreach (Process p in ventanas)
            {
                try
                {
                    if (p.MainWindowHandle != IntPtr.Zero)
                    {
                        p.CloseMainWindow();       // cerrado limpio, como con la X
                    }
                }
                catch
                {
                }
            }
            DateTime limite = DateTime.Now.AddSeconds(3);
            foreach (Process p in ventanas)
            {
                try
                {
                    // The remaining time is clamped at 0, because WaitForExit does not accept a
                    // negative value other than −1.
                    int resta = (int)Math.Max(0, (limite - DateTime.Now).TotalMilliseconds);
                    if (!p.WaitForExit(resta))
                    {
                        p.Kill();
                    }
                }
                catch
                {
                }
            }
            // The profile is only marked as cleanly closed after the processes are gone, since the
            // browser could otherwise overwrite the file.
            MarcarCierreNormal();
        }

        // El perfil se marca como cerrado con normalidad: sin esto, Edge o Chrome
        // creen en el siguiente arranque que se colgó y muestran el aviso de
        // recuperar sesión.
        static void MarcarCierreNormal()
        {
            // Without a Preferences file (a profile never used) there is nothing to fix. A
            // lockfile that cannot be deleted means the browser still holds the profile, so the
            // file is left alone.
            string prefs = Path.Combine(perfil, @"Default\Preferences");
            try
            {
                if (!File.Exists(prefs))
                {
                    return;
                }
                string cierre = Path.Combine(perfil, "lockfile");
                if (File.Exists(cierre))
                {
                    try
                    {
                        File.Delete(cierre);
                    }
                    catch
                    {
                        return;                        // aún abierto: mejor no tocar
                    }
                }
                string original = File.ReadAllText(prefs, Encoding.UTF8);
                // A plain text replacement of exact JSON fragments, with no parsing. The file is
                // only rewritten, as UTF-8 without a BOM, when a fragment was found.
                string sano = original
                    .Replace("\"exit_type\":\"Crashed\"", "\"exit_type\":\"Normal\"")
                    .Replace("\"exited_cleanly\":false", "\"exited_cleanly\":true");
                if (sano != original)
                {
                    File.WriteAllText(prefs, sano, new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }

        // ---------------------------------------------------------------------
        // icono del reloj
        // ---------------------------------------------------------------------
        static void CrearIcono()
        {
            // The control gets its handle on the thread that later runs Application.Run, so
            // BeginInvoke on it runs delegates on that thread.
            hiloUi = new Control();
            hiloUi.CreateControl();

            icono = new NotifyIcon();
            int tam = SystemInformation.SmallIconSize.Width;   // tamaño propio de la bandeja del reloj
            string archivo = Path.Combine(raiz, "app", "static", "img", "icono.ico");
            try
            {
                // The bundled .ico file is loaded at the system small-icon size. Without it, the
                // executable's own icon is used, and any error falls back to the generic
                // application icon.
                icono.Icon = File.Exists(archivo)
                    ? new Icon(archivo, tam, tam)
                    : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                icono.Icon = SystemIcons.Application;
            }
            icono.Text = "AvisaX · tus clientes y tus SMS";

            ContextMenuStrip menu = new ContextMenuStrip();
            // Every menu entry opens the same page on the engine's port; the entries other than
            // the first add a fragment (#clientes, #importar, #ayuda).
            ToolStripItem abrir = menu.Items.Add("Abrir AvisaX", null, delegate
            {
                AbrirVentana(puerto);
            });
            abrir.Font = new Font(abrir.Font, FontStyle.Bold);
            menu.Items.Add("Clientes", null, delegate
            {
                AbrirVentana(puerto, "#clientes");
            });
            menu.Items.Add("Importar desde Excel", null, delegate
            {
                AbrirVentana(puerto, "#importar");
            });
            menu.Items.Add("Ayuda", null, delegate
            {
                AbrirVentana(puerto, "#ayuda");
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Salir de AvisaX", null, delegate
            {
                DialogResult r = MessageBox.Show(
                    "Si sales, las campañas programadas no se enviarán hasta que vuelvas a abrir AvisaX.\n\n¿Salir?",
                    Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r == DialogResult.Yes)
                {
                    // Application.Exit ends Application.Run in Main, and Main's finally block then
                    // calls Apagar.
                    Application.Exit();
                }
            });
            icono.ContextMenuStrip = menu;
            icono.MouseClick += delegate(object s, MouseEventArgs e)
            {
                // Only the left button opens the window; the right button is left to the context
                // menu.
                if (e.Button == MouseButtons.Left)
                {
                    AbrirVentana(puerto);
                }
            };
            icono.BalloonTipClicked += delegate
            {
                AbrirVentana(puerto);
            };
            icono.Visible = true;
        }

        /// <summary>
        /// Errors are ignored. Empty text is replaced by a space because ShowBalloonTip throws
        /// ArgumentException when the text is null or empty.
        /// </summary>
        static void Globo(string titulo, string texto, ToolTipIcon tipo)
        {
            try
            {
                icono.ShowBalloonTip(6000, titulo, string.IsNullOrEmpty(texto) ? " " : texto, tipo);
            }
            catch
            {
            }
        }

        // ---------------------------------------------------------------------
        // cerrar todo
        // ---------------------------------------------------------------------
        static void Apagar()
        {
            // saliendo is set first so that the engine's exit during shutdown does not make the
            // exit watcher call Application.Exit again, and so that the window watcher shows no
            // balloon.
            saliendo = true;
            if (icono != null)
            {
                // The icon is hidden and disposed so it does not stay in the notification area
                // after the process ends.
                icono.Visible = false;
                icono.Dispose();
            }
            if (motor != null && !motor.HasExited)
            {
                try
                {
                    // The engine gets an HTTP shutdown request and 8 s to exit, and is killed
                    // after that.
                    Pedir("http://127.0.0.1:" + puerto + "/api/apagar", "POST", 3000);
                }
                catch
                {
                }
                if (!motor.WaitForExit(8000))
                {
                    try { motor.Kill(); } catch { }
                }
            }
            CerrarVentanas();
            Escribir("---- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " cierre");
            if (registro != null)
            {
                // Later Escribir calls, such as late engine output lines, fail on the disposed
                // writer, and Escribir's catch ignores them.
                registro.Dispose();
            }
        }

        /// <summary>
        /// Writes one line under the lock; errors are ignored and nothing is written while no log
        /// is open.
        /// </summary>
        static void Escribir(string linea)
        {
            lock (cerrojo)
            {
                try
                {
                    if (registro != null)
                    {
                        registro.WriteLine(linea);
                    }
                }
                catch
                {
                }
            }
        }
    }

    // Amarra el motor al programa: el motor corre dentro de un "trabajo" de
    // Windows configurado para que, cuando el programa desaparece de golpe,
    // el sistema se lleve también al motor.
    static class Trabajo
    {
        /// <summary>
        /// Keeps the engine inside one job object whose handle stays in a static field for the
        /// launcher's lifetime. When the launcher process ends, the kill-on-close limit makes
        /// Windows end every process in the job.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateJobObject(IntPtr atributos, string nombre);
        [DllImport("kernel32.dll")]
        static extern bool SetInformationJobObject(IntPtr job, int clase, IntPtr info, uint tam);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr proceso);

        /// <summary>
        /// BASIC, IO and EXTENDED use sequential layout and mirror the Win32 job limit structures
        /// field by field. Their order and types set the size passed to SetInformationJobObject, so
        /// changing them changes that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BASIC
        {
            public long PerProcessUserTimeLimit; public long PerJobUserTimeLimit; public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize; public UIntPtr MaximumWorkingSetSize; public uint ActiveProcessLimit;
            public UIntPtr Affinity; public uint PriorityClass; public uint SchedulingClass;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct IO
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct EXTENDED
        {
            public BASIC Basic;
            public IO Io;
            public UIntPtr ProcessMemoryLimit; public UIntPtr JobMemoryLimit; public UIntPtr PeakProcessMemoryUsed; public UIntPtr PeakJobMemoryUsed;
        }

        /// <summary>
        /// Created on the first Asignar call and reused after that, so every assigned process
        /// shares the same job; the handle is never closed here.
        /// </summary>
        static IntPtr job = IntPtr.Zero;

        /// <summary>
        /// Any failure while creating the job, setting its limit or assigning the process is
        /// ignored, and the engine then simply runs outside the job.
        /// </summary>
        public static void Asignar(Process p)
        {
            try
            {
                if (job == IntPtr.Zero)
                {
                    job = CreateJobObject(IntPtr.Zero, null);
                    EXTENDED info = new EXTENDED();
                    info.Basic.LimitFlags = 0x2000;     // 0x2000 = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
                    int tam = Marshal.SizeOf(typeof(EXTENDED));
                    IntPtr mem = Marshal.AllocHGlobal(tam);
                    // The structure is copied into unmanaged memory for the call and that memory
                    // is freed right after, because SetInformationJobObject takes a pointer and a
                    // size.
                    Marshal.StructureToPtr(info, mem, false);
                    SetInformationJobObject(job, 9, mem, (uint)tam);
                    Marshal.FreeHGlobal(mem);
                }
                AssignProcessToJobObject(job, p.Handle);
            }
            catch
            {
            }
        }
    }
}
