using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Las pruebas redirigen la consola y la ventana comparte estado estático con Program: sin paralelismo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velmera.Diagnostics.Tests
{
    /// <summary>
    /// Helpers shared by the tests: the program run as a process, private members through
    /// reflection, a section's JSON, and the report file checks.
    /// </summary>
    internal static class Apoyo
    {
        internal static readonly string CarpetaPrograma = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Runs "mono Program.exe" from a fresh folder (a new trial record), typing the given
        /// input; returns the output. The folder is handed back so its files can be read.
        /// </summary>
        internal static string EjecutarPrograma(string entrada, out string carpeta, out int codigo, Action<string> preparar = null, IDictionary<string, string> entorno = null)
        {
            carpeta = Path.Combine(Path.GetTempPath(), "velmera-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            File.Copy(Path.Combine(CarpetaPrograma, "Program.exe"), Path.Combine(carpeta, "Program.exe"));
            preparar?.Invoke(carpeta);

            ProcessStartInfo psi = new ProcessStartInfo("mono", "Program.exe")
            {
                WorkingDirectory = carpeta,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            if (entorno != null) foreach (var kv in entorno) psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (Process p = Process.Start(psi))
            {
                var salida = p.StandardOutput.ReadToEndAsync();
                var errores = p.StandardError.ReadToEndAsync();
                p.StandardInput.Write(entrada);
                p.StandardInput.Close();
                Assert.True(p.WaitForExit(180000), "El programa no terminó a tiempo");
                p.WaitForExit();
                codigo = p.ExitCode;
                return salida.Result + errores.Result;
            }
        }

        internal static object Llamar(string metodo, params object[] argumentos)
        {
            MethodInfo m = typeof(Program).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            try { return m.Invoke(null, argumentos); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>Runs a section writer (Auditar*Interno) and parses what it wrote as JSON.</summary>
        internal static Dictionary<string, object> Seccion(string metodo, params object[] argumentos)
        {
            StringBuilder sb = new StringBuilder();
            Llamar(metodo, new object[] { sb }.Concat(argumentos).ToArray());
            var raiz = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject("{" + sb + "}");
            return (Dictionary<string, object>)raiz.Values.First();
        }

        /// <summary>Console input and output redirected for the span of the action.</summary>
        internal static string ConConsola(string entrada, Action accion)
        {
            TextReader inOriginal = Console.In;
            TextWriter outOriginal = Console.Out;
            StringWriter salida = new StringWriter();
            Console.SetIn(new StringReader(entrada));
            Console.SetOut(salida);
            try { accion(); }
            finally { Console.SetIn(inOriginal); Console.SetOut(outOriginal); }
            return salida.ToString();
        }

        /// <summary>Runs the function under the given culture on this thread, then restores it.</summary>
        internal static T EnCultura<T>(string cultura, Func<T> funcion)
        {
            System.Globalization.CultureInfo original = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(cultura);
            try { return funcion(); }
            finally { Thread.CurrentThread.CurrentCulture = original; }
        }

        internal static string Sha256(byte[] datos)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(datos)).Replace("-", "");
        }

        /// <summary>Checks a written report: its header, a size past the sealed key, and its hash.</summary>
        internal static void VerificarReporte(string ruta, string hashMostrado)
        {
            byte[] datos = File.ReadAllBytes(ruta);
            Assert.Equal("VELMERA-SEC-V3", Encoding.ASCII.GetString(datos, 0, 14));
            Assert.True(datos.Length > 14 + 4 + 256 + 16 + 32, "Reporte demasiado corto");
            Assert.Equal(hashMostrado, Sha256(datos));
            Assert.Contains("_HASH_" + hashMostrado.Substring(0, 8) + ".dll", Path.GetFileName(ruta));
        }

        /// <summary>Runs the body on its own STA thread, as the window would run.</summary>
        internal static void EnHiloSta(Action cuerpo)
        {
            Exception error = null;
            Thread hilo = new Thread(() => { try { cuerpo(); } catch (Exception ex) { error = ex; } });
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            Assert.True(hilo.Join(240000), "La ventana no terminó a tiempo");
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>Pumps window messages until the condition holds or the time runs out.</summary>
        internal static void EsperarQue(Func<bool> condicion, int milisegundos = 20000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condicion() && sw.ElapsedMilliseconds < milisegundos)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(condicion(), "La condición no se cumplió a tiempo");
        }
    }
}
