/*
 * Helpers for the job tests. They load AvisaX.exe from the launcher's own output folder (with the
 * stand-in engine in servidor\), call its private members by reflection, and start it as a
 * process under Mono with a data folder of its own (XDG_DATA_HOME, which Mono reads for
 * LocalApplicationData). Every process started here is ended by its id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AvisaX.Pruebas
{
    static class Lanzador
    {
        /// <summary>
        /// src/bin/Configuration/net48, the launcher's output folder.
        /// </summary>
        public static readonly string Carpeta;
        /// <summary>
        /// LocalApplicationData of the test process, set before the launcher's type is first used.
        /// </summary>
        public static readonly string Datos;
        static readonly Type programa;
        const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Static;

        static Lanzador()
        {
            DirectoryInfo pruebas = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            Carpeta = Path.Combine(pruebas.Parent.Parent.Parent.Parent.FullName, "src", "bin", pruebas.Parent.Name, "net48");
            Datos = CarpetaNueva();
            Directory.CreateDirectory(Path.Combine(Datos, "AvisaX"));   // as Main does before Arrancar
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Datos);
            programa = Assembly.LoadFrom(Path.Combine(Carpeta, "AvisaX.exe")).GetType("AvisaX.Programa");
        }

        public static string CarpetaNueva()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "avisax-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        public static object Llamar(string metodo, params object[] argumentos)
        {
            try
            {
                return programa.GetMethod(metodo, Privado).Invoke(null, argumentos);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public static object Campo(string nombre)
        {
            return programa.GetField(nombre, Privado).GetValue(null);
        }

        public static void Poner(string nombre, object valor)
        {
            programa.GetField(nombre, Privado).SetValue(null, valor);
        }

        public static string Registro(string datos)
        {
            // Mono keeps the launcher's own sharing rule, so the log is read beside its writer.
            string log = Path.Combine(datos, "AvisaX", "lanzador.log");
            if (!File.Exists(log))
            {
                return "";
            }
            using (StreamReader lector = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return lector.ReadToEnd();
            }
        }

        /// <summary>
        /// Puts a script where BuscarNavegador looks for Chrome under LocalApplicationData; it
        /// writes one line with its arguments for each window asked for. Returns that file.
        /// </summary>
        public static string Grabadora(string datos)
        {
            string exe = Path.Combine(datos, "Google", "Chrome", "Application", "chrome.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" >> \"$0.txt\"\n");
            Ejecutar("chmod", "+x " + exe);
            File.Delete(exe + ".txt");
            return exe + ".txt";
        }

        /// <summary>
        /// Leaves a profile as a crashed browser would: Preferences and a lockfile.
        /// </summary>
        public static string PerfilCaido(string datos)
        {
            string prefs = Path.Combine(datos, "AvisaX", "ventana", "Default", "Preferences");
            Directory.CreateDirectory(Path.GetDirectoryName(prefs));
            File.WriteAllText(prefs, "{\"exit_type\":\"Crashed\",\"exited_cleanly\":false}");
            File.WriteAllText(Path.Combine(datos, "AvisaX", "ventana", "lockfile"), "");
            return prefs;
        }

        public static void Ejecutar(string programa, string argumentos)
        {
            using (Process p = Process.Start(new ProcessStartInfo(programa, argumentos) { UseShellExecute = false }))
            {
                p.WaitForExit();
            }
        }

        /// <summary>
        /// Starts the built AvisaX.exe under Mono, as a user would.
        /// </summary>
        public static Process Iniciar(string datos, string argumentos)
        {
            ProcessStartInfo arr = new ProcessStartInfo("mono", "\"" + Path.Combine(Carpeta, "AvisaX.exe") + "\" " + argumentos);
            arr.UseShellExecute = false;
            arr.EnvironmentVariables["XDG_DATA_HOME"] = datos;
            arr.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(arr);
        }

        /// <summary>
        /// Starts the stand-in engine by itself, as one left over from an earlier run.
        /// </summary>
        public static Process Motor(int puerto)
        {
            ProcessStartInfo arr = new ProcessStartInfo("mono", "\"" + Path.Combine(Carpeta, "servidor", "avisax-motor.exe") + "\"");
            arr.UseShellExecute = false;
            arr.RedirectStandardOutput = true;
            arr.EnvironmentVariables["AVISAX_PUERTO"] = puerto.ToString();
            Process motor = Process.Start(arr);
            if (!Esperar(() => (int)Llamar("BuscarMotor") == puerto, 30))
            {
                Terminar(motor);
                Assert.Fail("El motor no contesta en el puerto " + puerto);
            }
            return motor;
        }

        public static bool Esperar(Func<bool> condicion, int segundos)
        {
            DateTime hasta = DateTime.Now.AddSeconds(segundos);
            while (!condicion())
            {
                if (DateTime.Now > hasta)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        public static void Terminar(Process p)
        {
            try
            {
                if (p != null && !p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit(5000);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ends, by the id that /api/estado gives, every engine answering on 8810–8820.
        /// </summary>
        public static void TerminarMotores()
        {
            int puerto;
            while ((puerto = (int)Llamar("BuscarMotor")) > 0)
            {
                Terminar(Process.GetProcessById(Pid(puerto)));
            }
        }

        public static int Pid(int puerto)
        {
            string estado = (string)Llamar("Pedir", "http://127.0.0.1:" + puerto + "/api/estado", "GET", 2000);
            return int.Parse(Regex.Match(estado, "\"pid\":(\\d+)").Groups[1].Value);
        }
    }
}
