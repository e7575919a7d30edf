using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using Xunit;

namespace Velmera.Diagnostics.Tests
{
    /// <summary>
    /// Network and cloud audits, run only inside the network lab (tests/lab.sh), where the
    /// gateway, DNS server and fixed internet addresses are the project's own test host.
    /// </summary>
    public class RedLabTests : IDisposable
    {
        private const string HostDePruebas = "10.77.0.1";

        public RedLabTests()
        {
            // Sin el laboratorio estas pruebas saldrían a la red de esta máquina: no se ejecutan.
            Assert.True(HostDePruebas == (string)Apoyo.Llamar("ObtenerDefaultGateway"), "Ejecute las pruebas dentro del laboratorio: tests/lab.sh run ...");
            Program.ModoGuiActivo = true;
        }

        public void Dispose() { Program.ModoGuiActivo = false; }

        [Fact]
        public void Red_StandaloneYBancario_ContraElHostDePruebas()
        {
            var red = Apoyo.Seccion("AuditarRedInterno", "STANDALONE");
            Assert.Equal(HostDePruebas, red["gateway_ip"]);
            Assert.Equal(new object[] { HostDePruebas }, ((System.Collections.Generic.Dictionary<string, object>)red["interfaces_activas"])["servidores_dns"]);
            Assert.Equal(true, red["ping_gateway_exitoso"]);
            Assert.Equal(0, Convert.ToInt32(red["gateway_perdida_pct"]));
            Assert.Equal(64, red["gateway_ttl"]);
            Assert.Equal(true, red["ping_internet_8888"]);
            Assert.Equal(true, red["ping_cloudflare_1111"]);
            Assert.Equal(true, red["resolucion_dns_ok"]);
            Assert.StartsWith("Salto 1: 8.8.8.8", (string)((object[])red["traceroute_saltos"]).Single());
            Assert.Equal("Enlace Local Stand-alone: Salida a Internet Operativa", red["contingencia_detalle"]);
            Assert.Equal(true, red["red_plana_sin_segmentacion"]);

            var banca = Apoyo.Seccion("AuditarRedInterno", "MULTI_SEDE_BANCARIO");
            Assert.Equal("Sitio de Contingencia (DR Site): Enlace Óptimo (< 50ms)", banca["contingencia_detalle"]);
            Assert.Equal(true, banca["contingencia_enlace_ok"]);
            Assert.Equal(false, banca["red_plana_sin_segmentacion"]);

            // Con el ICMP bloqueado en el host de pruebas y el 443 abierto, solo se mide la latencia TCP.
            EnHostDePruebas("sysctl -qw net.ipv4.icmp_echo_ignore_all=1").WaitForExit();
            Process escucha = EnHostDePruebas("python3 -m http.server 443 --bind 8.8.8.8");
            try
            {
                Apoyo.EsperarQue(() => { try { using (new TcpClient("8.8.8.8", 443)) return true; } catch { return false; } });
                var ping = (Program.MetricasPingDetalladas)Apoyo.Llamar("ProbarPingMuestreo", "8.8.8.8", 2, 10, 0, 10, "Prueba");
                Assert.True(ping.Exitoso);
                Assert.Equal(0, ping.PaquetesRecibidos);
                Assert.Equal(100.0, ping.PerdidaPorcentaje);
                Assert.Equal(0, ping.TtlPromedio);
                Assert.Equal(0.0, ping.JitterMs);
            }
            finally
            {
                escucha.Kill();
                EnHostDePruebas("sysctl -qw net.ipv4.icmp_echo_ignore_all=0").WaitForExit();
            }
        }

        private static Process EnHostDePruebas(string comando)
        {
            return Process.Start(new ProcessStartInfo("ip", "netns exec velmera-test " + comando) { UseShellExecute = false });
        }

        [Fact]
        public void Nube_TenantYCuentaConectadosUOmitidos()
        {
            Program.InformacionServidorAuditado info = Program.InformacionStandalone();
            info.TenantMicrosoft = "velmera-lab.onmicrosoft.com";
            info.MicrosoftConectado = true;
            info.CuentaAws = "123456789012";
            info.AwsConectado = true;
            var ms = Apoyo.Seccion("AuditarCloudMicrosoftInterno", info);
            Assert.Equal(true, ms["evaluado"]);
            // Sin dsregcmd el equipo no figura unido, y nada escucha en el 443 del host de pruebas.
            Assert.Equal(false, ms["entra_id_vinculado"]);
            Assert.Equal("NO", ms["azure_ad_joined"]);
            Assert.Equal("[ALERTA] Equipo no vinculado a Entra ID (velmera-lab.onmicrosoft.com)", ms["estado_evaluado_entra_id"]);
            Assert.Equal(false, ms["conectividad_login_ms_ok"]);
            Assert.Equal(0, ms["latencia_login_ms"]);
            var aws = Apoyo.Seccion("AuditarCloudAwsInterno", info);
            Assert.Equal(true, aws["evaluado"]);
            Assert.Equal("123456789012", aws["cuenta_aws"]);
            Assert.Equal(false, aws["conectividad_aws_ok"]);
            Assert.Equal(0, aws["latencia_aws_ms"]);

            info = Program.InformacionStandalone();
            info.MicrosoftIntentosFallidos = 5;
            info.MicrosoftMotivoOmision = "Se agotaron los 5 intentos";
            info.AwsMotivoOmision = "Omitido por el operador (Evaluación Cloud AWS no solicitada)";
            ms = Apoyo.Seccion("AuditarCloudMicrosoftInterno", info);
            Assert.Equal(false, ms["evaluado"]);
            Assert.Equal(5, ms["intentos_fallidos"]);
            Assert.Equal("Se agotaron los 5 intentos", ms["motivo_no_evaluado"]);
            aws = Apoyo.Seccion("AuditarCloudAwsInterno", info);
            Assert.Equal(false, aws["evaluado"]);
            Assert.Equal("Omitido por el operador (Evaluación Cloud AWS no solicitada)", aws["motivo_no_evaluado"]);
        }

        [Fact]
        public void Integral_EscribeElReporteCompletoYSuHash()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "velmera-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            string ruta, hash;
            Program.EjecutarDiagnosticoParaGui("TODO", "INTEGRAL", "PYME_CAMPUS", "Cliente Lab", Program.InformacionStandalone(), carpeta, out ruta, out hash);
            Assert.StartsWith(Path.Combine(carpeta, "Cliente_Lab_Diagnostico_INTEGRAL_"), ruta);
            Apoyo.VerificarReporte(ruta, hash);
        }
    }
}
