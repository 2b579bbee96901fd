/*
 * Stand-in for the AvisaX engine (servidor\avisax-motor.exe), a separate application that is not
 * in this repo and is not rebuilt here. It answers only what the launcher calls, on 127.0.0.1 at
 * the port given in AVISAX_PUERTO: GET /api/estado, POST /api/apagar (only with the X-AvisaX
 * header, and then the process exits) and a plain page at / with the sections that the tray menu
 * opens. It writes a line when it listens and one for each request, for the launcher's log.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;

namespace AvisaX.Motor
{
    static class Motor
    {
        const string Pagina =
            "<!DOCTYPE html>\n<html lang=\"es\">\n<head><meta charset=\"utf-8\"><title>AvisaX</title>\n" +
            "<style>section { min-height: 100vh; }</style></head>\n<body>\n" +
            "<h1>AvisaX</h1>\n" +
            "<section id=\"clientes\"><h2>Clientes</h2></section>\n" +
            "<section id=\"importar\"><h2>Importar desde Excel</h2></section>\n" +
            "<section id=\"ayuda\"><h2>Ayuda</h2></section>\n" +
            "</body>\n</html>\n";

        static void Main()
        {
            string puerto = Environment.GetEnvironmentVariable("AVISAX_PUERTO");
            HttpListener servidor = new HttpListener();
            servidor.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            servidor.Start();
            Console.WriteLine("Motor de AvisaX escuchando en http://127.0.0.1:" + puerto + "/");
            while (true)
            {
                HttpListenerContext contexto = servidor.GetContext();
                HttpListenerRequest peticion = contexto.Request;
                string ruta = peticion.Url.AbsolutePath;
                Console.WriteLine(peticion.HttpMethod + " " + ruta);
                int codigo = 200;
                string tipo = "application/json";
                string cuerpo;
                bool apagar = false;
                if (ruta == "/api/estado")
                {
                    cuerpo = "{\"motor\":\"avisax-motor\",\"puerto\":" + puerto +
                        ",\"pid\":" + Process.GetCurrentProcess().Id + "}";
                }
                else if (ruta == "/api/apagar" && peticion.HttpMethod == "POST")
                {
                    // Solo el lanzador manda la cabecera; sin ella no se apaga.
                    apagar = peticion.Headers["X-AvisaX"] != null;
                    codigo = apagar ? 200 : 403;
                    cuerpo = apagar ? "{\"apagando\":true}" : "{\"error\":\"prohibido\"}";
                }
                else if (ruta == "/")
                {
                    tipo = "text/html; charset=utf-8";
                    cuerpo = Pagina;
                }
                else
                {
                    codigo = 404;
                    cuerpo = "{\"error\":\"no encontrado\"}";
                }
                try
                {
                    byte[] datos = Encoding.UTF8.GetBytes(cuerpo);
                    contexto.Response.StatusCode = codigo;
                    contexto.Response.ContentType = tipo;
                    contexto.Response.ContentLength64 = datos.Length;
                    contexto.Response.OutputStream.Write(datos, 0, datos.Length);
                    contexto.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                    // Un POST sin cuerpo ni longitud ya lo ha contestado HttpListener (411).
                }
                if (apagar)
                {
                    Console.WriteLine("Motor de AvisaX apagado");
                    Environment.Exit(0);
                }
            }
        }
    }
}
