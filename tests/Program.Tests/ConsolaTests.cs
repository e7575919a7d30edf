using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace Velmera.Diagnostics.Tests
{
    /// <summary>
    /// The console program: trial gate, questions, menu, sections and the written report.
    /// </summary>
    public class ConsolaTests : IDisposable
    {
        private readonly List<string> _clavesSembradas = new List<string>();

        private RegistryKey Sembrar(string ruta)
        {
            _clavesSembradas.Add(ruta.Split('\\').Take(4).Aggregate((a, b) => a + "\\" + b));
            return Registry.LocalMachine.CreateSubKey(ruta);
        }

        public void Dispose()
        {
            foreach (string ruta in _clavesSembradas.Distinct())
                Registry.LocalMachine.DeleteSubKeyTree(ruta, false);
        }

        [Fact]
        public void PeriodoDePrueba_SeAbreSellaYBloquea()
        {
            string carpeta;
            int codigo;
            string salida = Apoyo.EjecutarPrograma("\n\nN\nN\n0\n", out carpeta, out codigo);
            Assert.Contains("OPCIONES DE RECOLECCIÓN", salida);
            string registro = VelmeraSecurityEngine.DecryptPayload(File.ReadAllBytes(Path.Combine(carpeta, "velmera.lic")), true);
            Assert.True(Math.Abs((DateTime.UtcNow - DateTime.Parse(registro).ToUniversalTime()).TotalMinutes) < 5);

            Func<double, Action<string>> registroDeHace = horas => c => File.WriteAllBytes(Path.Combine(c, "velmera.lic"),
                VelmeraSecurityEngine.EncryptLicensePayload(DateTime.UtcNow.AddHours(-horas).ToString("o")));

            salida = Apoyo.EjecutarPrograma("\n\nN\nN\n0\n", out carpeta, out codigo, registroDeHace(71));
            Assert.DoesNotContain("FINALIZADO", salida);
            Assert.Contains("OPCIONES DE RECOLECCIÓN", salida);

            salida = Apoyo.EjecutarPrograma("\n\nN\nN\n0\n", out carpeta, out codigo, registroDeHace(73));
            Assert.Contains("PERÍODO DE PRUEBA CORPORATIVA (72H) FINALIZADO", salida);
            Assert.Contains("Fecha registrada de término / evaluación:", salida);
            Assert.DoesNotContain("INGRESE EL NOMBRE", salida);

            salida = Apoyo.EjecutarPrograma("\n\nN\nN\n0\n", out carpeta, out codigo, c =>
            {
                byte[] sellado = VelmeraSecurityEngine.EncryptLicensePayload(DateTime.UtcNow.ToString("o"));
                sellado[20] ^= 0x01;
                File.WriteAllBytes(Path.Combine(c, "velmera.lic"), sellado);
            });
            Assert.Contains("FINALIZADO", salida);
            Assert.DoesNotContain("Fecha registrada", salida);
            Assert.DoesNotContain("INGRESE EL NOMBRE", salida);
        }

        [Fact]
        public void Consola_AuditoriaDeServidores_EscribeElReporteYSuHash()
        {
            string carpeta;
            int codigo;
            // Perfil inválido primero, opción de menú inválida, luego la opción 3 en la carpeta del programa.
            string salida = Apoyo.EjecutarPrograma("ACME Test S.A.\n9\n1\nN\nN\nX\n3\n2\n0\n", out carpeta, out codigo);
            Assert.Equal(0, codigo);
            Assert.Contains("Opción no válida. Ingrese 1, 2 o 3.", salida);
            Assert.Contains("Perfil Seleccionado: Stand-alone", salida);
            Assert.Contains("Opción no válida. Ingrese un número del 1 al 8, L o 0", salida);
            Assert.Contains("Empresa / Organización: ACME Test S.A.", salida);

            string hash = Regex.Match(salida, @"Firma Hash Forense \(SHA-256\): ([0-9A-F]{64})").Groups[1].Value;
            string reporte = Directory.GetFiles(carpeta, "ACME_Test_SA_Diagnostico_SRV_*.dll").Single();
            Assert.Contains(">> " + reporte, salida);
            Apoyo.VerificarReporte(reporte, hash);
        }

        [Fact]
        public void Consola_DominioSinCredencialesValidas_TerminaTrasCincoIntentos()
        {
            string carpeta;
            int codigo;
            string entrada = "ACME\n2\n\ncorp.local\nauditor\n\n" + string.Concat(Enumerable.Repeat("auditor\nclave\n", 4)) + "3\n";
            string salida = Apoyo.EjecutarPrograma(entrada, out carpeta, out codigo);
            Assert.Equal(0, codigo);
            Assert.Contains("Debe ingresar el nombre de dominio Active Directory", salida);
            Assert.Contains("Debe ingresar tanto el usuario como la contraseña", salida);
            Assert.Equal(4, Regex.Matches(salida, "Error de validación en el dominio CORP.LOCAL").Count);
            Assert.Contains("SE HAN AGOTADO LOS 5 INTENTOS", salida);
            Assert.DoesNotContain("OPCIONES DE RECOLECCIÓN", salida);
        }

        [Fact]
        public void Directorio_LeeRolesDnsDhcpDelRegistro()
        {
            using (RegistryKey k = Sembrar(@"SYSTEM\CurrentControlSet\Services\DNS\Parameters")) k.SetValue("Forwarders", new[] { "9.9.9.9", "149.112.112.112" });
            Sembrar(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\DNS Server\Zones\corp.local").Close();
            using (RegistryKey k = Sembrar(@"SYSTEM\CurrentControlSet\Services\DHCPServer\Configuration\Subnets\10.10.0.0")) k.SetValue("SubnetName", "LAN \"Sede\"");
            Sembrar(@"SYSTEM\CurrentControlSet\Services\DHCPServer\Configuration\Subnets\10.10.0.0\ReservedIPs\a").Close();
            Sembrar(@"SYSTEM\CurrentControlSet\Services\DHCPServer\Configuration\Subnets\10.10.0.0\ReservedIPs\b").Close();

            var ad = Apoyo.Seccion("AuditarActiveDirectoryInterno", "PYME_CAMPUS");
            Assert.Equal(true, ad["srv_dns_instalado"]);
            Assert.Equal(new object[] { "9.9.9.9", "149.112.112.112" }, ad["srv_dns_reenviadores"]);
            Assert.Equal(new object[] { "corp.local" }, ad["srv_dns_zonas"]);
            Assert.Equal("[ALERTA] Servicio DNS Server Instalado pero Detenido", ad["srv_dns_estado"]);
            Assert.Equal(new object[] { "10.10.0.0 (LAN \"Sede\")" }, ad["srv_dhcp_ambitos"]);
            // Sin directorio no hay políticas PSO: la lista queda vacía.
            Assert.Empty((object[])ad["pso_politicas_detectadas"]);
            Assert.Equal(2, ad["srv_dhcp_reservas_total"]);
            Assert.Equal("[ALERTA] Servicio DHCP Server Instalado pero Inactivo", ad["srv_dhcp_estado"]);

            // El perfil Stand-alone no consulta el directorio.
            var sa = Apoyo.Seccion("AuditarActiveDirectoryInterno", "STANDALONE");
            Assert.Equal(true, sa["modo_standalone"]);
            Assert.Equal("Ninguno (Modo Stand-alone)", sa["controladores_detectados"]);
        }

        [Fact]
        public void Servidores_InformaHardwareYDiscos()
        {
            // Con coma decimal (es-ES) los tamaños de disco siguen escritos como números JSON.
            var hw = Apoyo.EnCultura("es-ES", () => Apoyo.Seccion("AuditarServidorInterno"));
            Assert.Equal(Environment.OSVersion.VersionString, hw["sistema_operativo"]);
            Assert.Equal(15, hw["cpu_uso_porcentaje"]);
        }

        [Fact]
        public void Seguridad_EvaluaFirewallSmbYCifrado()
        {
            using (RegistryKey k = Sembrar(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile")) k.SetValue("EnableFirewall", 0);
            using (RegistryKey k = Sembrar(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters")) { k.SetValue("SMB1", 1); k.SetValue("RequireSecuritySignature", 1); }
            using (RegistryKey k = Sembrar(@"SYSTEM\CurrentControlSet\Services\mrxsmb10")) k.SetValue("Start", 2);
            using (RegistryKey k = Sembrar(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.0\Server")) k.SetValue("Enabled", 1);
            using (RegistryKey k = Sembrar(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Server")) k.SetValue("DisabledByDefault", 1);

            var seg = Apoyo.Seccion("AuditarSeguridadInterno");
            Assert.Equal(false, seg["firewall_activo"]);
            Assert.Equal("[ALERTA] Firewall Deshabilitado (Dominio:ON, Privado:ON, Público:OFF)", seg["firewall_estado"]);
            Assert.Equal(true, seg["smbv1_habilitado"]);
            Assert.Equal(true, seg["smb_firma_requerida"]);
            Assert.Equal(true, seg["tls10_activo"]);
            Assert.Equal(false, seg["tls12_activo"]);
            Assert.StartsWith("[ALERTA] Protocolos Obsoletos", (string)seg["estado_evaluado_cifrado"]);
            Assert.StartsWith("[ALERTA] Servidor Desactualizado (Sin parches registrados", (string)seg["estado_evaluado_parches"]);
        }

        [Fact]
        public void BasesDeDatos_DetectaInstanciasYPuertos()
        {
            using (RegistryKey k = Sembrar(@"SOFTWARE\Microsoft\Microsoft SQL Server")) k.SetValue("InstalledInstances", new[] { "MSSQLSERVER" });
            using (RegistryKey k = Sembrar(@"SOFTWARE\Microsoft\Microsoft SQL Server\MSSQLSERVER\MSSQLServer")) { k.SetValue("DefaultData", "/"); k.SetValue("DefaultLog", "/"); }

            // Un proceso llamado sqlservr (copia de sleep) aporta su memoria; la cultura es-ES usa coma decimal.
            string sqlservr = Path.Combine(Path.GetTempPath(), "velmera-" + Guid.NewGuid().ToString("N"), "sqlservr");
            Directory.CreateDirectory(Path.GetDirectoryName(sqlservr));
            File.Copy("/bin/sleep", sqlservr);
            Process proceso = Process.Start(sqlservr, "120");
            TcpListener escucha = new TcpListener(IPAddress.Loopback, 5432);
            escucha.Start();
            try
            {
                var bd = Apoyo.EnCultura("es-ES", () => Apoyo.Seccion("AuditarBasesDatosInterno"));
                Assert.True(Convert.ToDouble(bd["sql_ram_consumida_mb"]) > 0);
                Assert.Empty((object[])bd["servicios_activos"]);
                Assert.Equal(new object[] { "MSSQLSERVER" }, bd["instancias_instaladas"]);
                Assert.Equal(new object[] { "/" }, bd["rutas_mdf_datos"]);
                Assert.Contains(5432, (object[])bd["puertos_bd_abiertos"]);
                Assert.NotEqual("N/A (Sin instancias de Base de Datos detectadas)", bd["evaluacion_espacio_logs_mdf"]);
            }
            finally { escucha.Stop(); proceso.Kill(); }
        }

        [Fact]
        public void Respaldo_ParaLaVentana_EscribeConNombreElegido()
        {
            string carpeta = Path.Combine(Path.GetTempPath(), "velmera-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            string ruta, hash;
            Program.ModoGuiActivo = true;
            try
            {
                Program.EjecutarDiagnosticoParaGui("BACKUP", "BKP", "STANDALONE", "Cliente", Program.InformacionStandalone(), carpeta, out ruta, out hash, "respaldo_cliente.dll");
            }
            finally { Program.ModoGuiActivo = false; }
            Assert.Equal(Path.Combine(carpeta, "respaldo_cliente_HASH_" + hash.Substring(0, 8) + ".dll"), ruta);
            Apoyo.VerificarReporte(ruta, hash);
        }

        [Fact]
        public void CarpetaDestino_RechazaOpcionInvalidaYUsaLaDelPrograma()
        {
            string ruta = null;
            string salida = Apoyo.ConConsola("7\n2\n", () => ruta = (string)Apoyo.Llamar("SolicitarCarpetaDestino"));
            Assert.Contains("Opción no válida. Por favor, ingrese 1, 2 o 3", salida);
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'), ruta);

            string escritorio = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Apoyo.ConConsola("\n", () => ruta = (string)Apoyo.Llamar("SolicitarCarpetaDestino"));
            Assert.Equal(Directory.Exists(escritorio) ? escritorio : AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'), ruta);
        }
    }
}
