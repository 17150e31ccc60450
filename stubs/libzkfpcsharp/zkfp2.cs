// Sustituto de libzkfpcsharp.dll (contenedor C# del SDK de ZKTeco) y del lector Live20R detrás de él.
// El lector es la carpeta que nombra la variable de entorno ZKFP_SENSOR; cada archivo puesto en ella es un dedo
// sobre el sensor: píxeles grises de 8 bits, fila por fila. ZKFP_SENSOR_SIZE ("256x360") es la resolución informada.
using System;
using System.IO;
using System.Linq;

namespace libzkfpcsharp
{
    public class zkfp
    {
        public const int ZKFP_ERR_OK = 0;
        public const int ZKFP_ERR_CAPTURE = -8; // Ninguna huella capturada
    }

    public class zkfp2
    {
        private static string Carpeta
        {
            get { return Environment.GetEnvironmentVariable("ZKFP_SENSOR"); }
        }

        public static int Init()
        {
            return zkfp.ZKFP_ERR_OK;
        }

        public static int GetDeviceCount()
        {
            return Directory.Exists(Carpeta) ? 1 : 0;
        }

        public static IntPtr OpenDevice(int index)
        {
            return new IntPtr(index + 1);
        }

        // Código 1: ancho; código 2: alto. Sin ZKFP_SENSOR_SIZE ambos son 0, como un Live20R que falla.
        public static int GetParameters(IntPtr devHandle, int code, byte[] paramValue, ref int size)
        {
            string[] resolucion = (Environment.GetEnvironmentVariable("ZKFP_SENSOR_SIZE") ?? "0x0").Split('x');
            BitConverter.GetBytes(int.Parse(resolucion[code - 1])).CopyTo(paramValue, 0);
            size = 4;
            return zkfp.ZKFP_ERR_OK;
        }

        // Toma el dedo más antiguo de la carpeta, copia sus píxeles a la imagen y lo retira del sensor
        public static int AcquireFingerprint(IntPtr devHandle, byte[] imgBuffer, byte[] template, ref int size)
        {
            FileInfo dedo = new DirectoryInfo(Carpeta).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).FirstOrDefault();
            if (dedo == null)
            {
                return zkfp.ZKFP_ERR_CAPTURE;
            }

            byte[] pixeles = File.ReadAllBytes(dedo.FullName);
            Array.Copy(pixeles, imgBuffer, Math.Min(pixeles.Length, imgBuffer.Length));
            dedo.Delete();
            // Unlike the SDK, which fills the template buffer and its size on a capture, this stub
            // leaves the template untouched.
            size = 0; // El puente nunca lee la plantilla
            return zkfp.ZKFP_ERR_OK;
        }
    }
}
