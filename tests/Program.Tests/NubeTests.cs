using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Velmera.Diagnostics.Tests
{
    /// <summary>
    /// Starts the two sign-in stand-ins of stubs/ on this machine's loopback and points the
    /// program's settings at them.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        internal const string Tenant = "velmera-lab.onmicrosoft.com";
        internal const string UsuarioMs = "admin@velmera-lab.onmicrosoft.com";
        internal const string ClaveMs = "Lab-Entra-2026!";
        internal readonly string AccessKey, SecretKey;
        private readonly Process _entra, _moto;

        public StandIns()
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            stubs = Path.Combine(stubs, "stubs");

            string salida;
            _entra = Iniciar(Path.Combine(stubs, "entra_stand_in.py"), 18650, out salida);
            _moto = Iniciar(Path.Combine(stubs, "aws_sts_moto.py"), 18651, out salida);
            Match claves = Regex.Match(salida, "AWS_ACCESS_KEY_ID=(\\S+) AWS_SECRET_ACCESS_KEY=(\\S+)");
            AccessKey = claves.Groups[1].Value;
            SecretKey = claves.Groups[2].Value;
            Environment.SetEnvironmentVariable("VELMERA_MS_LOGIN_URL", "http://127.0.0.1:18650/");
            Environment.SetEnvironmentVariable("VELMERA_AWS_STS_URL", "http://127.0.0.1:18651/");
        }

        private static Process Iniciar(string script, int puerto, out string salida)
        {
            Process p = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port " + puerto)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            salida = "";
            string linea;
            while ((linea = p.StandardOutput.ReadLine()) != null && !linea.StartsWith("listo ")) salida += linea + "\n";
            Assert.NotNull(linea);
            return p;
        }

        public void Dispose()
        {
            foreach (Process p in new[] { _entra, _moto })
            {
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
        }
    }

    /// <summary>
    /// Microsoft and AWS sign-ins against their stand-ins, and the console's cloud questions.
    /// </summary>
    public class NubeTests : IClassFixture<StandIns>
    {
        private readonly StandIns _s;
        public NubeTests(StandIns s) { _s = s; }

        [Fact]
        public void Microsoft_ValidaContraElServicioDeInicioDeSesion()
        {
            string motivo;
            Assert.True(Program.ValidarConexionTenantMicrosoft(StandIns.Tenant, StandIns.UsuarioMs, StandIns.ClaveMs, out motivo), motivo);
            // Un tenant escrito como usuario@dominio se consulta por su dominio.
            Assert.True(Program.ValidarConexionTenantMicrosoft("otro@" + StandIns.Tenant, StandIns.UsuarioMs, StandIns.ClaveMs, out motivo), motivo);

            Assert.False(Program.ValidarConexionTenantMicrosoft(StandIns.Tenant, StandIns.UsuarioMs, "mala", out motivo));
            Assert.Equal("Usuario o contraseña de Microsoft Entra ID incorrectos.", motivo);
            Assert.False(Program.ValidarConexionTenantMicrosoft(StandIns.Tenant, "nadie@velmera-lab.onmicrosoft.com", StandIns.ClaveMs, out motivo));
            Assert.Equal("Usuario o contraseña de Microsoft Entra ID incorrectos.", motivo);
            Assert.False(Program.ValidarConexionTenantMicrosoft("inexistente.onmicrosoft.com", StandIns.UsuarioMs, StandIns.ClaveMs, out motivo));
            Assert.Equal("Tenant Microsoft 'inexistente.onmicrosoft.com' no encontrado.", motivo);
            Assert.False(Program.ValidarConexionTenantMicrosoft(StandIns.Tenant, "mfa.user@velmera-lab.onmicrosoft.com", "Lab-Mfa-2026!", out motivo));
            Assert.Contains("(MFA)", motivo);
            Assert.False(Program.ValidarConexionTenantMicrosoft(StandIns.Tenant, StandIns.UsuarioMs, "", out motivo));
            Assert.Equal("Los campos Usuario y Contraseña son obligatorios.", motivo);
        }

        [Fact]
        public void Aws_ValidaLaFirmaContraSts()
        {
            string motivo;
            Assert.True(Program.ValidarConexionAws("123456789012", _s.AccessKey, _s.SecretKey, out motivo), motivo);
            Assert.False(Program.ValidarConexionAws("123456789012", _s.AccessKey, _s.SecretKey + "x", out motivo));
            Assert.Equal("Secret Access Key de AWS incorrecta (firma no coincide).", motivo);
            Assert.False(Program.ValidarConexionAws("123456789012", "AKIAIOSFODNN7EXAMPLE", _s.SecretKey, out motivo));
            Assert.Equal("Access Key ID de AWS inválida o inexistente.", motivo);
            Assert.False(Program.ValidarConexionAws("123456789012", _s.AccessKey, "", out motivo));
            Assert.Equal("Los campos Access Key ID y Secret Key son obligatorios.", motivo);
        }

        private static Program.InformacionServidorAuditado Preguntar(string respuestas)
        {
            object[] args = { Program.InformacionStandalone() };
            Apoyo.ConConsola(respuestas, () => Apoyo.Llamar("SolicitarContextoCloud", args));
            return (Program.InformacionServidorAuditado)args[0];
        }

        [Fact]
        public void PreguntasCloud_DeLaConsola()
        {
            var info = Preguntar("S\n" + StandIns.Tenant + "\n" + StandIns.UsuarioMs + "\nmala\n" + StandIns.UsuarioMs + "\n" + StandIns.ClaveMs + "\n" +
                                 "si\n123456789012\n" + _s.AccessKey + "\n" + _s.SecretKey + "\n");
            Assert.True(info.MicrosoftConectado);
            Assert.Equal(StandIns.Tenant, info.TenantMicrosoft);
            Assert.Equal(StandIns.UsuarioMs, info.UsuarioMicrosoft);
            Assert.Equal(1, info.MicrosoftIntentosFallidos);
            Assert.True(info.AwsConectado);
            Assert.Equal("123456789012", info.CuentaAws);
            Assert.Equal(_s.AccessKey, info.UsuarioAws);

            // Tenant escrito en la primera pregunta, un rechazo y ENTER; AWS no solicitado.
            info = Preguntar(StandIns.Tenant + "\n" + StandIns.UsuarioMs + "\nmala\n\nN\n");
            Assert.False(info.MicrosoftConectado);
            Assert.Equal(StandIns.Tenant, info.TenantMicrosoft);
            Assert.Equal(1, info.MicrosoftIntentosFallidos);
            Assert.Equal("Se registraron 1 intentos con credenciales inválidas. El operador presionó [ENTER] para omitir la validación del Tenant.", info.MicrosoftMotivoOmision);
            Assert.Equal("Omitido por el operador (Evaluación Cloud AWS no solicitada)", info.AwsMotivoOmision);

            // Microsoft omitido con ENTER; cinco secretos erróneos agotan AWS.
            string cincoFallos = "";
            for (int i = 0; i < 5; i++) cincoFallos += _s.AccessKey + "\nmala\n";
            info = Preguntar("\nS\n123456789012\n" + cincoFallos);
            Assert.Equal("Omitido por el operador (Evaluación Cloud Microsoft no solicitada)", info.MicrosoftMotivoOmision);
            Assert.False(info.AwsConectado);
            Assert.Equal(5, info.AwsIntentosFallidos);
            Assert.Equal("Se agotaron los 5 intentos de autenticación con credenciales inválidas. Evaluación Cloud AWS omitida.", info.AwsMotivoOmision);
        }
    }
}
