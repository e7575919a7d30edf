/*
 * Builds two JSON object fragments in a shared StringBuilder. The first describes the host's
 * directory role: domain membership, domain controller services, DNS and DHCP server settings, DFS
 * and replication health, and password settings objects. The second describes SQL Server instances
 * and their data and log folders, free space on those drives, common database ports, running
 * database services and the memory used by sqlservr processes. Each method writes its key line,
 * its fields and a closing "  }" with no trailing comma or newline, so the caller adds the
 * separators. Most probes sit in empty catch blocks, so a failed probe keeps its default value
 * instead of stopping the report. A separate helper turns Schannel protocol registry flags into a
 * yes/no answer.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.DirectoryServices;
using Service = System.ServiceProcess;

namespace Velmera.Diagnostics
{
    internal partial class Program
    {
        // Auditoría de Directorio Activo Interno mediante ServiceController
        private static void AuditarActiveDirectoryInterno(StringBuilder sb, string perfilEmpresa)
        {
            // Opens the object under its key. The matching "  }" at either exit closes it without
            // a newline.
            sb.AppendLine("  \"diagnostico_active_directory\": {");

            // Flujo para servidores stand-alone
            if (perfilEmpresa == "STANDALONE")
            {
                // In the standalone profile only the DNS and DHCP services are checked. The domain
                // fields are written as fixed false or empty values, and the method returns before
                // the registry, repadmin and LDAP probes. The profile test is ordinal and
                // case-sensitive, so "standalone" in lower case takes the domain path.
                bool subsistemaDnsActivo = false;
                bool roleDnsInstalado = false;
                bool subsistemaDhcpActivo = false;
                bool roleDhcpInstalado = false;

                // If GetServices throws, all four flags stay false, and both status texts then
                // report the role as not hosted on this machine.
                try
                {
                    // Auditoría con ServiceController
                    Service.ServiceController[] serviciosStandalone = Service.ServiceController.GetServices();
                    foreach (Service.ServiceController sc in serviciosStandalone)
                    {
                        // If the service exists, the role counts as installed. It counts as active
                        // only when its status is Running, so Stopped, Paused or a pending state
                        // all report inactive.
                        if (sc.ServiceName.Equals("DNS", StringComparison.OrdinalIgnoreCase))
                        {
                            roleDnsInstalado = true;
                            subsistemaDnsActivo = (sc.Status == Service.ServiceControllerStatus.Running);
                        }
                        if (sc.ServiceName.Equals("DHCPServer", StringComparison.OrdinalIgnoreCase))
                        {
                            roleDhcpInstalado = true;
                            subsistemaDhcpActivo = (sc.Status == Service.ServiceControllerStatus.Running);
                        }
                    }
                }
                catch { }

                // This key set differs from the domain branch. It adds modo_standalone and omits
                // dominio_detectado and the two pso fields, so readers of the report must accept
                // both shapes.
                sb.AppendLine("    \"modo_standalone\": true,");
                sb.AppendLine("    \"unido_a_dominio\": false,");
                sb.AppendLine("    \"es_controlador_dominio\": false,");
                sb.AppendLine("    \"servicio_ntds_activo\": false,");
                sb.AppendLine("    \"servicio_netlogon_activo\": false,");
                // servicio_dns_activo and srv_dns_activo always carry the same flag. The DHCP pair
                // below works the same way.
                sb.AppendLine("    \"servicio_dns_activo\": " + (subsistemaDnsActivo ? "true" : "false") + ",");
                sb.AppendLine("    \"srv_dns_instalado\": " + (roleDnsInstalado ? "true" : "false") + ",");
                sb.AppendLine("    \"srv_dns_activo\": " + (subsistemaDnsActivo ? "true" : "false") + ",");
                sb.AppendLine("    \"srv_dns_reenviadores\": [],");
                sb.AppendLine("    \"srv_dns_zonas\": [],");
                // There are three outcomes. If the role is not installed, the text says the
                // service is not hosted here. If it is installed and running, the text is OK. If
                // it is installed but not running, the text is an alert.
                sb.AppendLine("    \"srv_dns_estado\": \"" + (roleDnsInstalado ? (subsistemaDnsActivo ? "[OK] Servidor DNS Local Activo" : "[ALERTA] Servidor DNS Local Inactivo") : "Servicio DNS no alojado en este host") + "\",");
                sb.AppendLine("    \"servicio_dhcp_activo\": " + (subsistemaDhcpActivo ? "true" : "false") + ",");
                sb.AppendLine("    \"srv_dhcp_instalado\": " + (roleDhcpInstalado ? "true" : "false") + ",");
                sb.AppendLine("    \"srv_dhcp_activo\": " + (subsistemaDhcpActivo ? "true" : "false") + ",");
                sb.AppendLine("    \"srv_dhcp_ambitos\": [],");
                sb.AppendLine("    \"srv_dhcp_reservas_total\": 0,");
                sb.AppendLine("    \"srv_dhcp_estado\": \"" + (roleDhcpInstalado ? (subsistemaDhcpActivo ? "[OK] Servidor DHCP Local Activo" : "[ALERTA] Servidor DHCP Local Inactivo") : "Servicio DHCP no alojado localmente (Gestionado en Router / Gateway)") + "\",");
                sb.AppendLine("    \"servicio_dfs_activo\": false,");
                sb.AppendLine("    \"servicio_dfsr_activo\": false,");
                sb.AppendLine("    \"estado_dfs\": \"No aplicable - Servidor autónomo (Sin DC)\",");
                sb.AppendLine("    \"sysvol_compartido\": false,");
                sb.AppendLine("    \"estado_replicacion\": \"No aplicable - Servidor autónomo (Sin DC)\",");
                // This is the last field, so it has no trailing comma. The closing brace follows
                // without a newline.
                sb.AppendLine("    \"controladores_detectados\": \"Ninguno (Modo Stand-alone)\"");
                sb.Append("  }");
                return;
            }

            // Detectando Active Directory, DNS, DHCP, Réplicas y PSO
            string dominio = Environment.UserDomainName;
            // Domain membership is inferred from the process user's domain name. When it equals
            // the machine name, the account is local, so a local account on a member server
            // reports false.
            bool adHabilitado = !dominio.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            
            // Every flag starts false, so a failed service enumeration reports all of these
            // services as stopped.
            bool ntdsInstalado = false;
            bool ntdsRunning = false;
            bool netlogonRunning = false;
            bool dnsRunning = false;
            bool dhcpRunning = false;
            bool dfsRunning = false;
            bool dfsrRunning = false;

            // Auditoría con ServiceController
            try
            {
                // Each flag is overwritten by the last service whose name matches. The DFSR and
                // NtFrs names share one flag, so if both exist, the one enumerated later decides
                // its value.
                Service.ServiceController[] serviciosAD = Service.ServiceController.GetServices();
                foreach (Service.ServiceController sc in serviciosAD)
                {
                    // NTDS is the only service that records installation separately from running.
                    // The domain controller test uses both values.
                    if (sc.ServiceName.Equals("NTDS", StringComparison.OrdinalIgnoreCase)) { ntdsInstalado = true; ntdsRunning = (sc.Status == Service.ServiceControllerStatus.Running); }
                    if (sc.ServiceName.Equals("Netlogon", StringComparison.OrdinalIgnoreCase)) netlogonRunning = (sc.Status == Service.ServiceControllerStatus.Running);
                    if (sc.ServiceName.Equals("DNS", StringComparison.OrdinalIgnoreCase)) dnsRunning = (sc.Status == Service.ServiceControllerStatus.Running);
                    if (sc.ServiceName.Equals("DHCPServer", StringComparison.OrdinalIgnoreCase)) dhcpRunning = (sc.Status == Service.ServiceControllerStatus.Running);
                    if (sc.ServiceName.Equals("Dfs", StringComparison.OrdinalIgnoreCase)) dfsRunning = (sc.Status == Service.ServiceControllerStatus.Running);
                    if (sc.ServiceName.Equals("DFSR", StringComparison.OrdinalIgnoreCase) || sc.ServiceName.Equals("NtFrs", StringComparison.OrdinalIgnoreCase)) dfsrRunning = (sc.Status == Service.ServiceControllerStatus.Running);
                }
            }
            catch { }

            // Detección de si es Controlador de Dominio (DC) alojado localmente
            bool esControladorDominio = ntdsInstalado && ntdsRunning;

            // Auditoría de carpeta SYSVOL compartida
            bool sysvolCompartido = false;
            // Only the existence of the SYSVOL\sysvol folder under the Windows directory is
            // tested, for example C:\Windows\SYSVOL\sysvol. Whether it is shared is not queried.
            try
            {
                string pathSYSVOL = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SYSVOL", "sysvol");
                if (Directory.Exists(pathSYSVOL))
                {
                    sysvolCompartido = true;
                }
            }
            catch { }

            // Evaluación Profunda de Replicación (DFSR / FRS / Repadmin)
            string estadoReplicacion = "N/A (Equipo Autónomo / Sin rol de Controlador de Dominio)";
            // repadmin runs only when NTDS is running. Member servers get a fixed text naming the
            // domain, and other machines keep the N/A default.
            if (esControladorDominio)
            {
                try
                {
                    // Output is redirected and no shell or window is used, so the summary text can
                    // be read directly from the stream.
                    using (Process process = Process.Start(new ProcessStartInfo("repadmin.exe", "/replsummary") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true }))
                    {
                        // ReadToEnd blocks until repadmin closes its output, so the 3-second wait
                        // applies only after the output is complete. If the process still has not
                        // exited, reading ExitCode throws, and the catch below sets the DFSR-based
                        // text.
                        string repadminOutput = process.StandardOutput.ReadToEnd();
                        process.WaitForExit(3000);
                        // Un conteo de fallos distinto de cero ("3 /   5") marca errores de replicación,
                        // sea cual sea el código de salida; "0 /" en cada fila es replicación sana.
                        bool fallosReplicacion = System.Text.RegularExpressions.Regex.IsMatch(repadminOutput, @"\b[1-9]\d*\s+/\s+\d");
                        // The branch order decides the result. With no failure count and at least
                        // one "0 /" row, the status is synchronized. With no failure count and no
                        // such row but exit code 0, the status is "service active". Anything else
                        // is an alert. For example, empty output with exit code 0 lands in the
                        // second branch.
                        if (!fallosReplicacion && repadminOutput.Contains("0 /"))
                        {
                            estadoReplicacion = "[OK] Replicación de Dominio Sincronizada y Saludable";
                        }
                        else if (!fallosReplicacion && process.ExitCode == 0)
                        {
                            estadoReplicacion = "[OK] Servicio de Replicación Activo";
                        }
                        else
                        {
                            estadoReplicacion = "[ALERTA] Errores Detectados en Replicación de Directorio Activo";
                        }
                    }
                }
                catch { estadoReplicacion = dfsrRunning ? "[OK] Replicación DFSR en Ejecución" : "[ALERTA] Verificar Servicio DFSR de Replicación"; }
            }
            else if (adHabilitado)
            {
                // A domain member that is not a controller reports the domain name and treats
                // replication as handled by the controllers.
                estadoReplicacion = "[OK] Conectado al Dominio " + dominio + " (Replicación gestionada en Controladores de Dominio)";
            }

            // Estado D.F.S. y DFSR
            string estadoDFS = (dfsRunning && dfsrRunning) ? "[OK] Espacio de Nombres DFS y Replicación DFSR Operativos" : (dfsRunning ? "[OK] Espacio de Nombres DFS Activo" : (dfsrRunning ? "[OK] Replicación DFSR Activa" : "No configurado / Standalone"));

            // Identificación de Controladores de Dominio activos
            string controladoresDetectados = esControladorDominio ? Environment.MachineName : (adHabilitado ? dominio + " (Controlador de Dominio Primario)" : "Ninguno (Standalone)");

            // OBTENER CONFIGURACIÓN DE DNS (Forwarders y Zonas AD)
            bool dnsServiceInstalled = dnsRunning;
            // Forwarders and zones are collected without duplicates. An empty list becomes an
            // empty JSON array in the output.
            List<string> forwarders = new List<string>();
            List<string> dnsZones = new List<string>();
            string dnsEstado = "N/A (Rol Servidor DNS no alojado localmente)";
            try
            {
                // If the DNS Parameters key exists, DNS counts as installed even when the service
                // is stopped. This drives the "installed but stopped" alert below.
                using (RegistryKey keyDNS = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\DNS\Parameters"))
                {
                    if (keyDNS != null)
                    {
                        dnsServiceInstalled = true;
                        object fwVal = keyDNS.GetValue("Forwarders");
                        // Forwarders may be stored as a multi-string or as one string.
                        // Multi-string entries are trimmed and de-duplicated. A single string is
                        // split on spaces, commas and semicolons, so "a, b;a" yields a and b.
                        if (fwVal is string[])
                        {
                            foreach (string f in (string[])fwVal)
                            {
                                if (!string.IsNullOrEmpty(f) && !forwarders.Contains(f.Trim())) forwarders.Add(f.Trim());
                            }
                        }
                        else if (fwVal is string && !string.IsNullOrEmpty((string)fwVal))
                        {
                            string[] parts = ((string)fwVal).Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string p in parts) { if (!forwarders.Contains(p.Trim())) forwarders.Add(p.Trim()); }
                        }
                    }
                }

                // Zone names are taken from the subkey names. Both registry reads share one try
                // block, so an exception while reading forwarders also skips the zone list.
                using (RegistryKey keyDNSZones = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\DNS Server\Zones"))
                {
                    if (keyDNSZones != null)
                    {
                        string[] listaZonas = keyDNSZones.GetSubKeyNames();
                        if (listaZonas != null)
                        {
                            foreach (string z in listaZonas)
                            {
                                if (!dnsZones.Contains(z)) dnsZones.Add(z);
                            }
                        }
                    }
                }
            }
            catch { }

            // The status has a fixed priority. A running server is OK if it has forwarders, for
            // example "(Reenviadores: a, b | 3 Zonas AD)", and an alert if it has none. Installed
            // but not running gives an alert. A domain member without the role is told resolution
            // is delegated. Otherwise the N/A default stays.
            if (dnsRunning) { dnsEstado = forwarders.Count > 0 ? $"[OK] Servidor DNS Corporativo Operativo (Reenviadores: {string.Join(", ", forwarders.ToArray())} | {dnsZones.Count} Zonas AD)" : "[ALERTA] Servidor DNS Activo pero Sin Reenviadores Configurados (Riesgo de latencia externa)"; }
            else if (dnsServiceInstalled) { dnsEstado = "[ALERTA] Servicio DNS Server Instalado pero Detenido"; }
            else if (adHabilitado) { dnsEstado = "[OK] Resolución DNS delegada al Servidor de Dominio Principal"; }

            // OBTENER CONFIGURACIÓN DE DHCP (Ámbitos / Subredes)
            bool dhcpServiceInstalled = dhcpRunning;
            // Scope labels and the reservation total are filled only when the DHCP Subnets key
            // exists.
            List<string> ambitosDHCP = new List<string>();
            int reservasTotalesDHCP = 0;
            string dhcpEstado = "N/A (Rol DHCP Server no alojado en este host / Gestionado en Router de Borde o Core)";
            try
            {
                // If the Subnets key exists, DHCP counts as installed. Each subnet has its own
                // subkey, and each is read in its own try block, so one unreadable subnet does not
                // drop the others.
                using (RegistryKey keyDHCPSubnets = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\DHCPServer\Configuration\Subnets"))
                {
                    if (keyDHCPSubnets != null)
                    {
                        dhcpServiceInstalled = true;
                        string[] subredes = keyDHCPSubnets.GetSubKeyNames();
                        if (subredes != null)
                        {
                            foreach (string s in subredes)
                            {
                                try
                                {
                                    using (RegistryKey keyAmbito = keyDHCPSubnets.OpenSubKey(s))
                                    {
                                        // The label defaults to the subkey name. A non-empty
                                        // SubnetName is appended in parentheses, so subkey "S"
                                        // with name "Office" becomes "S (Office)".
                                        string nombreAmbito = s;
                                        if (keyAmbito != null)
                                        {
                                            object nameVal = keyAmbito.GetValue("SubnetName");
                                            if (nameVal != null && !string.IsNullOrEmpty(nameVal.ToString()))
                                            {
                                                nombreAmbito = s + " (" + nameVal.ToString().Trim() + ")";
                                            }
                                            
                                            using (RegistryKey keyReservas = keyAmbito.OpenSubKey("ReservedIPs"))
                                            {
                                                if (keyReservas != null)
                                                {
                                                    string[] reservasArr = keyReservas.GetSubKeyNames();
                                                    if (reservasArr != null)
                                                    {
                                                        // Reservations are counted as subkeys of ReservedIPs
                                                        // and summed across subnets. Two scopes with 3 and 4
                                                        // reservations give 7.
                                                        reservasTotalesDHCP += reservasArr.Length;
                                                    }
                                                }
                                            }
                                        }
                                        // The scope is listed even when its subkey cannot be
                                        // opened. In that case it is listed under its bare name
                                        // and adds no reservations.
                                        ambitosDHCP.Add(nombreAmbito);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch { }

            // A running server with scopes reports the scope and reservation counts. A running
            // server with none reports relay or no local scopes. Installed but not running gives
            // an alert. Every other case gets the "not hosted locally" text.
            if (dhcpRunning) { dhcpEstado = ambitosDHCP.Count > 0 ? $"[OK] Servidor DHCP Corporativo Operativo ({ambitosDHCP.Count} Ámbitos/VLANs detectados | {reservasTotalesDHCP} IPs Reservadas)" : "[OK] Servidor DHCP Activo en Modo Reenvío / Sin ámbitos locales"; }
            else if (dhcpServiceInstalled) { dhcpEstado = "[ALERTA] Servicio DHCP Server Instalado pero Inactivo"; }
            else { dhcpEstado = "Servicio DHCP no alojado localmente (Gestionado en Router Core / Gateway de Red)"; }

            // EXTRAER POLÍTICAS PSO
            int totalPSOs = 0;
            List<string> listaPSOs = new List<string>();
            try
            {
                if (adHabilitado || esControladorDominio)
                {
                    using (DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE"))
                    {
                        object namingContextVal = rootDSE.Properties["defaultNamingContext"].Value;
                        if (namingContextVal != null)
                        {
                            string psoPath = "LDAP://CN=Password Settings Container,CN=System," + namingContextVal.ToString();
                            using (DirectoryEntry psoRoot = new DirectoryEntry(psoPath))
                            {
                                using (DirectorySearcher searcher = new DirectorySearcher(psoRoot))
                                {
                                    searcher.Filter = "(objectClass=msDS-PasswordSettings)";
                                    searcher.PropertiesToLoad.Add("cn");
                                    using (SearchResultCollection resultados = searcher.FindAll())
                                    foreach (SearchResult res in resultados)
                                    {
                                        // Every result is counted, but only results with a cn are
                                        // named. The total can therefore exceed the number of
                                        // listed names.
                                        totalPSOs++;
                                        if (res.Properties.Contains("cn") && res.Properties["cn"].Count > 0)
                                        {
                                            listaPSOs.Add(res.Properties["cn"][0].ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // The domain branch starts with the domain name and the password policy fields. The
            // remaining keys follow the same order as the standalone branch.
            sb.AppendLine("    \"dominio_detectado\": \"" + EscapeJson(dominio) + "\",");
            sb.AppendLine("    \"pso_politicas_total\": " + totalPSOs + ",");
            sb.AppendLine("    \"pso_politicas_detectadas\": " + JsonArregloTextos(listaPSOs) + ",");
            
            sb.AppendLine("    \"unido_a_dominio\": " + (adHabilitado ? "true" : "false") + ",");
            sb.AppendLine("    \"es_controlador_dominio\": " + (esControladorDominio ? "true" : "false") + ",");
            sb.AppendLine("    \"servicio_ntds_activo\": " + (ntdsRunning ? "true" : "false") + ",");
            sb.AppendLine("    \"servicio_netlogon_activo\": " + (netlogonRunning ? "true" : "false") + ",");
            sb.AppendLine("    \"servicio_dns_activo\": " + (dnsRunning ? "true" : "false") + ",");
            sb.AppendLine("    \"srv_dns_instalado\": " + (dnsServiceInstalled ? "true" : "false") + ",");
            sb.AppendLine("    \"srv_dns_activo\": " + (dnsRunning ? "true" : "false") + ",");
            sb.AppendLine("    \"srv_dns_reenviadores\": " + JsonArregloTextos(forwarders) + ",");
            sb.AppendLine("    \"srv_dns_zonas\": " + JsonArregloTextos(dnsZones) + ",");
            sb.AppendLine("    \"srv_dns_estado\": \"" + EscapeJson(dnsEstado) + "\",");
            sb.AppendLine("    \"servicio_dhcp_activo\": " + (dhcpRunning ? "true" : "false") + ",");
            sb.AppendLine("    \"srv_dhcp_instalado\": " + (dhcpServiceInstalled ? "true" : "false") + ",");
            sb.AppendLine("    \"srv_dhcp_activo\": " + (dhcpRunning ? "true" : "false") + ",");
            sb.AppendLine("    \"srv_dhcp_ambitos\": " + JsonArregloTextos(ambitosDHCP) + ",");
            sb.AppendLine("    \"srv_dhcp_reservas_total\": " + reservasTotalesDHCP + ",");
            sb.AppendLine("    \"srv_dhcp_estado\": \"" + EscapeJson(dhcpEstado) + "\",");
            sb.AppendLine("    \"servicio_dfs_activo\": " + (dfsRunning ? "true" : "false") + ",");
            sb.AppendLine("    \"servicio_dfsr_activo\": " + (dfsrRunning ? "true" : "false") + ",");
            sb.AppendLine("    \"estado_dfs\": \"" + EscapeJson(estadoDFS) + "\",");
            sb.AppendLine("    \"sysvol_compartido\": " + (sysvolCompartido ? "true" : "false") + ",");
            sb.AppendLine("    \"estado_replicacion\": \"" + EscapeJson(estadoReplicacion) + "\",");
            // This is the last field, with no trailing comma. The closing brace is appended
            // without a newline.
            sb.AppendLine("    \"controladores_detectados\": \"" + EscapeJson(controladoresDetectados) + "\"");
            sb.Append("  }");
        }

        // Auditoría de Bases de Datos Interna mediante ServiceController
        private static void AuditarBasesDatosInterno(StringBuilder sb)
        {
            // Opens the database object. Like the directory section, it is closed with "  }" and
            // no trailing comma or newline.
            sb.AppendLine("  \"diagnostico_bases_datos\": {");

            // Detección avanzada de SQL Server e instancias activas
            List<string> instanciasSQL = new List<string>();
            List<string> rutasSQLData = new List<string>();
            List<string> rutasSQLLog = new List<string>();
            
            try
            {
                using (RegistryKey keySQL = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
                {
                    if (keySQL != null)
                    {
                        // InstalledInstances is expected as a multi-string of instance names. Any
                        // other value type leaves the instance list empty, so no folder paths are
                        // read.
                        object instVal = keySQL.GetValue("InstalledInstances");
                        if (instVal is string[])
                        {
                            foreach (string inst in (string[])instVal)
                            {
                                instanciasSQL.Add(inst);
                                try {
                                    // DefaultData and DefaultLog come from each instance's
                                    // MSSQLServer subkey. Paths are de-duplicated by exact string,
                                    // so the same folder in different case is listed twice.
                                    using (RegistryKey keyMSSQL = keySQL.OpenSubKey(inst + @"\MSSQLServer"))
                                    {
                                        if (keyMSSQL != null)
                                        {
                                            object dDefData = keyMSSQL.GetValue("DefaultData");
                                            if (dDefData != null && !rutasSQLData.Contains(dDefData.ToString())) rutasSQLData.Add(dDefData.ToString());
                                            object dDefLog = keyMSSQL.GetValue("DefaultLog");
                                            if (dDefLog != null && !rutasSQLLog.Contains(dDefLog.ToString())) rutasSQLLog.Add(dDefLog.ToString());
                                        }
                                    }
                                } catch { }
                                
                                try {
                                    // SQLDataRoot from the Setup subkey goes into the same data
                                    // list as DefaultData, so one instance can add two data paths.
                                    using (RegistryKey keySetup = keySQL.OpenSubKey(inst + @"\Setup"))
                                    {
                                        if (keySetup != null)
                                        {
                                            object dSetupData = keySetup.GetValue("SQLDataRoot");
                                            if (dSetupData != null && !rutasSQLData.Contains(dSetupData.ToString())) rutasSQLData.Add(dSetupData.ToString());
                                        }
                                    }
                                } catch { }
                            }
                        }
                    }
                }
            }
            catch { }

            // AUDITORÍA PROFUNDA DE ESPACIO EN DISCO (LOGS DEMASIADO GRANDES / DATOS CRECIENDO)
            string evalLogsMDF = "N/A (Sin instancias de Base de Datos detectadas)";
            // The disk check runs only when at least one data or log path was found. Otherwise the
            // N/A text stays.
            if (rutasSQLLog.Count > 0 || rutasSQLData.Count > 0)
            {
                List<string> discosSQLMonitoreados = new List<string>();
                // Log paths come first, then data paths. Drives are de-duplicated by their
                // upper-cased root, so "d:\Data" and "D:\Logs" cause one check of D:\.
                List<string> rutasAuditarDisco = new List<string>(rutasSQLLog);
                rutasAuditarDisco.AddRange(rutasSQLData);

                bool espacioCritico = false;
                foreach (string rutaSQL in rutasAuditarDisco)
                {
                    try
                    {
                        string rootDriveStr = Path.GetPathRoot(rutaSQL);
                        if (!string.IsNullOrEmpty(rootDriveStr) && !discosSQLMonitoreados.Contains(rootDriveStr.ToUpper()))
                        {
                            discosSQLMonitoreados.Add(rootDriveStr.ToUpper());
                            DriveInfo dInfo = new DriveInfo(rootDriveStr);
                            if (dInfo.IsReady)
                            {
                                // Free percentage is available space divided by total size times
                                // 100, rounded to one decimal. 140 GB free of 1000 GB gives 14.0,
                                // which is below 15, so it is critical. A zero total size gives 0
                                // and is also critical. Any single drive under the threshold
                                // triggers the alert, and drives that are not ready are skipped.
                                double porcLibreSQL = dInfo.TotalSize > 0 ? Math.Round((double)dInfo.AvailableFreeSpace / dInfo.TotalSize * 100.0, 1) : 0;
                                if (porcLibreSQL < 15.0) espacioCritico = true;
                            }
                        }
                    }
                    catch { }
                }
                
                evalLogsMDF = espacioCritico ? "[ALERTA CRÍTICA] Riesgo de saturación por crecimiento de Logs (.LDF) o Datos (.MDF) con menos de 15% libre" : "[OK] Almacenamiento de Datos (.MDF) y Logs (.LDF) con capacidad adecuada";
            }

            // Detección de puertos abiertos de base de datos frecuentes (SQL 1433, Oracle 1521, PostgreSQL 5432, MySQL 3306)
            int[] puertosBD = new int[] { 1433, 1521, 5432, 3306 };
            // Ports are added in the order they are found: listeners first, then successful
            // loopback connects. The output order can therefore differ from the candidate array.
            List<int> puertosAbiertos = new List<int>();
            
            try
            {
                // Any active TCP listener on a candidate port counts, whatever local address it is
                // bound to.
                IPEndPoint[] tcpEndPoints = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                foreach (IPEndPoint ep in tcpEndPoints)
                {
                    foreach (int p in puertosBD)
                    {
                        if (ep.Port == p && !puertosAbiertos.Contains(p)) puertosAbiertos.Add(p);
                    }
                }
            }
            catch { }

            // Ports not seen among the listeners get a loopback connect attempt. A port counts
            // only if the connection completes within 200 ms. A refused or slow port stays closed,
            // and its error is swallowed.
            foreach (int p in puertosBD)
            {
                if (!puertosAbiertos.Contains(p))
                {
                    try
                    {
                        using (System.Net.Sockets.TcpClient tc = new System.Net.Sockets.TcpClient())
                        {
                            IAsyncResult ar = tc.BeginConnect("127.0.0.1", p, null, null);
                            if (ar.AsyncWaitHandle.WaitOne(200) && tc.Connected)
                            {
                                tc.EndConnect(ar);
                                puertosAbiertos.Add(p);
                            }
                        }
                    }
                    catch { }
                }
            }

            // Detección de Servicios de BD activos con ServiceController
            List<string> serviciosActivos = new List<string>();
            // Names are matched by prefix and without regard to case, so named instances such as
            // MSSQL$NAME and related services sharing a prefix are included. Only services whose
            // status is Running are listed.
            try
            {
                Service.ServiceController[] serviciosBD = Service.ServiceController.GetServices();
                foreach (Service.ServiceController sc in serviciosBD)
                {
                    if (sc.ServiceName.StartsWith("MSSQL", StringComparison.OrdinalIgnoreCase) || 
                        sc.ServiceName.StartsWith("SQLAgent", StringComparison.OrdinalIgnoreCase) || 
                        sc.ServiceName.StartsWith("SQLBrowser", StringComparison.OrdinalIgnoreCase) || 
                        sc.ServiceName.StartsWith("MySQL", StringComparison.OrdinalIgnoreCase) || 
                        sc.ServiceName.StartsWith("postgresql", StringComparison.OrdinalIgnoreCase) || 
                        sc.ServiceName.StartsWith("Oracle", StringComparison.OrdinalIgnoreCase))
                    {
                        if (sc.Status == Service.ServiceControllerStatus.Running)
                        {
                            serviciosActivos.Add(sc.ServiceName);
                        }
                    }
                }
            }
            catch { }

            // Working sets are converted to MiB and rounded to 0.1 per process before summing. For
            // example, 1536.04 and 512.06 give 1536.0 + 512.1 = 2048.1. The process lookup itself
            // is outside any try block.
            double ramSQLMB = 0;
            Process[] sqlProcesses = Process.GetProcessesByName("sqlservr");
            foreach (Process p in sqlProcesses)
            {
                try { ramSQLMB += Math.Round(p.WorkingSet64 / (1024.0 * 1024), 1); } catch { }
            }

            sb.AppendLine("    \"instancias_instaladas\": " + JsonArregloTextos(instanciasSQL) + ",");
            sb.AppendLine("    \"servicios_activos\": " + JsonArregloTextos(serviciosActivos) + ",");
            // All data paths are joined with "; " into one string, so the array holds one element,
            // or none when the list is empty. The log paths below follow the same rule.
            sb.AppendLine("    \"rutas_mdf_datos\": [" + (rutasSQLData.Count > 0 ? "\"" + EscapeJson(string.Join("; ", rutasSQLData.ToArray())) + "\"" : "") + "],");
            sb.AppendLine("    \"rutas_ldf_logs\": [" + (rutasSQLLog.Count > 0 ? "\"" + EscapeJson(string.Join("; ", rutasSQLLog.ToArray())) + "\"" : "") + "],");
            sb.AppendLine("    \"evaluacion_espacio_logs_mdf\": \"" + EscapeJson(evalLogsMDF) + "\",");
            // Ports are written as bare numbers separated by ", ", giving for example [1433, 5432]
            // or [].
            sb.Append("    \"puertos_bd_abiertos\": [");
            for (int i = 0; i < puertosAbiertos.Count; i++) { sb.Append(puertosAbiertos[i]); if (i < puertosAbiertos.Count - 1) sb.Append(", "); }
            sb.AppendLine("],");
            // Invariant culture keeps a "." as the decimal separator on any locale. This is the
            // last field, so it has no trailing comma.
            sb.AppendLine("    \"sql_ram_consumida_mb\": " + ramSQLMB.ToString(CultureInfo.InvariantCulture));
            sb.Append("  }");
        }

        // Función Auxiliar Interna para Schannel
        private static bool EsProtocoloSchannelHabilitado(RegistryKey rootKey, string protocolo, bool defaultVal)
        {
            // The protocol's Server subkey under rootKey is checked in order. Enabled=0 returns
            // false, then DisabledByDefault=1 returns false, then Enabled=1 returns true.
            // Enabled=1 with DisabledByDefault=1 therefore returns false. A missing key, other
            // values such as -1, or any read or conversion error return defaultVal.
            try
            {
                using (RegistryKey keyServer = rootKey.OpenSubKey(protocolo + @"\Server"))
                {
                    if (keyServer != null)
                    {
                        object eVal = keyServer.GetValue("Enabled");
                        object dVal = keyServer.GetValue("DisabledByDefault");
                        if (eVal != null && Convert.ToInt32(eVal) == 0) return false;
                        if (dVal != null && Convert.ToInt32(dVal) == 1) return false;
                        if (eVal != null && Convert.ToInt32(eVal) == 1) return true;
                    }
                }
            }
            catch { }
            return defaultVal;
        }
    }
}
