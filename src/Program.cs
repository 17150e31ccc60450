/*
 * Runs a console bridge that reads fingerprints from a ZKTeco reader through libzkfpcsharp and
 * turns each capture into an 8-bit grayscale BMP. Main takes an optional launch URL and registers
 * the zkteco-bridge URL scheme. It then makes sure a desktop shortcut exists, starts a loopback
 * HTTP server and, when an allowed remote server was given, a heartbeat thread. Finally it polls
 * the reader forever. Each successful capture is contrast-stretched, published to gLatestBmp under
 * gLock, written to a file and, if a remote server is set, posted to it on the thread pool.
 * ProcessRequest serves the latest published image, and IsAllowedOrigin checks both the remote
 * server and CORS origins against the OrigenesPermitidos app setting.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using libzkfpcsharp;

namespace PuenteZKTeco
{
    class Program
    {
        /// <summary>
        /// Set by OpenDevice(0) and used only by the capture loop on the main thread; it stays
        /// IntPtr.Zero when no reader is opened.
        /// </summary>
        private static IntPtr mDevHandle = IntPtr.Zero;
        
        // Global variables for sync & HTTP server
        private static string gRemoteServerUrl = null;
        /// <summary>
        /// Latest finished BMP, header plus stretched pixels. Each capture assigns a new array and
        /// never writes to it again, so readers that copy it under gLock always get a whole image.
        /// It is null until the first successful capture, which makes /huella answer 404.
        /// </summary>
        private static byte[] gLatestBmp = null;
        /// <summary>
        /// UTC time of the capture held in gLatestBmp, sent as Last-Modified; it is always set
        /// together with gLatestBmp inside gLock.
        /// </summary>
        private static DateTime gLatestBmpTimestamp = DateTime.MinValue;
        /// <summary>
        /// Guards the gLatestBmp and gLatestBmpTimestamp pair between the capture loop and the HTTP
        /// worker threads.
        /// </summary>
        private static readonly object gLock = new object();

        /// <summary>
        /// Sequential layout so the struct matches the native MSG that PeekMessage fills; it is
        /// only a buffer handed back to TranslateMessage and DispatchMessage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public POINT pt;
        }

        /// <summary>
        /// Cursor position inside MSG, laid out to match the native POINT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Win32 message-queue calls the capture loop uses to empty this thread's queue between
        /// reads.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG lpMsg);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage(ref MSG lpMsg);

        /// <summary>
        /// Startup runs in a fixed order: the remote URL is set before any thread reads it, and the
        /// HTTP server starts before the reader opens, so /huella answers 404 until the first
        /// capture. The main thread then stays in the reader loop for the rest of the process.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Global unhandled exception handler
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => 
            {
                // Overwrites crash_log.txt in the executable's folder with the unhandled
                // exception; the empty catch keeps a failed write from throwing again inside the
                // handler.
                try 
                {
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt"), e.ExceptionObject.ToString());
                }
                catch { }
            };

            Console.WriteLine("====================================================");
            Console.WriteLine("  MIDDLEWARE CONSULAR ZKTECO (PUENTE MULTI-ENTORNO)");
            Console.WriteLine("====================================================\n");

            // Detectar si nos invocaron mediante el Protocolo Rápido (zkteco-bridge://)
            if (args.Length > 0)
            {
                string uri = args[0];
                if (uri.StartsWith("zkteco-bridge://"))
                {
                    // Remover el esquema
                    uri = uri.Replace("zkteco-bridge://", "");
                }
                // Remover slashes finales si los hay
                uri = uri.TrimEnd('/');
                // Des-escapar URL caracteres (%3A%2F%2F -> ://)
                uri = Uri.UnescapeDataString(uri);

                if (uri.Contains("http://") || uri.Contains("https://"))
                {
                    // Solo un servidor de la aplicación consular autorizada (OrigenesPermitidos) recibe latidos y huellas
                    if (Uri.TryCreate(uri, UriKind.Absolute, out Uri serverUri) && IsAllowedOrigin(serverUri.GetLeftPart(UriPartial.Authority)))
                    {
                        // Set once here, before the heartbeat thread and the capture loop read it,
                        // and not changed afterwards.
                        gRemoteServerUrl = uri;
                        Console.WriteLine("=> [REMOTO] Servidor de sincronización: " + gRemoteServerUrl);
                    }
                    else
                    {
                        Console.WriteLine("=> [REMOTO] [ADVERTENCIA] Servidor no autorizado, sin sincronización: " + uri);
                    }
                }
            }
            else
            {
                Console.WriteLine("=> [REMOTO] Modo Local (Sincronización online disponible al iniciar desde la web)");
            }

            // Registrar el protocolo rápido en el Registro de Windows
            RegisterCustomProtocol();

            // Crear acceso directo interactivo en el Escritorio de Windows
            CreateDesktopShortcut();

            Console.WriteLine();

            // Iniciar Servidor HTTP local en 127.0.0.1:18500
            StartHttpServer();

            // Si hay Servidor Remoto, iniciar hilo de latido (Heartbeat) cada 3 segundos
            if (!string.IsNullOrEmpty(gRemoteServerUrl))
            {
                // Background thread, so it does not keep the process alive. It POSTs an empty JSON
                // object to the heartbeat endpoint every 3000 ms with a new WebClient each time. A
                // failed beat is swallowed, and the next one still runs after the sleep.
                new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            using (var client = new System.Net.WebClient())
                            {
                                client.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json";
                                client.UploadString(gRemoteServerUrl + "/api/zkteco-heartbeat", "POST", "{}");
                            }
                        }
                        catch (Exception)
                        {
                            // Silenciar errores de latido si el servidor está reiniciándose
                        }
                        Thread.Sleep(3000);
                    }
                })
                { IsBackground = true }.Start();

                Console.WriteLine("=> [REMOTO] Hilo de latido (Heartbeat) activo.");
            }

            // Definir carpeta de salida local (para compatibilidad retroactiva/demo)
            string outputPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../public/img/huella_actual.bmp");
            // Creates ../public/img under the executable's folder if it is missing, so the later
            // WriteAllBytes does not fail on a missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            
            Console.WriteLine("=> [WEB] Modo Archivo Activado.");
            Console.WriteLine("         Salida: " + Path.GetFullPath(outputPath) + "\n");

            try
            {
                // Init must succeed before GetDeviceCount and OpenDevice. Only device index 0 is
                // opened, even when several are attached.
                int ret = zkfp2.Init();
                if (ret == zkfp.ZKFP_ERR_OK)
                {
                    int nCount = zkfp2.GetDeviceCount();
                    if (nCount > 0)
                    {
                        mDevHandle = zkfp2.OpenDevice(0);
                        if (IntPtr.Zero != mDevHandle)
                        {
                            Console.WriteLine("=> [ZKTeco] Lector Live20R Reconocido. ¡Listo para leer!");
                            
                            // Obtener resolución real
                            byte[] paramValue = new byte[4];
                            int size = paramValue.Length;
                            // size is reset before each call because GetParameters takes it by
                            // ref. The first read fills width and the second height, each read as
                            // an Int32 from the same 4-byte buffer.
                            zkfp2.GetParameters(mDevHandle, 1, paramValue, ref size);
                            int width = BitConverter.ToInt32(paramValue, 0);

                            size = paramValue.Length;
                            zkfp2.GetParameters(mDevHandle, 2, paramValue, ref size);
                            int height = BitConverter.ToInt32(paramValue, 0);

                            // A zero or negative value from either read replaces both with
                            // 256x360; the buffers below are sized from these values, so they must
                            // be positive.
                            if (width <= 0 || height <= 0)
                            {
                                // El Live20R suele fallar devolviendo 0 en descriptor. Usar fallback seguro 256x360
                                Console.WriteLine("=> [ZKTeco] Advertencia: Resolución inválida. Forzando 256x360 genérico.");
                                width = 256;
                                height = 360;
                            }

                            Console.WriteLine($"=> [ZKTeco] Resolución detectada: {width} x {height}");

                            // Construir Encabezado BMP 8-bit Grayscale de 256 colores
                            byte[] bmpHeader = new byte[1078 + width * height];
                            // The array holds the whole file: a 14-byte file header, a 40-byte DIB
                            // header and a 256*4-byte palette, which make 1078 bytes, then
                            // width*height pixel bytes. For 256x360 that is 1078 + 92160 = 93238
                            // bytes, stored as the total size at offset 2.
                            bmpHeader[0] = 0x42; // 'B'
                            bmpHeader[1] = 0x4D; // 'M'

                            BitConverter.GetBytes(bmpHeader.Length).CopyTo(bmpHeader, 2); // Tamaño total
                            BitConverter.GetBytes(1078).CopyTo(bmpHeader, 10); // Offset de datos
                            BitConverter.GetBytes(40).CopyTo(bmpHeader, 14); // Tamaño de cabecera DIB
                            BitConverter.GetBytes(width).CopyTo(bmpHeader, 18);
                            // A positive height makes the BMP bottom-up, so the first width bytes
                            // of pixel data are drawn as the bottom row.
                            BitConverter.GetBytes(height).CopyTo(bmpHeader, 22);
                            // Offsets 26 and 28 are the low bytes of the planes and bit-count
                            // fields. Compression at offset 30 stays 0, meaning uncompressed,
                            // because the array starts zero-filled.
                            bmpHeader[26] = 1; // Planes
                            bmpHeader[28] = 8; // 8-bit grayscale!
                            // The color-count fields at 46 and 50 stay 0, which the BMP format
                            // reads as the full 256-entry palette for 8-bit images.
                            BitConverter.GetBytes(width * height).CopyTo(bmpHeader, 34);

                            // Paleta de 256 tonos de grises
                            for (int i = 0; i < 256; i++)
                            {
                                // Entry i has equal blue, green and red bytes, so pixel value i
                                // shows as gray level i; the palette starts right after the 54
                                // header bytes.
                                bmpHeader[54 + i * 4]     = (byte)i; // B
                                bmpHeader[54 + i * 4 + 1] = (byte)i; // G
                                bmpHeader[54 + i * 4 + 2] = (byte)i; // R
                                bmpHeader[54 + i * 4 + 3] = 0;       // Reserved
                            }

                            // Reused for every capture, with nSize reset to its length before each
                            // call. Its contents are not read anywhere afterwards.
                            byte[] templateBuf = new byte[2048]; // Para template biométrico interno
                            // Raw image from the reader; only its first width*height bytes are
                            // read after a capture.
                            byte[] capturedImage = new byte[width * height + 4096];

                            Console.WriteLine("=> [ZKTeco] Escaneando huellas... (Presiona Ctrl+C para salir)\n");

                            // Last status code printed, so a repeating code shows once rather than
                            // every 100 ms; a successful capture does not reset it.
                            int lastRet = -1;
                            while (true)
                            {
                                // Bombeo de mensajes para evitar que el sensor se trabe o cierre de inmediato
                                while (PeekMessage(out MSG msg, IntPtr.Zero, 0, 0, 1))
                                {
                                    // Each PeekMessage call above passes 1 (PM_REMOVE), which
                                    // takes the message off this thread's queue. The inner loop
                                    // runs until the queue is empty, and only then is the reader
                                    // polled.
                                    TranslateMessage(ref msg);
                                    DispatchMessage(ref msg);
                                }

                                try
                                {
                                    int nSize = templateBuf.Length;
                                    // On ZKFP_ERR_OK the call has filled capturedImage and
                                    // templateBuf.
                                    int resultCapture = zkfp2.AcquireFingerprint(mDevHandle, capturedImage, templateBuf, ref nSize);
                                    if (resultCapture == zkfp.ZKFP_ERR_OK)
                                    {
                                        Console.WriteLine("=> [ZKTeco] ¡Huella Escaneada Correctamente!");

                                        // Contrast Stretching (mapear rango real [mín, máx] -> [0, 255])
                                        byte[] pixels = new byte[width * height];
                                        // Pixels are copied into a fresh array before stretching.
                                        // Values of 75 or less become 0 and values of 215 or more
                                        // become 255. Values in between scale linearly with
                                        // integer division: 145 gives (70 * 255) / 140 = 17850 /
                                        // 140 = 127.
                                        Array.Copy(capturedImage, pixels, pixels.Length);

                                        for (int i = 0; i < pixels.Length; i++)
                                        {
                                            int val = pixels[i];
                                            if (val <= 75)
                                            {
                                                val = 0;
                                            }
                                            else if (val >= 215)
                                            {
                                                val = 255;
                                            }
                                            else
                                            {
                                                val = ((val - 75) * 255) / (215 - 75);
                                            }
                                            pixels[i] = (byte)val;
                                        }

                                        // Combine header + contrast pixels
                                        byte[] threadBmp = new byte[bmpHeader.Length];
                                        // A new array for each capture, so the published image and
                                        // the copies the background writers hold never change.
                                        // bmpHeader, whose pixel area stays zero, is reused as the
                                        // template.
                                        Array.Copy(bmpHeader, threadBmp, bmpHeader.Length);
                                        Array.Copy(pixels, 0, threadBmp, 1078, pixels.Length);

                                        // Update global cache thread-safely
                                        lock (gLock)
                                        {
                                            // Both fields change under one lock, so /huella never
                                            // pairs an image with another capture's timestamp.
                                            gLatestBmp = threadBmp;
                                            gLatestBmpTimestamp = DateTime.UtcNow;
                                        }

                                        // 1. Guardado local en segundo plano (compatibilidad demo legacy)
                                        ThreadPool.QueueUserWorkItem((state) => {
                                            // Runs on the thread pool so the disk write does not
                                            // hold up the next read; a failed write is dropped
                                            // without a message.
                                            try {
                                                File.WriteAllBytes(outputPath, threadBmp);
                                            } catch (Exception) { }
                                        });

                                        // 2. Subida remota en segundo plano del BMP al servidor remoto
                                        if (!string.IsNullOrEmpty(gRemoteServerUrl))
                                        {
                                            // Posts the raw BMP bytes as image/bmp to the upload
                                            // endpoint under the server URL. Success or failure is
                                            // only reported on the console, and nothing is
                                            // retried.
                                            ThreadPool.QueueUserWorkItem((state) => {
                                                try {
                                                    using (var client = new System.Net.WebClient())
                                                    {
                                                        client.Headers[System.Net.HttpRequestHeader.ContentType] = "image/bmp";
                                                        client.UploadData(gRemoteServerUrl + "/api/upload-huella-temp", "POST", threadBmp);
                                                        Console.WriteLine("=> [REMOTO] ¡Huella sincronizada en tiempo real con el servidor online!");
                                                    }
                                                } catch (Exception ex) {
                                                    Console.WriteLine("=> [REMOTO] Fallo al subir al servidor: " + ex.Message);
                                                }
                                            });
                                        }

                                        // Together with the 100 ms sleep at the end of the loop,
                                        // the next poll after a successful capture starts about
                                        // 800 ms later.
                                        Thread.Sleep(700);
                                    }
                                    else if (resultCapture != zkfp.ZKFP_ERR_CAPTURE && resultCapture != lastRet)
                                    {
                                        // ZKFP_ERR_CAPTURE results are never printed; any other
                                        // code prints only when it differs from the last one
                                        // printed.
                                        Console.WriteLine($"=> [ZKTeco] Código de estado: {resultCapture}");
                                        lastRet = resultCapture;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An exception from one read is reported, and the loop goes on
                                    // to the next poll.
                                    Console.WriteLine("\n[AVISO] Excepción en ciclo de lectura: " + ex.Message);
                                }

                                Thread.Sleep(100);
                            }
                        }
                    }
                    else
                    {
                        // With no reader, Main returns after ENTER; the HTTP and heartbeat threads
                        // are background threads and end with it.
                        Console.WriteLine("=> [ZKTeco] No hay lectores conectados. Chequea el cable USB.");
                        Console.WriteLine("\nPresiona ENTER para cerrar la ventana...");
                        Console.ReadLine();
                    }
                }
                else
                {
                    Console.WriteLine($"=> [ZKTeco] Init falló: {ret}");
                    Console.WriteLine("\nPresiona ENTER para cerrar la ventana...");
                    Console.ReadLine();
                }
            }
            catch (Exception ex)
            {
                // Any exception raised outside the inner read try lands here with this same
                // message, including one from Init, GetDeviceCount, OpenDevice or GetParameters.
                Console.WriteLine("\n[ERROR CRÍTICO] Falta una librería nativa secundaria:");
                Console.WriteLine(ex.Message);
                Console.WriteLine("\nAsegúrese de haber instalado los controladores de ZKTeco en su máquina.");
                Console.WriteLine("\nPresiona cualquier tecla para cerrar...");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Writes the zkteco-bridge scheme under HKEY_CURRENT_USER\Software\Classes on every start,
        /// so the command always points at the current executable. The empty URL Protocol value
        /// marks the key as a URL scheme. The open command passes the invoked URL as %1, which Main
        /// receives as args[0]. A failure is only reported and startup goes on.
        /// </summary>
        private static void RegisterCustomProtocol()
        {
            try
            {
                string executablePath = Process.GetCurrentProcess().MainModule.FileName;
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\zkteco-bridge"))
                {
                    key.SetValue("", "URL:zkteco-bridge Protocol");
                    key.SetValue("URL Protocol", "");

                    using (var iconKey = key.CreateSubKey("DefaultIcon"))
                    {
                        iconKey.SetValue("", $"\"{executablePath}\",1");
                    }

                    using (var commandKey = key.CreateSubKey(@"shell\open\command"))
                    {
                        commandKey.SetValue("", $"\"{executablePath}\" \"%1\"");
                    }
                }
                Console.WriteLine("=> [SISTEMA] Protocolo rápido 'zkteco-bridge://' configurado.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("=> [SISTEMA] [ADVERTENCIA] No se pudo configurar el protocolo rápido: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates Puente ZKTeco.lnk on the user's desktop only when no file of that name exists,
        /// using a PowerShell script that drives the WScript.Shell COM object. Single quotes in the
        /// paths are doubled, because PowerShell reads '' inside a single-quoted string as one
        /// quote. WaitForExit blocks startup until PowerShell ends, and the success line prints
        /// whatever its exit code.
        /// </summary>
        private static void CreateDesktopShortcut()
        {
            try
            {
                string desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string shortcutPath = Path.Combine(desktopFolder, "Puente ZKTeco.lnk");
                
                if (!File.Exists(shortcutPath))
                {
                    // Obtener las rutas locales actuales
                    string exePath = Process.GetCurrentProcess().MainModule.FileName;
                    string workingDir = AppDomain.CurrentDomain.BaseDirectory;
                    
                    // Comando de PowerShell para crear el archivo de acceso directo de Windows
                    string psScript = $"$wsh = New-Object -ComObject WScript.Shell; $shortcut = $wsh.CreateShortcut('{shortcutPath.Replace("'", "''")}'); $shortcut.TargetPath = '{exePath.Replace("'", "''")}'; $shortcut.WorkingDirectory = '{workingDir.Replace("'", "''")}'; $shortcut.Description = 'Puente de conexion para el Lector Biometrico ZKTeco Live20R'; $shortcut.IconLocation = '{exePath.Replace("'", "''")},0'; $shortcut.Save();";
                    
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + psScript + "\"",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    
                    using (Process p = Process.Start(psi))
                    {
                        p.WaitForExit();
                    }
                    
                    Console.WriteLine("=> [SISTEMA] Acceso directo 'Puente ZKTeco' creado en el Escritorio.");
                }
                else
                {
                    Console.WriteLine("=> [SISTEMA] Acceso directo en el Escritorio detectado.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("=> [SISTEMA] [ADVERTENCIA] No se pudo verificar/crear el acceso directo: " + ex.Message);
            }
        }

        private static void StartHttpServer()
        {
            new Thread(() =>
            {
                HttpListener listener = null;
                try
                {
                    listener = new HttpListener();
                    listener.Prefixes.Add("http://127.0.0.1:18500/");
                    listener.Start();
                    Console.WriteLine("=> [HTTP] Servidor local biométrico iniciado en http://127.0.0.1:18500/");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("=> [HTTP] [ADVERTENCIA] No se pudo iniciar el servidor web local: " + ex.Message);
                    Console.WriteLine("=> [HTTP] El sistema continuará operando en modo heredado de archivo local.");
                    return;
                }

                while (true)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem((state) => {
                            ProcessRequest((HttpListenerContext)state);
                        }, context);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            })
            { IsBackground = true }.Start();
        }

        // ¿Es un origen (esquema://host[:puerto]) de la aplicación web consular? Lista en OrigenesPermitidos de PuenteZKTeco.exe.config
        private static bool IsAllowedOrigin(string origin)
        {
            string[] allowed = (ConfigurationManager.AppSettings["OrigenesPermitidos"] ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return Array.Exists(allowed, o => string.Equals(o.TrimEnd('/'), origin, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Handles one request on a thread-pool thread. OPTIONS gets 200, /huella with any other
        /// method gets a copy of the latest BMP or 404, and every other path gets 404; the finally
        /// block closes the response in every case.
        /// </summary>
        private static void ProcessRequest(HttpListenerContext context)
        {
            var req = context.Request;
            var resp = context.Response;

            try
            {
                // CORS & PNA headers: solo para los orígenes de la aplicación consular autorizada
                string origin = req.Headers["Origin"];
                // Allow-Origin echoes the request's own Origin only when it is listed; other
                // origins, and requests with no Origin, get no such header, so browsers block
                // cross-origin reads. Allow-Private-Network answers the Private Network Access
                // preflight browsers send before a public page calls a loopback address.
                if (origin != null && IsAllowedOrigin(origin))
                {
                    resp.Headers.Add("Access-Control-Allow-Origin", origin);
                    resp.Headers.Add("Vary", "Origin");
                    resp.Headers.Add("Access-Control-Allow-Private-Network", "true");
                }
                resp.Headers.Add("Access-Control-Allow-Methods", "GET, OPTIONS");
                resp.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With, Access-Control-Allow-Private-Network");
                resp.Headers.Add("Access-Control-Max-Age", "86400");

                // Preflight requests end here with no body, before the path is checked.
                if (req.HttpMethod == "OPTIONS")
                {
                    resp.StatusCode = 200;
                    resp.Close();
                    return;
                }

                // Only the exact path /huella is served. The query string is not part of
                // AbsolutePath, so a cache-busting query still matches.
                string path = req.Url.AbsolutePath;

                if (path == "/huella")
                {
                    byte[] bmpToServe = null;
                    DateTime ts = DateTime.MinValue;
                    
                    // The copy is made under gLock and written out after the lock is released, so
                    // a slow client never holds the lock while the capture loop waits to publish.
                    lock (gLock)
                    {
                        if (gLatestBmp != null)
                        {
                            bmpToServe = new byte[gLatestBmp.Length];
                            Array.Copy(gLatestBmp, bmpToServe, gLatestBmp.Length);
                            ts = gLatestBmpTimestamp;
                        }
                    }

                    if (bmpToServe != null)
                    {
                        resp.ContentType = "image/bmp";
                        // ts is UTC, and the R format gives the RFC 1123 form HTTP dates use; the
                        // no-cache headers make each browser poll fetch a fresh copy.
                        resp.Headers.Add("Last-Modified", ts.ToString("R"));
                        resp.Headers.Add("Cache-Control", "no-cache, no-store, must-revalidate");
                        resp.Headers.Add("Pragma", "no-cache");
                        resp.Headers.Add("Expires", "0");
                        resp.StatusCode = 200;
                        resp.ContentLength64 = bmpToServe.Length;
                        resp.OutputStream.Write(bmpToServe, 0, bmpToServe.Length);
                    }
                    else
                    {
                        resp.StatusCode = 404;
                        byte[] err = System.Text.Encoding.UTF8.GetBytes("No fingerprint captured yet");
                        resp.ContentType = "text/plain";
                        resp.ContentLength64 = err.Length;
                        resp.OutputStream.Write(err, 0, err.Length);
                    }
                }
                else
                {
                    resp.StatusCode = 404;
                    byte[] err = System.Text.Encoding.UTF8.GetBytes("Not Found");
                    resp.ContentType = "text/plain";
                    resp.ContentLength64 = err.Length;
                    resp.OutputStream.Write(err, 0, err.Length);
                }
            }
            catch (Exception)
            {
                // Setting the status can throw once headers have been sent, for example after part
                // of the body went out, so it has its own try.
                try
                {
                    resp.StatusCode = 500;
                }
                catch { }
            }
            finally
            {
                try
                {
                    // Runs after every branch, including the OPTIONS return that already closed
                    // the response; errors here are ignored.
                    resp.Close();
                }
                catch { }
            }
        }
    }
}
