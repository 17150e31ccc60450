// Sustituto del servidor web consular (remoto): recibe los latidos y las huellas que sube el puente.
// Uso: mono RemoteServer.exe http://127.0.0.1:18600/
using System;
using System.IO;
using System.Net;

namespace RemoteServer
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("=> [SERVIDOR] Servidor consular de prueba iniciado en " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string ruta = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                context.Response.StatusCode = 200;

                if (ruta == "POST /api/zkteco-heartbeat")
                {
                    Console.WriteLine("=> [SERVIDOR] Latido recibido del puente.");
                }
                else if (ruta == "POST /api/upload-huella-temp")
                {
                    using (var huella = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(huella);
                        File.WriteAllBytes("huella-temp.bmp", huella.ToArray());
                        Console.WriteLine("=> [SERVIDOR] Huella recibida: " + huella.Length + " bytes.");
                    }
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
