/*
 * Drives the bridge end to end through Puente: each test starts it in a fresh folder, puts fingers
 * on the stub reader and checks its console lines, the local HTTP server on port 18500 and the
 * files it leaves. A capture counts only once /huella serves a BMP whose pixel bytes match the
 * contrast-stretched input, and VerificarBmp checks the 8-bit grayscale layout around them. Sync
 * tests start the remote server stub on port 18600 before the bridge and compare what it received
 * with what the bridge served.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PuenteZKTeco.Tests
{
    public class PuenteTests
    {
        static readonly HttpClient http = new HttpClient();
        const string Huella = "http://127.0.0.1:18500/huella";

        // Estiramiento de contraste que debe aplicar el puente a cada píxel
        static byte Contraste(byte v)
        {
            // Values up to 75 become 0, values from 215 become 255, and values between scale
            // linearly with integer division: 145 gives 70*255/140 = 127.
            return (byte)(v <= 75 ? 0 : v >= 215 ? 255 : (v - 75) * 255 / 140);
        }

        // El lector y el servidor local arrancan en hilos distintos
        static void Listo(Proceso bridge)
        {
            // Esperar keeps a cursor per text, so these two lines are found whichever the bridge
            // prints first.
            bridge.Esperar("Escaneando huellas");
            bridge.Esperar("[HTTP] Servidor local");
        }

        // Repite la lectura hasta que cumpla la condición, con un límite
        static byte[] Sondear(Func<byte[]> leer, Func<byte[], bool> listo)
        {
            byte[] leido = leer();
            // At most 100 retries 100 ms apart; the last reading is returned even if never ready,
            // so the caller's assertion shows it.
            for (int i = 0; i < 100 && !listo(leido); i++)
            {
                Thread.Sleep(100);
                leido = leer();
            }
            return leido;
        }

        // El puente anuncia la huella antes de publicarla: se espera la que corresponde a este dedo
        static byte[] Capturar(Puente puente, Proceso bridge, byte[] pixeles)
        {
            puente.Dedo(pixeles);
            bridge.Esperar("¡Huella Escaneada Correctamente!");
            // Pixel data starts after the 1078 header bytes; comparing it with this finger's
            // stretched pixels rejects an image of an earlier finger that is still being served.
            return Sondear(() => http.GetAsync(Huella).Result.Content.ReadAsByteArrayAsync().Result, bmp => bmp.Skip(1078).SequenceEqual(pixeles.Select(Contraste)));
        }

        static void VerificarBmp(byte[] bmp, int ancho, int alto)
        {
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bmp, 0, 2));
            // 1078 is a 14-byte file header, a 40-byte info header and 256 four-byte palette
            // entries; the length leaves no room for row padding.
            Assert.Equal(1078 + ancho * alto, bmp.Length);
            Assert.Equal(1078, BitConverter.ToInt32(bmp, 10));
            Assert.Equal(ancho, BitConverter.ToInt32(bmp, 18));
            Assert.Equal(alto, BitConverter.ToInt32(bmp, 22));
            Assert.Equal(8, bmp[28]);
            for (int i = 0; i < 256; i++)
            {
                Assert.Equal(new byte[] { (byte)i, (byte)i, (byte)i, 0 }, bmp.Skip(54 + i * 4).Take(4));
            }
        }

        [Fact]
        public void Captura_SirveYGuardaLaUltimaHuellaConContraste()
        {
            using (var puente = new Puente())
            {
                var bridge = puente.Iniciar("8x4");
                Listo(bridge);
                // The bridge runs in App, so its ../public folder is Dir/public.
                string local = Path.Combine(puente.Dir, "public/img/huella_actual.bmp");

                // The first finger rises 0, 8, ..., 248 and the second falls 255, 247, ..., 7,
                // covering values below 75, between, and above 215.
                foreach (byte[] dedo in new[] { Enumerable.Range(0, 32).Select(i => (byte)(i * 8)).ToArray(), Enumerable.Range(0, 32).Select(i => (byte)(255 - i * 8)).ToArray() })
                {
                    byte[] bmp = Capturar(puente, bridge, dedo);
                    VerificarBmp(bmp, 8, 4);
                    Assert.Equal(dedo.Select(Contraste), bmp.Skip(1078));
                    // The saved copy may appear later than the served one, so the file is polled
                    // until it matches; a missing file reads as empty.
                    Assert.Equal(bmp, Sondear(() => File.Exists(local) ? File.ReadAllBytes(local) : new byte[0], bmp.SequenceEqual));
                }
            }
        }

        [Fact]
        public void Resolucion_SinDescriptorUsa256x360()
        {
            using (var puente = new Puente())
            {
                var bridge = puente.Iniciar();
                // Without a size the reader stub reports 0x0, which must make the bridge fall back
                // to 256x360.
                bridge.Esperar("Forzando 256x360");
                Listo(bridge);
                VerificarBmp(Capturar(puente, bridge, new byte[256 * 360]), 256, 360);
            }
        }

        [Fact]
        public async Task ServidorLocal_AntesDeCapturar()
        {
            using (var puente = new Puente())
            {
                puente.Iniciar().Esperar("[HTTP] Servidor local");

                var sinHuella = await http.GetAsync(Huella);
                Assert.Equal(404, (int)sinHuella.StatusCode);
                Assert.Equal("No fingerprint captured yet", await sinHuella.Content.ReadAsStringAsync());

                // Solo el origen de OrigenesPermitidos (PuenteZKTeco.exe.config) puede leer la huella desde el navegador
                var opciones = new HttpRequestMessage(HttpMethod.Options, Huella);
                opciones.Headers.Add("Origin", "http://127.0.0.1:18600");
                var permitido = await http.SendAsync(opciones);
                Assert.Equal(200, (int)permitido.StatusCode);
                Assert.Equal("http://127.0.0.1:18600", permitido.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal("true", permitido.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

                var ajeno = new HttpRequestMessage(HttpMethod.Get, Huella);
                // Differs from the allowed origin only by port, and no CORS header may come back
                // for it.
                ajeno.Headers.Add("Origin", "http://127.0.0.1:18601");
                var rechazado = await http.SendAsync(ajeno);
                Assert.False(rechazado.Headers.Contains("Access-Control-Allow-Origin"));
                Assert.False(rechazado.Headers.Contains("Access-Control-Allow-Private-Network"));

                var otra = await http.GetAsync("http://127.0.0.1:18500/otra");
                Assert.Equal(404, (int)otra.StatusCode);
                Assert.Equal("Not Found", await otra.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public void SinLector_AvisaYTermina()
        {
            using (var puente = new Puente())
            {
                var bridge = puente.Iniciar(lector: false);
                // The reader stub reports no device because ZKFP_SENSOR names no folder; the
                // bridge must then exit by itself within 30 seconds.
                bridge.Esperar("No hay lectores conectados");
                Assert.True(bridge.Terminar());
            }
        }

        [Fact]
        public void ErrorFatal_QuedaEnCrashLog()
        {
            using (var puente = new Puente())
            {
                // A file named public stands where the ../public folder goes, so the bridge's
                // Directory.CreateDirectory throws; the process must end and crash_log.txt next to
                // the executable must name that call.
                File.WriteAllText(Path.Combine(puente.Dir, "public"), "");
                Assert.True(puente.Iniciar().Terminar());
                Assert.Contains("Directory.CreateDirectory", File.ReadAllText(Path.Combine(puente.App, "crash_log.txt")));
            }
        }

        [Fact]
        public void Sincronizacion_LatidoYHuellaLleganAlServidorRemoto()
        {
            using (var puente = new Puente())
            {
                // The server is started and waited for first so the bridge's first heartbeat has
                // somewhere to go.
                var servidor = puente.Servidor("http://127.0.0.1:18600/");
                servidor.Esperar("iniciado");
                var bridge = puente.Iniciar("8x4", enlace: "zkteco-bridge://http%3A%2F%2F127.0.0.1%3A18600/");
                Assert.EndsWith("Servidor de sincronización: http://127.0.0.1:18600", bridge.Esperar("Servidor de sincronización"));
                servidor.Esperar("Latido recibido");
                Listo(bridge);

                byte[] bmp = Capturar(puente, bridge, new byte[32]);
                servidor.Esperar("Huella recibida");
                // The stub server saves the uploaded body in its working directory Dir; it must
                // equal the BMP served locally.
                Assert.Equal(bmp, File.ReadAllBytes(Path.Combine(puente.Dir, "huella-temp.bmp")));
            }
        }

        // Un enlace sin URL, o con un servidor fuera de OrigenesPermitidos, no sincroniza nada
        [Theory]
        [InlineData("zkteco-bridge://consulado/")]
        [InlineData("zkteco-bridge://http%3A%2F%2F127.0.0.1%3A18601/")]
        public void Sincronizacion_EnlaceSinServidorAutorizadoQuedaEnModoLocal(string enlace)
        {
            using (var puente = new Puente())
            {
                var bridge = puente.Iniciar("8x4", enlace: enlace);
                bridge.Esperar("Escaneando huellas");
                // Checked once the reader is scanning, so only output printed up to that point is
                // covered.
                Assert.DoesNotContain("Servidor de sincronización", bridge.Consola);
                Assert.DoesNotContain("Hilo de latido", bridge.Consola);
            }
        }

        [Fact]
        public void Protocolo_RegistradoEnElRegistroDelUsuario()
        {
            using (var puente = new Puente())
            {
                puente.Iniciar().Esperar("Protocolo rápido");
                // Mono keeps the per-user registry under HOME/.mono/registry, one folder per key
                // holding a values.xml, which is why Puente redirects HOME.
                string clave = Path.Combine(puente.Home, ".mono/registry/CurrentUser/software/classes/zkteco-bridge");
                Assert.Contains("name=\"URL Protocol\"", File.ReadAllText(Path.Combine(clave, "values.xml")));
                // &quot; is the XML-escaped quote, so the open command ends with a quoted %1.
                Assert.Contains("%1&quot;</value>", File.ReadAllText(Path.Combine(clave, "shell/open/command/values.xml")));
            }
        }

        [Fact]
        public void AccesoDirecto_SeCreaUnaVezEnElEscritorio()
        {
            using (var puente = new Puente())
            {
                string acceso = Path.Combine(puente.Home, "Desktop/Puente ZKTeco.lnk");
                var primera = puente.Iniciar();
                primera.Esperar("creado en el Escritorio");
                string contenido = File.ReadAllText(acceso);
                Assert.Contains(puente.App + "/\n", contenido);
                // The first bridge is stopped before the second starts, as both would use port
                // 18500.
                primera.Dispose();

                puente.Iniciar().Esperar("Acceso directo en el Escritorio detectado");
                Assert.Equal(contenido, File.ReadAllText(acceso));
            }
        }
    }
}
