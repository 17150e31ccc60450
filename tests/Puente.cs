/*
 * Sets up an isolated copy of the bridge's build output in a temporary folder and runs the bridge
 * or the remote server stub under mono, with HOME and the reader folder inside that folder. Puente
 * owns the folder and every process it starts, and its Dispose stops those processes before
 * deleting the folder. Proceso gathers a program's stdout and stderr lines under one lock, and
 * Esperar waits on that lock until a matching line arrives or 30 seconds pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Puerto fijo 18500: una prueba a la vez
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PuenteZKTeco.Tests
{
    // Carpeta temporal con una copia nueva de la salida del puente (../public y crash_log.txt caen aquí),
    // un HOME propio y la carpeta del lector sustituto; arranca los programas bajo mono como procesos.
    class Puente : IDisposable
    {
        /// <summary>
        /// Four directories above the test assembly folder; the bridge build output and the stubs
        /// folder are both found from here.
        /// </summary>
        static readonly string Raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        public readonly string Dir = Directory.CreateTempSubdirectory("puente").FullName;
        readonly List<Proceso> procesos = new List<Proceso>();
        /// <summary>
        /// Never reset, so each finger file gets a new name (dedo1, dedo2, ...) even after the
        /// reader stub has deleted the earlier ones.
        /// </summary>
        int dedos;

        public string App => Path.Combine(Dir, "app");
        public string Home => Path.Combine(Dir, "home");
        public string Sensor => Path.Combine(Dir, "sensor");

        public Puente()
        {
            string salida = Path.Combine(Raiz, "src/bin/Debug/net48");
            Directory.CreateDirectory(Sensor);
            Directory.CreateDirectory(App);
            foreach (string archivo in Directory.GetFiles(salida))
            {
                File.Copy(archivo, Path.Combine(App, Path.GetFileName(archivo)));
            }
        }

        public Proceso Iniciar(string resolucion = null, bool lector = true, string enlace = "")
        {
            var psi = new ProcessStartInfo("mono", $"PuenteZKTeco.exe {enlace}") { WorkingDirectory = App };
            psi.Environment["ZKFP_SENSOR_SIZE"] = resolucion;
            // With lector false the libzkfpcsharp stub finds no folder and reports zero devices.
            psi.Environment["ZKFP_SENSOR"] = lector ? Sensor : null;
            return Arrancar(psi);
        }

        public Proceso Servidor(string prefijo)
        {
            return Arrancar(new ProcessStartInfo("mono", $"{Raiz}/stubs/RemoteServer/bin/Debug/net48/RemoteServer.exe {prefijo}") { WorkingDirectory = Dir });
        }

        // Pone un dedo en el lector: se escribe aparte y se mueve a la carpeta
        public void Dedo(byte[] pixeles)
        {
            string archivo = Path.Combine(Dir, "dedo" + ++dedos);
            File.WriteAllBytes(archivo, pixeles);
            // Sensor lies inside Dir, so this move is a rename on the same volume and the reader
            // sees the whole file at once.
            File.Move(archivo, Path.Combine(Sensor, Path.GetFileName(archivo)));
        }

        Proceso Arrancar(ProcessStartInfo psi)
        {
            // Redirecting HOME keeps the per-user registry and the Desktop shortcut that the tests
            // inspect inside the temporary folder.
            psi.Environment["HOME"] = Home;
            psi.Environment["LANG"] = "C.UTF-8";
            psi.Environment["PATH"] = Path.Combine(Raiz, "stubs") + ":" + psi.Environment["PATH"];
            var proceso = new Proceso(psi);
            procesos.Add(proceso);
            return proceso;
        }

        public void Dispose()
        {
            // Processes are stopped before the delete so none keeps writing into Dir while it is
            // removed.
            procesos.ForEach(p => p.Dispose());
            Directory.Delete(Dir, true);
        }
    }

    // Un programa en marcha y las líneas que escribe en consola
    class Proceso : IDisposable
    {
        readonly Process proceso;
        /// <summary>
        /// Holds stdout and stderr lines in arrival order, and is the lock and monitor shared by
        /// Recibir, Consola and Esperar.
        /// </summary>
        readonly List<string> lineas = new List<string>();
        /// <summary>
        /// For each search text, the index just past the last line Esperar returned for it, so
        /// cursors for different texts move independently.
        /// </summary>
        readonly Dictionary<string, int> vistos = new Dictionary<string, int>();

        public Proceso(ProcessStartInfo psi)
        {
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            proceso = Process.Start(psi);
            proceso.OutputDataReceived += Recibir;
            proceso.ErrorDataReceived += Recibir;
            proceso.BeginOutputReadLine();
            proceso.BeginErrorReadLine();
            proceso.StandardInput.Close();
        }

        public string Consola
        {
            get { lock (lineas) { return string.Join("\n", lineas); } }
        }

        void Recibir(object sender, DataReceivedEventArgs e)
        {
            lock (lineas)
            {
                // A null entry arrives when a stream ends; it is kept, and Esperar skips it.
                // PulseAll wakes any Esperar that is waiting.
                lineas.Add(e.Data);
                Monitor.PulseAll(lineas);
            }
        }

        // Espera la siguiente línea que contenga el texto, después de la última esperada con ese texto
        public string Esperar(string texto)
        {
            var limite = DateTime.UtcNow.AddSeconds(30);
            lock (lineas)
            {
                while (true)
                {
                    // A new text starts at 0. Example: with lines "a x", "b", "c x", Esperar("x")
                    // returns "a x" and stores 1, the next call returns "c x" and stores 3, and a
                    // third call waits.
                    int i = lineas.FindIndex(vistos.GetValueOrDefault(texto), l => l != null && l.Contains(texto));
                    if (i >= 0)
                    {
                        vistos[texto] = i + 1;
                        return lineas[i];
                    }
                    Assert.True(DateTime.UtcNow < limite, $"No llegó «{texto}»:\n{Consola}");
                    // Wait releases the lock until a new line is pulsed or 500 ms pass, so the
                    // deadline is checked again.
                    Monitor.Wait(lineas, 500);
                }
            }
        }

        public bool Terminar()
        {
            return proceso.WaitForExit(30000);
        }

        public void Dispose()
        {
            try { proceso.Kill(true); } catch (InvalidOperationException) { }
            proceso.WaitForExit();
        }
    }
}
