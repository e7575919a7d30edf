using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Velmera.Diagnostics.Tests
{
    /// <summary>
    /// The window (RensazaForm) driven through its own click and key handling, and the Linux
    /// dialog, under Xvfb.
    /// </summary>
    public class VentanaTests
    {
        private static T Campo<T>(object o, string nombre)
        {
            return (T)o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        private static object Invocar(object o, string metodo, params object[] argumentos)
        {
            MethodInfo m = o.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance);
            try { return m.Invoke(o, argumentos); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        private static void Clic(RensazaForm f, int x, int y) { Invocar(f, "ProcesarClic", new Point(x, y)); }
        private static void Tecla(RensazaForm f, Keys k) { Invocar(f, "ProcesarTecla", k); }

        /// <summary>
        /// Closes every other form (message boxes, dialogs) that opens while the window runs, and
        /// keeps the title of each.
        /// </summary>
        private static Timer CerrarOtrasVentanas(Form principal, List<string> cerradas)
        {
            Timer t = new Timer { Interval = 150 };
            t.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != principal).ToList())
                {
                    cerradas.Add(f.Text);
                    f.Close();
                }
            };
            t.Start();
            return t;
        }

        private static RensazaForm AbrirVentana()
        {
            RensazaForm f = new RensazaForm();
            f.Show();
            Application.DoEvents();
            return f;
        }

        [Fact]
        public void Paso1_ClienteYPerfil_DecidenLaPrimeraEtapa()
        {
            Apoyo.EnHiloSta(() =>
            {
                using (RensazaForm f = AbrirVentana())
                {
                    Campo<TextBox>(f, "_txtEmpresa").Text = " Banco 2026 ";
                    // Mientras se escribe el nombre, el 2 es texto; tras [TAB] elige el perfil.
                    Tecla(f, Keys.D2);
                    Assert.Equal(0, Campo<int>(f, "_selectedProfileIdx"));
                    Message m = new Message();
                    Invocar(f, "ProcessCmdKey", m, Keys.Tab);
                    Tecla(f, Keys.D2);
                    Assert.Equal(1, Campo<int>(f, "_selectedProfileIdx"));
                    Clic(f, 500, 298 + 2 * 84 + 30);
                    Assert.Equal(2, Campo<int>(f, "_selectedProfileIdx"));

                    Tecla(f, Keys.Enter);
                    Assert.Equal("Banco 2026", Campo<string>(f, "_empresaCliente"));
                    Assert.Equal(1, Campo<int>(f, "_pantalla"));
                    Assert.Equal(0, Campo<int>(f, "_credStage"));

                    // Retroceder vuelve al paso 1; el perfil Stand-alone empieza en la etapa Microsoft.
                    Clic(f, 700, 600);
                    Assert.Equal(0, Campo<int>(f, "_pantalla"));
                    Clic(f, 500, 298 + 30);
                    Clic(f, 580, 600);
                    Assert.Equal(1, Campo<int>(f, "_credStage"));
                    Clic(f, 700, 600);
                    Assert.Equal(0, Campo<int>(f, "_pantalla"));
                }
            });
        }

        [Fact]
        public void Credenciales_IntentosOmisionYRetroceso()
        {
            Apoyo.EnHiloSta(() =>
            {
                using (RensazaForm f = AbrirVentana())
                {
                    Clic(f, 500, 298 + 84 + 30);
                    Tecla(f, Keys.Enter);
                    Action validar = () =>
                    {
                        Clic(f, 200, 600);
                        Apoyo.EsperarQue(() => !Campo<bool>(f, "_isValidatingCredentials"));
                    };

                    // Directorio: en Mono el enlace LDAP falla y consume un intento.
                    Campo<TextBox>(f, "_txtDominio").Text = "corp.local";
                    Campo<TextBox>(f, "_txtUsuario").Text = "auditor";
                    Campo<CleanPasswordTextBox>(f, "_txtPassword").Text = "clave";
                    validar();
                    Assert.Equal(4, Campo<int>(f, "_credAttemptsLeft"));
                    Assert.StartsWith("[!] ", Campo<string>(f, "_credErrorMsg"));
                    Assert.Equal("", Campo<CleanPasswordTextBox>(f, "_txtPassword").Text);
                    Tecla(f, Keys.Enter);
                    Assert.Equal(1, Campo<int>(f, "_credStage"));

                    // Microsoft: cinco rechazos agotan la etapa con el motivo de la consola.
                    Campo<TextBox>(f, "_txtDominio").Text = "velmera-lab.onmicrosoft.com";
                    for (int i = 0; i < 5; i++) validar();
                    Assert.Equal(2, Campo<int>(f, "_credStage"));
                    var info = Campo<Program.InformacionServidorAuditado>(f, "_info");
                    Assert.Equal(5, info.MicrosoftIntentosFallidos);
                    Assert.Equal("Se agotaron los 5 intentos de autenticación con credenciales inválidas. Evaluación Cloud Microsoft omitida.", info.MicrosoftMotivoOmision);
                    Assert.Equal("velmera-lab.onmicrosoft.com", info.TenantMicrosoft);
                    Assert.False(info.MicrosoftConectado);

                    // AWS: un rechazo y luego Omitir.
                    validar();
                    Assert.Contains("Los campos Access Key ID y Secret Key son obligatorios.", Campo<string>(f, "_credErrorMsg"));
                    Clic(f, 500, 600);
                    info = Campo<Program.InformacionServidorAuditado>(f, "_info");
                    Assert.Equal(1, info.AwsIntentosFallidos);
                    Assert.Equal("Se registraron 1 intentos con credenciales inválidas. El operador presionó [ENTER] para omitir la validación de AWS.", info.AwsMotivoOmision);
                    Assert.Equal(2, Campo<int>(f, "_pantalla"));

                    // Retroceder: paso 2 → AWS → Microsoft → Directorio → paso 1.
                    Clic(f, 780, 600);
                    Assert.Equal(2, Campo<int>(f, "_credStage"));
                    Clic(f, 700, 600);
                    Assert.Equal(1, Campo<int>(f, "_credStage"));
                    Tecla(f, Keys.Enter);
                    info = Campo<Program.InformacionServidorAuditado>(f, "_info");
                    Assert.Equal("Omitido por el operador (Evaluación Cloud Microsoft no solicitada)", info.MicrosoftMotivoOmision);
                    Assert.Equal(0, info.MicrosoftIntentosFallidos);
                    Clic(f, 700, 600);
                    Clic(f, 700, 600);
                    Assert.Equal(0, Campo<int>(f, "_credStage"));
                    Clic(f, 700, 600);
                    Assert.Equal(0, Campo<int>(f, "_pantalla"));
                }
            });
        }

        [Fact]
        public void Paso2_SeleccionCategoriaLinuxYSalida()
        {
            Apoyo.EnHiloSta(() =>
            {
                using (RensazaForm f = AbrirVentana())
                {
                    List<string> cerradas = new List<string>();
                    Timer t = CerrarOtrasVentanas(f, cerradas);
                    Tecla(f, Keys.Enter);
                    Tecla(f, Keys.Enter);
                    Tecla(f, Keys.Enter);
                    Assert.Equal(2, Campo<int>(f, "_pantalla"));

                    // Sin selección no se inicia.
                    Tecla(f, Keys.Enter);
                    Assert.Equal(2, Campo<int>(f, "_pantalla"));

                    Tecla(f, Keys.D3);
                    Clic(f, 300, 178 + 0 * 40 + 10);
                    Tecla(f, Keys.D5);
                    Clic(f, 300, 178 + 4 * 40 + 10);
                    string codigo = null;
                    object[] args = { codigo };
                    Assert.Equal("ACTIVEDIRECTORY_SERVIDORES", Invocar(f, "CategoriaSeleccionada", args));
                    Assert.Equal("AD_SRV", args[0]);
                    Tecla(f, Keys.D8);
                    Assert.Equal("TODO", Invocar(f, "CategoriaSeleccionada", args));
                    Assert.Equal("INTEGRAL", args[0]);

                    Tecla(f, Keys.L);
                    Assert.Contains(cerradas, c => c.Contains("Auditoría Forense Remota Linux"));
                    Assert.Equal(3, Campo<List<int>>(f, "_selectedDiagIndices").Count);

                    Tecla(f, Keys.D0);
                    Assert.True(f.IsDisposed || !f.Visible);
                    t.Stop();
                }
            });
        }

        [Fact]
        public void Progreso_EjecutaLaAuditoriaYMuestraRutaYHash()
        {
            Apoyo.EnHiloSta(() =>
            {
                using (RensazaForm f = AbrirVentana())
                {
                    List<string> cerradas = new List<string>();
                    Timer t = CerrarOtrasVentanas(f, cerradas);
                    List<int> avances = new List<int>();
                    Tecla(f, Keys.Enter);
                    Tecla(f, Keys.Enter);
                    Tecla(f, Keys.Enter);
                    Tecla(f, Keys.D3);
                    DateTime inicio = DateTime.Now.AddSeconds(-1);
                    Clic(f, 500, 600);
                    Assert.Equal(3, Campo<int>(f, "_pantalla"));
                    Assert.True(Program.ModoGuiActivo);
                    Apoyo.EsperarQue(() => { avances.Add(Campo<int>(f, "_progressPct")); return Campo<int>(f, "_pantalla") == 2 && cerradas.Count > 0; }, 60000);
                    t.Stop();

                    Assert.Contains("VELMERA - Diagnóstico Completado", cerradas);
                    Assert.Equal(100, avances.Max());
                    string escritorio = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    string carpeta = Directory.Exists(escritorio) ? escritorio : AppDomain.CurrentDomain.BaseDirectory;
                    string reporte = new DirectoryInfo(carpeta).GetFiles("*_Diagnostico_SRV_*.dll").Where(a => a.LastWriteTime >= inicio).Single().FullName;
                    string hash = Apoyo.Sha256(File.ReadAllBytes(reporte));
                    Apoyo.VerificarReporte(reporte, hash);
                    File.Delete(reporte);
                    Program.ModoGuiActivo = false;
                    Program.OnGuiProgress = null;
                }
            });
        }

        [Fact]
        public void DialogoLinux_ExigeElHost()
        {
            Apoyo.EnHiloSta(() =>
            {
                using (LinuxRemoteAuditDialog d = new LinuxRemoteAuditDialog())
                {
                    d.Show();
                    List<string> cerradas = new List<string>();
                    Timer t = CerrarOtrasVentanas(d, cerradas);
                    Button conectar = Campo<Button>(d, "_btnConnect");
                    Campo<TextBox>(d, "_txtHost").Text = "   ";
                    conectar.PerformClick();
                    Assert.Equal(DialogResult.None, d.DialogResult);
                    Campo<TextBox>(d, "_txtHost").Text = "srv-linux-01";
                    conectar.PerformClick();
                    Assert.Equal(DialogResult.OK, d.DialogResult);
                    Assert.Equal(new[] { "VELMERA", "VELMERA - Auditoría Linux" }, cerradas);
                    t.Stop();
                }
            });
        }
    }
}
