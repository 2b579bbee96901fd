/*
 * One test for each job of the launcher, numbered as in the list of jobs, through the launcher's
 * own code: the built AvisaX.exe as a process where no dialog needs a hand, and its private
 * members by reflection where a message box or the tray would.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AvisaX.Pruebas
{
    /// <summary>
    /// Tests in this class run one at a time, since the assembly turns off parallel runs. Some
    /// share Lanzador.Datos, the launcher's static fields set by reflection, and the engine ports
    /// 8810 to 8820. Each test that starts a process ends it in finally.
    /// </summary>
    public class Trabajos
    {
        /// <summary>
        /// Motor.cs prints this line for each status request, so finding it in lanzador.log shows
        /// that the launcher has reached its engine and that the engine's output ends up in the
        /// log.
        /// </summary>
        const string Estado = "GET /api/estado";

        // 1
        [Fact]
        public void ArrancarAbreLaVentanaDelMotor()
        {
            // A fresh data folder gives this launcher process its own log and window recorder,
            // apart from Lanzador.Datos and from other tests.
            string datos = Lanzador.CarpetaNueva();
            string ventanas = Lanzador.Grabadora(datos);
            Process lanzador = Lanzador.Iniciar(datos, "");
            try
            {
                // The recorder file appears only when the launcher asks for a window, so its
                // existence marks the end of startup.
                Assert.True(Lanzador.Esperar(() => File.Exists(ventanas), 60));
                // BuscarMotor returns the port of an answering engine, or 0 when none answers, as
                // ServidorAjenoNoEsElMotor and TerminarMotores rely on.
                int puerto = (int)Lanzador.Llamar("BuscarMotor");
                // The exact argument order is checked up to --window-size=, whose value is not
                // checked.
                Assert.Contains("--app=http://127.0.0.1:" + puerto + "/ --user-data-dir=" +
                    Path.Combine(datos, "AvisaX", "ventana") + " --window-size=", File.ReadAllText(ventanas));
                string registro = Lanzador.Registro(datos);
                Assert.Contains(" arranque", registro);
                Assert.Contains(Estado, registro);
            }
            finally
            {
                // Killing the launcher is not counted on to end its engine, so TerminarMotores
                // then ends every engine by the pid it reports, leaving the ports free for the
                // next test.
                Lanzador.Terminar(lanzador);
                Lanzador.TerminarMotores();
            }
        }

        // 2
        [Fact]
        public void SegundoPlanoSinVentana()
        {
            string datos = Lanzador.CarpetaNueva();
            string ventanas = Lanzador.Grabadora(datos);
            Process lanzador = Lanzador.Iniciar(datos, "/segundoplano");
            try
            {
                // The launcher has reached its engine; the two seconds that follow give it time to
                // ask for a window if it were going to. The recorder must still be absent and the
                // launcher still running.
                Assert.True(Lanzador.Esperar(() => Lanzador.Registro(datos).Contains(Estado), 60));
                Thread.Sleep(2000);
                Assert.False(File.Exists(ventanas));
                Assert.False(lanzador.HasExited);
            }
            finally
            {
                Lanzador.Terminar(lanzador);
                Lanzador.TerminarMotores();
            }
        }

        // 3: under Mono a named mutex is seen only inside one process, so the first launcher's
        // mutex is held here.
        [Fact]
        public void SegundaVezAbreLaVentanaDelQueCorre()
        {
            // Main runs in this process, whose LocalApplicationData the static constructor of
            // Lanzador points at Datos, so the recorder goes there.
            string ventanas = Lanzador.Grabadora(Lanzador.Datos);
            int puerto = (int)Lanzador.Llamar("PuertoLibre");
            // The window asked for below is expected on this engine's port.
            Process motor = Lanzador.Motor(puerto);
            bool nuevo;
            // The mutex is created already owned, so the Main calls below find a launcher already
            // running. The value of nuevo is not checked.
            using (Mutex primero = new Mutex(true, @"Local\AvisaX-Lanzador", out nuevo))
            {
                try
                {
                    // Main runs on this thread and has to return for the test to go on. In
                    // background mode this second start opens no window.
                    Lanzador.Llamar("Main", (object)new string[] { "/segundoplano" });
                    Thread.Sleep(1000);
                    Assert.False(File.Exists(ventanas));
                    // With no arguments, the second start asks for a window at the root of the
                    // engine that is already answering.
                    Lanzador.Llamar("Main", (object)new string[0]);
                    Assert.True(Lanzador.Esperar(() => File.Exists(ventanas), 10));
                    Assert.StartsWith("--app=http://127.0.0.1:" + puerto + "/ ", File.ReadAllText(ventanas));
                }
                finally
                {
                    // The owner releases the mutex before using disposes it.
                    primero.ReleaseMutex();
                    Lanzador.Terminar(motor);
                }
            }
        }

        // 4
        [Fact]
        public void MotorAntiguoSeApaga()
        {
            string datos = Lanzador.CarpetaNueva();
            // The old engine answers before the launcher starts, so the launcher finds it on its
            // port.
            Process antiguo = Lanzador.Motor((int)Lanzador.Llamar("PuertoLibre"));
            Process lanzador = null;
            try
            {
                lanzador = Lanzador.Iniciar(datos, "/segundoplano");
                Assert.True(antiguo.WaitForExit(30000));
                // Exit code 0 means the engine left through its own /api/apagar branch, by
                // Environment.Exit(0). That branch is taken only when the request carries the
                // X-AvisaX header.
                Assert.Equal(0, antiguo.ExitCode);
                Assert.True(Lanzador.Esperar(() => Lanzador.Registro(datos).Contains(Estado), 60));
            }
            finally
            {
                Lanzador.Terminar(lanzador);
                Lanzador.TerminarMotores();
                // Terminar does nothing to a process that has already exited, so this only matters
                // when the wait above failed.
                Lanzador.Terminar(antiguo);
            }
        }

        // 5
        [Fact]
        public void MenuDelIconoAbreCadaApartado()
        {
            string ventanas = Lanzador.Grabadora(Lanzador.Datos);
            // Setting raiz and puerto directly lets CrearIcono run without Arrancar. No engine is
            // needed on 8815 because only the recorded arguments are checked.
            Lanzador.Poner("raiz", Lanzador.Carpeta);
            Lanzador.Poner("puerto", 8815);
            Lanzador.Llamar("CrearIcono");
            NotifyIcon icono = (NotifyIcon)Lanzador.Campo("icono");
            try
            {
                string[,] apartados = {
                    { "Abrir AvisaX", "" }, { "Clientes", "#clientes" },
                    { "Importar desde Excel", "#importar" }, { "Ayuda", "#ayuda" } };
                for (int i = 0; i < apartados.GetLength(0); i++)
                {
                    icono.ContextMenuStrip.Items.Cast<ToolStripItem>().First(m => m.Text == apartados[i, 0]).PerformClick();
                    Assert.True(Lanzador.Esperar(() => File.Exists(ventanas) && File.ReadAllLines(ventanas).Length > i, 10));
                    Assert.StartsWith("--app=http://127.0.0.1:8815/" + apartados[i, 1] + " ", File.ReadAllLines(ventanas)[i]);
                }
            }
            finally
            {
                // Disposing removes the tray icon that CrearIcono created in this process.
                icono.Dispose();
            }
        }

        // 6: the confirmation needs a hand, so the quit is run from Apagar.
        [Fact]
        public void SalirApagaElMotorYMarcaElPerfil()
        {
            Lanzador.Poner("raiz", Lanzador.Carpeta);
            // saliendo is a static field that lives on in this process, so it is set back to false
            // before the test.
            Lanzador.Poner("saliendo", false);
            // The crashed profile is in place before the start, so the Normal exit_type checked
            // below can only come from Apagar.
            string prefs = Lanzador.PerfilCaido(Lanzador.Datos);
            try
            {
                Lanzador.Llamar("Arrancar", new object[] { null });
                Process motor = (Process)Lanzador.Campo("motor");
                Lanzador.Llamar("CrearIcono");
                Lanzador.Llamar("Apagar");
                // HasExited is checked without waiting, so Apagar has to end the engine before it
                // returns.
                Assert.True(motor.HasExited);
                Assert.Equal(0, motor.ExitCode);
                Assert.False(((NotifyIcon)Lanzador.Campo("icono")).Visible);
                Assert.Contains("\"exit_type\":\"Normal\"", File.ReadAllText(prefs));
                Assert.Contains(" cierre", Lanzador.Registro(Lanzador.Datos));
            }
            finally
            {
                // Terminar tolerates a null field or an engine that has already exited.
                Lanzador.Terminar((Process)Lanzador.Campo("motor"));
            }
        }

        // 7
        [Fact]
        public void MotorCerradoCierraElLanzador()
        {
            string datos = Lanzador.CarpetaNueva();
            Process lanzador = Lanzador.Iniciar(datos, "/segundoplano");
            try
            {
                Assert.True(Lanzador.Esperar(() => Lanzador.Registro(datos).Contains(Estado), 60));
                // Ending the engine from outside plays an engine that closes by itself; the
                // launcher has to notice and exit on its own within 30 seconds.
                Lanzador.TerminarMotores();
                Assert.True(lanzador.WaitForExit(30000));
                string registro = Lanzador.Registro(datos);
                Assert.Contains("El motor se ha cerrado; salgo.", registro);
                Assert.Contains(" cierre", registro);
            }
            finally
            {
                Lanzador.Terminar(lanzador);
            }
        }

        // 9: the messages that Main shows, thrown by Arrancar.
        [Fact]
        public void ErroresDeArranque()
        {
            string vacia = Lanzador.CarpetaNueva();
            // The empty root has neither an engine executable nor a Python script.
            Lanzador.Poner("raiz", vacia);
            Assert.StartsWith("No encuentro el motor de AvisaX", Arrancar());

            Directory.CreateDirectory(Path.Combine(vacia, "app"));
            // On Linux, Path.Combine keeps the backslash as part of one file name in the root
            // folder, the name that the code asks for. ArrancarSinPython empties PATH so that no
            // Python is found.
            File.WriteAllText(Path.Combine(vacia, @"app\server.py"), "");
            Assert.StartsWith("No encuentro Python", ArrancarSinPython());

            Lanzador.Poner("raiz", Lanzador.Carpeta);
            // Eleven listeners cover 8810 through 8820 inclusive. A port already taken throws
            // SocketException and is skipped, since it is busy anyway.
            TcpListener[] ocupados = new TcpListener[11];
            try
            {
                for (int i = 0; i < ocupados.Length; i++)
                {
                    ocupados[i] = new TcpListener(IPAddress.Loopback, 8810 + i);
                    try { ocupados[i].Start(); } catch (SocketException) { }
                }
                Assert.Equal("No hay ningún puerto libre entre 8810 y 8820.", Arrancar());
            }
            finally
            {
                foreach (TcpListener l in ocupados)
                {
                    l.Stop();
                }
            }
        }

        // 10: Python gets the script's path as the code writes it, app\server.py, so the file has
        // that name here; the script prints a line and exits, as an engine that fails would. With
        // no Python on the PATH, only the bundled python\python.exe can run it. A bundled Python
        // that cannot be started fails the start, and Main's Apagar still closes the log.
        [Fact]
        public void MotorEnPython()
        {
            string carpeta = Lanzador.CarpetaNueva();
            string python = Path.Combine(carpeta, "python", "python.exe");
            Directory.CreateDirectory(Path.Combine(carpeta, "python"));
            // File.Delete below removes only this symlink, not /usr/bin/python3.
            Lanzador.Ejecutar("ln", "-s /usr/bin/python3 " + python);
            Directory.CreateDirectory(Path.Combine(carpeta, "app"));
            File.WriteAllText(Path.Combine(carpeta, "app", "server.py"), "print('motor en Python')\n");
            // A second copy whose name contains a literal backslash exists beside app/server.py,
            // so the script is found under either form of the path.
            Lanzador.Ejecutar("cp", "'" + Path.Combine(carpeta, "app", "server.py") + "' '" + carpeta + "/app\\server.py'");
            Lanzador.Poner("raiz", carpeta);
            // The script exits at once, so Arrancar fails with the general message that names the
            // log under Lanzador.Datos.
            Assert.Equal("AvisaX no ha podido arrancar.\n\nRevisa " +
                Path.Combine(Lanzador.Datos, "AvisaX", "lanzador.log"), ArrancarSinPython());
            // The script's own printed line reaches the log, which shows that the engine's output
            // is recorded there.
            Assert.True(Lanzador.Esperar(() => Lanzador.Registro(Lanzador.Datos).Contains("motor en Python"), 10));

            File.Delete(python);
            // An empty file with no execute bit replaces the interpreter, so starting the bundled
            // Python throws.
            File.WriteAllText(python, "");
            // Clearing motor keeps the finished script process from the first half out of the
            // failed start and the Apagar after it.
            Lanzador.Poner("motor", null);
            Assert.ThrowsAny<Exception>(() => Lanzador.Llamar("Arrancar", new object[] { null }));
            try
            {
                Lanzador.Llamar("Apagar");
            }
            finally
            {
                ((StreamWriter)Lanzador.Campo("registro")).Dispose();
            }
            // " cierre" must be the last thing written, after the failed start.
            Assert.EndsWith(" cierre\n", Lanzador.Registro(Lanzador.Datos));
        }

        // 11
        [Fact]
        public void AbrirLaVentanaLimpiaElPerfil()
        {
            Lanzador.Grabadora(Lanzador.Datos);
            string prefs = Lanzador.PerfilCaido(Lanzador.Datos);
            Lanzador.Llamar("AbrirVentana", 8815, "");
            // The whole Preferences file is compared, so exited_cleanly must have changed too, not
            // only exit_type.
            Assert.Equal("{\"exit_type\":\"Normal\",\"exited_cleanly\":true}", File.ReadAllText(prefs));
            Assert.False(File.Exists(Path.Combine(Lanzador.Datos, "AvisaX", "ventana", "lockfile")));
        }

        // 12: a log of exactly 1 MiB stays; one byte more and it is deleted.
        [Fact]
        public void RegistroGrandeSeBorra()
        {
            string log = Path.Combine(Lanzador.Datos, "AvisaX", "lanzador.log");
            Lanzador.Poner("raiz", Lanzador.CarpetaNueva());
            // A log of exactly 1048576 bytes survives the first Arrancar and grows past that size.
            // The second Arrancar finds it over the limit, deletes it, and starts a new log under
            // 100 bytes.
            File.WriteAllText(log, new string('x', 1048576));
            // The empty root makes Arrancar fail before any engine starts, but after it has
            // written to the log.
            Arrancar();
            Assert.True(new FileInfo(log).Length > 1048576);
            Arrancar();
            Assert.True(new FileInfo(log).Length < 100);
            Assert.Contains(" arranque", File.ReadAllText(log));
        }

        // A server on the ports that does not answer as the engine is not taken for it.
        [Fact]
        public void ServidorAjenoNoEsElMotor()
        {
            HttpListener ajeno = new HttpListener();
            ajeno.Prefixes.Add("http://127.0.0.1:" + Lanzador.Llamar("PuertoLibre") + "/");
            ajeno.Start();
            try
            {
                // Only one request is answered, with 200 and "{}". The body lacks the engine's
                // fields, so BuscarMotor must return 0. This holds only if no engine from an
                // earlier test is still answering.
                ajeno.BeginGetContext(r =>
                {
                    HttpListenerContext c = ajeno.EndGetContext(r);
                    c.Response.StatusCode = 200;
                    c.Response.Close(new byte[] { (byte)'{', (byte)'}' }, false);
                }, null);
                Assert.Equal(0, (int)Lanzador.Llamar("BuscarMotor"));
            }
            finally
            {
                // Close stops the listener even when no request came.
                ajeno.Close();
            }
        }

        /// <summary>
        /// Runs Arrancar where it must fail, then closes the log it opened and ends any engine it
        /// started.
        /// </summary>
        static string Arrancar()
        {
            try
            {
                // ThrowsAny fails the test if Arrancar returns normally; the message is the text
                // that Main would show.
                return Assert.ThrowsAny<Exception>(() => Lanzador.Llamar("Arrancar", new object[] { null })).Message;
            }
            finally
            {
                ((StreamWriter)Lanzador.Campo("registro")).Dispose();
                // Terminar accepts a null motor, which is the case when the start failed before
                // any engine ran.
                Lanzador.Terminar((Process)Lanzador.Campo("motor"));
            }
        }

        static string ArrancarSinPython()
        {
            string camino = Environment.GetEnvironmentVariable("PATH");
            // PATH is pointed at a new empty folder so that no Python is found there. PATH is
            // shared by the whole process and later tests start mono by name, so the old value is
            // put back in finally.
            Environment.SetEnvironmentVariable("PATH", Lanzador.CarpetaNueva());
            try
            {
                return Arrancar();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", camino);
            }
        }
    }
}
