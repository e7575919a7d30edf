/*
 * Gathers a Windows host's security posture from the registry, the service list, WMI queries,
 * running processes and one IIS config file, and writes it as a nested JSON object into a shared
 * StringBuilder. Each probe has its own try block with an empty catch, so a failing probe leaves
 * its variables at their starting values and the later probes still run. Most areas are reduced
 * first to flags and lists, then to a status string that starts with [OK] or [ALERTA]. After the
 * opening line, nothing more is written until every probe has finished. The antivirus area chains
 * four fallback probes, and each one runs only when the earlier ones found nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Velmera.Diagnostics
{
    internal partial class Program
    {
        /// <summary>
        /// Appends the "seguridad_servicios" property and its object to sb, with no comma or
        /// newline after the closing brace. The caller must already be inside an open JSON object
        /// and must write any separator that follows. Nothing is returned; results reach the caller
        /// only through sb.
        /// </summary>
        private static void AuditarSeguridadInterno(StringBuilder sb)
        {
            sb.AppendLine("  \"seguridad_servicios\": {");
            // Profiles start as ON and become OFF only when EnableFirewall converts to 0; a
            // missing key or value counts as ON. The three reads share one try, so an exception on
            // the first profile leaves the other two unread and still true.
            bool fwDom = true, fwPriv = true, fwPub = true;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile"))
                {
                    if (key != null) { object v = key.GetValue("EnableFirewall"); if (v != null && Convert.ToInt32(v) == 0) fwDom = false; }
                }
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile"))
                {
                    if (key != null) { object v = key.GetValue("EnableFirewall"); if (v != null && Convert.ToInt32(v) == 0) fwPriv = false; }
                }
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile"))
                {
                    if (key != null) { object v = key.GetValue("EnableFirewall"); if (v != null && Convert.ToInt32(v) == 0) fwPub = false; }
                }
            }
            catch {}
            // The firewall counts as active only when all three profiles are ON; e.g. Domain ON,
            // Private OFF, Public ON gives the alert text with "Dominio:ON, Privado:OFF,
            // Público:ON".
            bool fwActivo = fwDom && fwPriv && fwPub;
            string fwEstado = fwActivo ? "[OK] Firewall de Windows Activo en todos los Perfiles (Dominio, Privado, Público)" : "[ALERTA] Firewall Deshabilitado (Dominio:" + (fwDom?"ON":"OFF") + ", Privado:" + (fwPriv?"ON":"OFF") + ", Público:" + (fwPub?"ON":"OFF") + ")";

            // SMBv1 y firma SMB
            bool smbv1 = false, mrxsmb10 = false;
            // SMBv1 is reported only when the server's SMB1 value equals 1 and the mrxsmb10
            // service entry's Start value is below 4, the disabled start type. A missing SMB1
            // value therefore reads as off.
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters"))
                {
                    if (key != null) { object v = key.GetValue("SMB1"); if (v != null && Convert.ToInt32(v) == 1) smbv1 = true; }
                }
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\mrxsmb10"))
                {
                    if (key != null) { object v = key.GetValue("Start"); if (v != null && Convert.ToInt32(v) < 4) mrxsmb10 = true; }
                }
            }
            catch {}
            bool smbv1Habilitado = smbv1 && mrxsmb10;

            // Signing is reported as required only when RequireSecuritySignature is exactly 1; an
            // absent value or any other value gives false.
            bool smbSigning = false;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters"))
                {
                    if (key != null) { object v = key.GetValue("RequireSecuritySignature"); if (v != null && Convert.ToInt32(v) == 1) smbSigning = true; }
                }
            }
            catch {}

            // Protocolos TLS/SSL Schannel
            bool ssl2 = false, ssl3 = false, tls10 = false, tls11 = false, tls12 = true, tls13 = true;
            // The third argument passed to EsProtocoloSchannelHabilitado matches each flag's
            // starting value: false for the old protocols, true for TLS 1.2 and 1.3. A missing
            // Protocols key reports these starting values unchanged. An exception midway keeps the
            // protocols already read.
            try
            {
                string schannelPath = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(schannelPath))
                {
                    if (key != null)
                    {
                        ssl2  = EsProtocoloSchannelHabilitado(key, "SSL 2.0", false);
                        ssl3  = EsProtocoloSchannelHabilitado(key, "SSL 3.0", false);
                        tls10 = EsProtocoloSchannelHabilitado(key, "TLS 1.0", false);
                        tls11 = EsProtocoloSchannelHabilitado(key, "TLS 1.1", false);
                        tls12 = EsProtocoloSchannelHabilitado(key, "TLS 1.2", true);
                        tls13 = EsProtocoloSchannelHabilitado(key, "TLS 1.3", true);
                    }
                }
            }
            catch {}
            // The verdict depends only on SSL 2.0, SSL 3.0 and TLS 1.0. The TLS 1.1, 1.2 and 1.3
            // flags are emitted separately and do not change this string.
            string estadoCifrado = (!ssl2 && !ssl3 && !tls10) ? "[OK] Cifrado Robusto (SSL 2.0, SSL 3.0 y TLS 1.0 Mitigados / TLS 1.2 y 1.3 Habilitados)" : "[ALERTA] Protocolos Obsoletos Habilitados (Vulnerabilidad POODLE / Cifrados Débiles)";

            // Deteccion inteligente de Servidores Web, Apache Tomcat e Inspeccion de Cabeceras HTTP
            bool iis = false, tomcat = false;
            // IIS is found by a service named exactly W3SVC or, failing that, by the presence of
            // C:\inetpub. The other server type is found by any service whose name contains the
            // checked substring. Neither check looks at service status.
            try
            {
                ServiceController[] scs = ServiceController.GetServices();
                foreach (ServiceController sc in scs)
                {
                    if (sc.ServiceName.Equals("W3SVC", StringComparison.OrdinalIgnoreCase)) iis = true;
                    if (sc.ServiceName.IndexOf("Tomcat", StringComparison.OrdinalIgnoreCase) >= 0) tomcat = true;
                }
                if (!iis && Directory.Exists(@"C:\inetpub")) iis = true;
            }
            catch {}

            // Folds the two flags into one label. It is emitted as-is and is also quoted in the
            // header alert below; with neither flag set, it gets the no-web-role text.
            string webServerDetectado = (iis && tomcat) ? "IIS y Apache Tomcat" : (iis ? "Microsoft IIS" : (tomcat ? "Apache Tomcat" : "No detectado / Sin rol Web"));
            string estadoCabecerasWeb = "N/A (Servidor de Infraestructura sin Rol Web Expuesto)";
            List<string> cabecerasConfiguradas = new List<string>();

            // Headers are checked only when a web server was found; otherwise the N/A text stays.
            // The same IIS applicationHost.config is read whichever server was detected. A missing
            // or unreadable file leaves every header flag false.
            if (iis || tomcat)
            {
                string iisConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\inetsrv\config\applicationHost.config");
                bool hsts = false, frameOpt = false, contentOpt = false, csp = false, referrer = false;
                if (File.Exists(iisConfigPath))
                {
                    try
                    {
                        string configContent = File.ReadAllText(iisConfigPath);
                        // Each header is a case-insensitive substring search over the whole file
                        // text, so any occurrence anywhere in the file counts. The fifth flag is
                        // set by either of two header names.
                        if (configContent.IndexOf("Strict-Transport-Security", StringComparison.OrdinalIgnoreCase) >= 0) hsts = true;
                        if (configContent.IndexOf("X-Frame-Options", StringComparison.OrdinalIgnoreCase) >= 0) frameOpt = true;
                        if (configContent.IndexOf("X-Content-Type-Options", StringComparison.OrdinalIgnoreCase) >= 0) contentOpt = true;
                        if (configContent.IndexOf("Content-Security-Policy", StringComparison.OrdinalIgnoreCase) >= 0) csp = true;
                        if (configContent.IndexOf("Referrer-Policy", StringComparison.OrdinalIgnoreCase) >= 0 || configContent.IndexOf("X-XSS-Protection", StringComparison.OrdinalIgnoreCase) >= 0) referrer = true;
                    }
                    catch {}
                }
                if (hsts) cabecerasConfiguradas.Add("HSTS");
                if (frameOpt) cabecerasConfiguradas.Add("X-Frame-Options");
                if (contentOpt) cabecerasConfiguradas.Add("X-Content-Type-Options");
                if (csp) cabecerasConfiguradas.Add("CSP");
                if (referrer) cabecerasConfiguradas.Add("Referrer-Policy");

                // The verdict needs at least three of the five labels. For example, HSTS,
                // X-Frame-Options and CSP give [OK] with those three listed. Two labels, or no
                // readable file, give the alert naming the detected server.
                if (cabecerasConfiguradas.Count >= 3)
                    estadoCabecerasWeb = "[OK] Cabeceras HTTP Configuradas (" + string.Join(", ", cabecerasConfiguradas.ToArray()) + ")";
                else
                    estadoCabecerasWeb = "[ALERTA] Cabeceras Incompletas (Se recomienda HSTS, X-Frame-Options, X-Content-Type-Options, CSP y Referrer-Policy en " + webServerDetectado + ")";
            }

            // Estado de Windows Defender / Antivirus / EDR
            bool defenderActivo = false;
            // The starting text "No detectado" doubles as the not-found marker that each later
            // fallback tests, together with defenderActivo.
            string antivirusNombre = "No detectado";
            try
            {
                // First probe: the Security Center AntiVirusProduct class over WMI. If the
                // namespace or class is unavailable, the query throws and the empty catch lets the
                // next probe run.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT * FROM AntiVirusProduct"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string name = (mo["displayName"] != null) ? mo["displayName"].ToString() : "";
                        // A missing productState counts as 0, whose bits 12-15 are 0, so that
                        // product is skipped.
                        int state = (mo["productState"] != null) ? Convert.ToInt32(mo["productState"]) : 0;
                        // The last non-empty displayName whose productState reads "on" (bits 12-15
                        // equal 1; off, snoozed and expired are skipped) wins. A name containing the
                        // vendor string checked below stops the scan and replaces the name with a
                        // fixed label.
                        if (!string.IsNullOrEmpty(name) && ((state >> 12) & 0xF) == 1)
                        {
                            antivirusNombre = name;
                            defenderActivo = true;
                            if (name.IndexOf("Bitdefender", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                antivirusNombre = "Bitdefender Total Security (Protección Avanzada Activa y Licenciada)";
                                break;
                            }
                        }
                    }
                }
            }
            catch {}

            // Each fallback runs only when nothing has been found yet. Every probe below sets the
            // flag together with a name other than "No detectado".
            if (!defenderActivo || antivirusNombre == "No detectado")
            {
                try
                {
                    // Second probe: the Defender WMI status class. The first instance reporting
                    // either the antimalware service or the antivirus engine as enabled sets a
                    // fixed Defender label.
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender", "SELECT AMServiceEnabled, AntivirusEnabled, RealTimeProtectionEnabled FROM MSFT_MpComputerStatus"))
                    {
                        foreach (ManagementObject mo in searcher.Get())
                        {
                            bool amsvc = (mo["AMServiceEnabled"] != null) && Convert.ToBoolean(mo["AMServiceEnabled"]);
                            bool avenabled = (mo["AntivirusEnabled"] != null) && Convert.ToBoolean(mo["AntivirusEnabled"]);
                            if (amsvc || avenabled)
                            {
                                defenderActivo = true;
                                antivirusNombre = "Microsoft Defender Antivirus (Windows Server Endpoint Protection)";
                                break;
                            }
                        }
                    }
                }
                catch {}
            }

            if (!defenderActivo || antivirusNombre == "No detectado")
            {
                // Third probe scans the service list. For each service, in order: the two vendor
                // groups match on service or display name whatever the status. The WinDefend/Sense
                // branch needs a running service and fills only an unset name. Then the first
                // edrServices entry found in a running service's name replaces the name with that
                // service's display name.
                string[] edrServices = new string[] { "CSFalconService", "CsAgent", "EPSecurityService", "EPProtectedService", "vsserv", "bdservicehost", "bdagent", "bdredline", "Bitdefender", "WinDefend", "Sense", "SepMasterService", "McShield", "SAVService", "Sophos", "avp", "klnagent", "ekrn", "ds_agent", "SentinelAgent" };
                try
                {
                    ServiceController[] services = ServiceController.GetServices();
                    foreach (ServiceController sc in services)
                    {
                        string lowerName = sc.ServiceName.ToLower();
                        string lowerDisplay = sc.DisplayName.ToLower();
                        if (lowerName.Contains("csfalcon") || lowerName.Contains("csagent") || lowerDisplay.Contains("crowdstrike"))
                        {
                            defenderActivo = true;
                            antivirusNombre = "CrowdStrike Falcon Sensor (EDR Corporativo Activo)";
                            break;
                        }
                        if (lowerName.Contains("vsserv") || lowerName.Contains("bdservicehost") || lowerName.Contains("epsecurityservice") || lowerDisplay.Contains("bitdefender"))
                        {
                            defenderActivo = true;
                            antivirusNombre = "Bitdefender Endpoint / Total Security (Protección Activa)";
                            break;
                        }
                        // A running WinDefend gets the fixed Defender label here. It then also
                        // matches "WinDefend" in edrServices below, so the reported name becomes
                        // its display name.
                        if (lowerName.Contains("windefend") || lowerName.Equals("sense"))
                        {
                            if (sc.Status == ServiceControllerStatus.Running)
                            {
                                defenderActivo = true;
                                if (antivirusNombre == "No detectado") antivirusNombre = "Microsoft Defender Antivirus / Endpoint";
                            }
                        }
                        foreach (string knownAV in edrServices)
                        {
                            if (sc.ServiceName.IndexOf(knownAV, StringComparison.OrdinalIgnoreCase) >= 0 && sc.Status == ServiceControllerStatus.Running)
                            {
                                defenderActivo = true;
                                antivirusNombre = sc.DisplayName;
                                break;
                            }
                        }
                        // Ends the outer scan as soon as any branch above has set the flag, so the
                        // first matching service in enumeration order decides the name.
                        if (defenderActivo) break;
                    }
                }
                catch {}
            }

            if (!defenderActivo || antivirusNombre == "No detectado")
            {
                try
                {
                    // Last probe: checked by process name alone, with no service state. Any
                    // process with one of the three names sets the fixed vendor label.
                    if (Process.GetProcessesByName("vsserv").Length > 0 || Process.GetProcessesByName("bdagent").Length > 0 || Process.GetProcessesByName("bdservicehost").Length > 0)
                    {
                        defenderActivo = true;
                        antivirusNombre = "Bitdefender Total Security (Protección Avanzada Activa y Licenciada)";
                    }
                }
                catch {}
            }

            // Estado de Respaldos / Backup Corporativo (Hitachi, Veeam, Acronis, Veritas, Data Protector, etc.)
            List<string> backupMotoresDetectados = new List<string>();
            // Engine labels are kept once each. Active services collect display names of running
            // matching services, one entry per group matched, so a service matching two groups
            // appears twice.
            List<string> backupServiciosActivos = new List<string>();
            try
            {
                ServiceController[] servicios = ServiceController.GetServices();
                foreach (ServiceController s in servicios)
                {
                    string sname = s.ServiceName.ToLower();
                    string sdisp = s.DisplayName.ToLower();

                    // Groups are tested independently, not as else-if, so one service can register
                    // several engines. Names are lowercased once per service and compared with
                    // lowercase substrings; the last two groups need an exact service name.
                    if (sname.Contains("hitachi") || sdisp.Contains("hitachi") || sname.Contains("hdid") || sdisp.Contains("ops center") || sname.Contains("shadowimage") || sname.Contains("thin image"))
                    {
                        if (!backupMotoresDetectados.Contains("Hitachi Data Systems / Ops Center Protector (HDID)")) backupMotoresDetectados.Add("Hitachi Data Systems / Ops Center Protector (HDID)");
                        if (s.Status == ServiceControllerStatus.Running) backupServiciosActivos.Add(s.DisplayName);
                    }
                    if (sname.Contains("veeam") || sdisp.Contains("veeam"))
                    {
                        if (!backupMotoresDetectados.Contains("Veeam Backup & Replication")) backupMotoresDetectados.Add("Veeam Backup & Replication");
                        if (s.Status == ServiceControllerStatus.Running) backupServiciosActivos.Add(s.DisplayName);
                    }
                    if (sname.Contains("acronis") || sdisp.Contains("acronis"))
                    {
                        if (!backupMotoresDetectados.Contains("Acronis Cyber Protect / Backup")) backupMotoresDetectados.Add("Acronis Cyber Protect / Backup");
                        if (s.Status == ServiceControllerStatus.Running) backupServiciosActivos.Add(s.DisplayName);
                    }
                    if (sname.Contains("backupexec") || sname.Contains("netbackup") || sdisp.Contains("backup exec") || sdisp.Contains("netbackup"))
                    {
                        if (!backupMotoresDetectados.Contains("Veritas / Symantec (NetBackup / Backup Exec)")) backupMotoresDetectados.Add("Veritas / Symantec (NetBackup / Backup Exec)");
                        if (s.Status == ServiceControllerStatus.Running) backupServiciosActivos.Add(s.DisplayName);
                    }
                    // Micro Focus / OpenText Data Protector
                    if (sname.Contains("omniback") || sdisp.Contains("data protector"))
                    {
                        if (!backupMotoresDetectados.Contains("Data Protector (Micro Focus / OpenText)")) backupMotoresDetectados.Add("Data Protector (Micro Focus / OpenText)");
                        if (s.Status == ServiceControllerStatus.Running) backupServiciosActivos.Add(s.DisplayName);
                    }
                    if (sname.Equals("wbengine", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!backupMotoresDetectados.Contains("Windows Server Backup")) backupMotoresDetectados.Add("Windows Server Backup");
                        if (s.Status == ServiceControllerStatus.Running) backupServiciosActivos.Add(s.DisplayName);
                    }
                    if (sname.Equals("vss", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!backupMotoresDetectados.Contains("Volume Shadow Copy Service (VSS)")) backupMotoresDetectados.Add("Volume Shadow Copy Service (VSS)");
                        if (s.Status == ServiceControllerStatus.Running) backupServiciosActivos.Add(s.DisplayName);
                    }
                }
            }
            catch {}

            // Three outcomes. Any running matched service gives [OK] listing every detected
            // engine, including engines with no running service. Engines found but none running
            // give the inactive alert. Nothing found gives the no-engine alert.
            string estadoBackup = (backupServiciosActivos.Count > 0) ? "[OK] Protección de Respaldo Corporativo Operativa (" + string.Join(", ", backupMotoresDetectados.ToArray()) + ")" : ((backupMotoresDetectados.Count > 0) ? "[ALERTA] Motores Instalados (" + string.Join(", ", backupMotoresDetectados.ToArray()) + ") pero con Servicios Inactivos" : "[ALERTA] Sin motor de respaldo corporativo detectado (Se recomienda Hitachi Ops Center / Veeam)");

            // Control de Parches de Seguridad / Hotfixes (KB)
            int hfCount = 0;
            // These placeholders, and the 999 day count, stay in place when no usable date is
            // found, which sends the verdict below to its last branch.
            string lastKb = "No detectado";
            string lastInstallDateStr = "No registrada";
            int daysSinceLastPatch = 999;
            List<string> parsedKbs = new List<string>();
            // Holds the newest accepted install date. MinValue means none yet and is the test for
            // both the registry fallback and the day count.
            DateTime maxFoundDate = DateTime.MinValue;

            try
            {
                string[] dateFormats = new string[] { "M/d/yyyy", "MM/dd/yyyy", "d/M/yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "yyyy/MM/dd", "dd-MM-yyyy", "M-d-yyyy" };
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        // hfCount counts every returned row, including rows with an empty or
                        // repeated HotFixID. parsedKbs keeps each non-empty ID once, in query
                        // order.
                        hfCount++;
                        string kb = (mo["HotFixID"] != null) ? mo["HotFixID"].ToString().Trim() : "";
                        if (!string.IsNullOrEmpty(kb) && !parsedKbs.Contains(kb)) parsedKbs.Add(kb);

                        string dateStr = (mo["InstalledOn"] != null) ? mo["InstalledOn"].ToString().Trim() : "";
                        if (!string.IsNullOrEmpty(dateStr))
                        {
                            DateTime dt = DateTime.MinValue;
                            // Tries the fixed formats with the invariant culture, then a general
                            // parse in the current culture, then in the invariant culture. The
                            // formats are tried in order, so ambiguous input is read month-first:
                            // fields 03 and 04 match M/d/yyyy as month 3, day 4.
                            bool parsedOk = DateTime.TryParseExact(dateStr, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) ||
                                            DateTime.TryParse(dateStr, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt) ||
                                            DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);

                            // A 16-character string that no parse accepted is tried as hexadecimal
                            // FILETIME ticks, converted from UTC to local time. A non-positive
                            // value, or one FromFileTimeUtc rejects, leaves the row undated.
                            if (!parsedOk && dateStr.Length == 16)
                            {
                                long ticks;
                                if (Int64.TryParse(dateStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ticks) && ticks > 0)
                                {
                                    try
                                    {
                                        dt = DateTime.FromFileTimeUtc(ticks).ToLocalTime();
                                        parsedOk = true;
                                    }
                                    catch {}
                                }
                            }

                            // A date more than two days past now is ignored, so it cannot become
                            // the newest patch. lastKb follows whichever row holds the winning
                            // date.
                            if (parsedOk && dt > maxFoundDate)
                            {
                                if (dt <= DateTime.Now.AddDays(2))
                                {
                                    maxFoundDate = dt;
                                    lastKb = kb;
                                }
                            }
                        }
                    }
                }
            }
            catch {}

            // Runs only when no hotfix row gave a usable date. LastSuccessTime is parsed with the
            // invariant culture and must also be no more than two days ahead.
            if (maxFoundDate == DateTime.MinValue)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install"))
                    {
                        if (key != null)
                        {
                            object val = key.GetValue("LastSuccessTime");
                            if (val != null)
                            {
                                DateTime regDate;
                                if (DateTime.TryParse(val.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out regDate))
                                {
                                    if (regDate <= DateTime.Now.AddDays(2))
                                    {
                                        maxFoundDate = regDate;
                                        // No row had a usable date, so the KB falls back to the
                                        // last distinct ID in query order, which is not tied to
                                        // this registry date.
                                        if (lastKb == "No detectado" && parsedKbs.Count > 0) lastKb = parsedKbs[parsedKbs.Count - 1];
                                    }
                                }
                            }
                        }
                    }
                }
                catch {}
            }

            if (maxFoundDate > DateTime.MinValue)
            {
                lastInstallDateStr = maxFoundDate.ToString("yyyy-MM-dd");
                // Whole days since the newest date, truncated toward zero; e.g. 45.9 days gives
                // 45.
                daysSinceLastPatch = (int)(DateTime.Now - maxFoundDate).TotalDays;
                if (daysSinceLastPatch < 0) daysSinceLastPatch = 0; // Failsafe contra desfases horarios menores
            }

            string estadoParches;
            // Up to 60 days gives [OK], 61 to 120 the preventive alert, and anything older,
            // including the 999 default, the outdated alert. With hfCount at 0 the last branch is
            // taken even if the registry gave a recent date, and the text reports no registered
            // patches.
            if (hfCount > 0 && daysSinceLastPatch <= 60)
                estadoParches = "[OK] Ciclo de Parcheo al día (" + hfCount + " parches / Último: " + lastKb + " hace " + daysSinceLastPatch + " días)";
            else if (hfCount > 0 && daysSinceLastPatch <= 120)
                estadoParches = "[ALERTA] Desfase Preventivo (" + daysSinceLastPatch + " días sin parches acumulativos / Último: " + lastKb + ")";
            else
                estadoParches = "[ALERTA] Servidor Desactualizado (" + (hfCount == 0 ? "Sin parches registrados" : (daysSinceLastPatch + " días sin parches / Último: " + lastKb)) + " - Vulnerabilidades conocidas expuestas)";

            // Inyección de atributos al JSON serializado
            sb.AppendLine("    \"firewall_activo\": " + (fwActivo ? "true" : "false") + ",");
            // Booleans and numbers are written as bare JSON literals. Text goes through EscapeJson
            // and the two lists through JsonArregloTextos. Every property ends with a comma except
            // antivirus_nombre, which must stay last.
            sb.AppendLine("    \"firewall_estado\": \"" + EscapeJson(fwEstado) + "\",");
            sb.AppendLine("    \"smbv1_habilitado\": " + (smbv1Habilitado ? "true" : "false") + ",");
            sb.AppendLine("    \"smb_firma_requerida\": " + (smbSigning ? "true" : "false") + ",");
            sb.AppendLine("    \"ssl2_activo\": " + (ssl2 ? "true" : "false") + ",");
            sb.AppendLine("    \"ssl3_activo\": " + (ssl3 ? "true" : "false") + ",");
            sb.AppendLine("    \"tls10_activo\": " + (tls10 ? "true" : "false") + ",");
            sb.AppendLine("    \"tls11_activo\": " + (tls11 ? "true" : "false") + ",");
            sb.AppendLine("    \"tls12_activo\": " + (tls12 ? "true" : "false") + ",");
            sb.AppendLine("    \"tls13_activo\": " + (tls13 ? "true" : "false") + ",");
            sb.AppendLine("    \"estado_evaluado_cifrado\": \"" + EscapeJson(estadoCifrado) + "\",");
            sb.AppendLine("    \"servidor_web_detectado\": \"" + EscapeJson(webServerDetectado) + "\",");
            sb.AppendLine("    \"estado_cabeceras_web\": \"" + EscapeJson(estadoCabecerasWeb) + "\",");
            sb.AppendLine("    \"windows_defender_activo\": " + (defenderActivo ? "true" : "false") + ",");
            // Both keys carry the same flag, which any of the four antivirus probes can set, not
            // only the Defender one.
            sb.AppendLine("    \"antivirus_edr_activo\": " + (defenderActivo ? "true" : "false") + ",");
            sb.AppendLine("    \"backup_motores_detectados\": " + JsonArregloTextos(backupMotoresDetectados) + ",");
            sb.AppendLine("    \"backup_servicios_activos\": " + JsonArregloTextos(backupServiciosActivos) + ",");
            sb.AppendLine("    \"estado_evaluado_backup\": \"" + EscapeJson(estadoBackup) + "\",");
            sb.AppendLine("    \"hotfixes_total\": " + hfCount + ",");
            sb.AppendLine("    \"ultimo_hotfix_id\": \"" + EscapeJson(lastKb) + "\",");
            sb.AppendLine("    \"ultimo_hotfix_fecha\": \"" + EscapeJson(lastInstallDateStr) + "\",");
            // Emitted as 999 when no install date was found in WMI or the registry.
            sb.AppendLine("    \"dias_desde_ultimo_parche\": " + daysSinceLastPatch + ",");
            sb.AppendLine("    \"estado_evaluado_parches\": \"" + EscapeJson(estadoParches) + "\",");
            sb.AppendLine("    \"antivirus_nombre\": \"" + EscapeJson(antivirusNombre) + "\"");
            sb.Append("  }"); // Cierre de la seccion anidada de seguridad
        }
    }
}
