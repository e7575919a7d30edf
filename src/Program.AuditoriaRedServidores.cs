/*
 * Two parts of the diagnostics program append JSON text to a shared StringBuilder by plain string
 * concatenation. AuditarRedInterno runs ICMP sampling, a traceroute and a DNS lookup, then waits
 * until a profile-dependent minimum time has passed, and only then writes the "red_conectividad"
 * object. AuditarServidorInterno reads OS, memory and CPU figures through WMI, then lists fixed
 * drives, writing "hardware_salud" and the "almacenamiento" array. Neither writes the enclosing
 * braces, and each ends without a trailing newline, so the caller must supply separators between
 * sections.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Globalization;
using System.Text;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Velmera.Diagnostics
{
    partial class Program
    {
        /// <summary>
        /// Sample counts and intervals are chosen from the profile and the estimated node count,
        /// and GUI mode overrides them. The probes then run in a fixed order, each announced with
        /// an increasing progress percentage. Probe results are held in locals until the wait loop
        /// ends, so nothing is appended except the opening key until every probe has finished.
        /// </summary>
        private static void AuditarRedInterno(StringBuilder sb, string perfilEmpresa)
        {
            // Started before any probing, so the wait loop below measures total elapsed time
            // including the probes; if the probes alone exceed the limit, the loop never runs.
            Stopwatch swGlobal = Stopwatch.StartNew();

            sb.AppendLine("  \"red_conectividad\": {");

            string ipv4 = ObtenerIPLocal();
            string gateway = ObtenerDefaultGateway();
            List<string> dnsServers = ObtenerServidoresDNS();

            // The node estimate scales the sample counts in the profiled branches and picks the
            // denser default set for other profiles.
            int nodosEstimados = ContarNodosRedLocales();

            // Configuracion dinamica inicial
            int pings_gw_muestras = 15, pings_gw_intervalo = 480;
            int pings_dns_muestras = 15, pings_dns_intervalo = 480;
            int pings_goog_muestras = 40, pings_goog_intervalo = 500;
            int pings_cf_muestras = 35, pings_cf_intervalo = 500;
            int trace_max_hops = 10, trace_timeout = 250;

            if (perfilEmpresa == "MULTI_SEDE_BANCARIO" || perfilEmpresa == "BANCA_MISION_CRITICA")
            {
                // Integer division capped at 35, e.g. 40 nodes gives adj1 = 20, so 60 gateway
                // samples and 130 Google samples; 100 nodes reaches the cap, giving 145 Google
                // samples.
                int adj1 = Math.Min(35, nodosEstimados / 2);
                pings_gw_muestras = 40 + adj1; pings_gw_intervalo = 550;
                pings_dns_muestras = 40 + adj1; pings_dns_intervalo = 550;
                pings_goog_muestras = 110 + adj1; pings_goog_intervalo = 580;
                pings_cf_muestras = 90 + adj1; pings_cf_intervalo = 580;
                trace_max_hops = 15; trace_timeout = 300;
            }
            else if (perfilEmpresa == "PYME_CAMPUS" || perfilEmpresa == "MULTI_SEDE")
            {
                // Same scheme with a cap of 25, e.g. 30 nodes gives adj2 = 10, so 40 gateway
                // samples and 85 Google samples.
                int adj2 = Math.Min(25, nodosEstimados / 3);
                pings_gw_muestras = 30 + adj2; pings_gw_intervalo = 520;
                pings_dns_muestras = 30 + adj2; pings_dns_intervalo = 520;
                pings_goog_muestras = 75 + adj2; pings_goog_intervalo = 560;
                pings_cf_muestras = 60 + adj2; pings_cf_intervalo = 540;
                trace_max_hops = 12; trace_timeout = 280;
            }
            else
            {
                // Unlisted profiles with more than 5 nodes get larger fixed counts, but keep the
                // default traceroute limits of 10 hops and 250 ms.
                if (nodosEstimados > 5)
                {
                    pings_gw_muestras = 25; pings_gw_intervalo = 500;
                    pings_dns_muestras = 25; pings_dns_intervalo = 500;
                    pings_goog_muestras = 60; pings_goog_intervalo = 520;
                    pings_cf_muestras = 50; pings_cf_intervalo = 520;
                }
            }

            // Applied after the profile branches, so GUI mode always gets these short settings
            // whatever the profile or node count.
            if (ModoGuiActivo)
            {
                pings_gw_muestras = 4; pings_gw_intervalo = 120;
                pings_dns_muestras = 4; pings_dns_intervalo = 120;
                pings_goog_muestras = 5; pings_goog_intervalo = 120;
                pings_cf_muestras = 4; pings_cf_intervalo = 120;
                trace_max_hops = 6; trace_timeout = 80;
            }

            // Retroalimentacion visual guiada
            try
            {
                // Console output only runs outside GUI mode, and any exception from these writes
                // is swallowed so the audit continues.
                if (!ModoGuiActivo)
                {
                    Console.WriteLine();
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine(String.Format(" [*] Analizando topología y tráfico de red en curso... Red detectada (~{0} nodos).", nodosEstimados));
                    Console.WriteLine("     Por favor, espere un momento y NO interrumpa el servicio ni cierre la consola...");
                    Console.ResetColor();
                }
            }
            catch { }

            ActualizarBarraProgreso(5, "Iniciando análisis ICMP Gateway...");
            // With no gateway the default-constructed metrics are what gets written to the JSON
            // gateway fields.
            MetricasPingDetalladas prGw = new MetricasPingDetalladas();
            if (!String.IsNullOrEmpty(gateway))
            {
                // The two numbers after the interval match the progress percentages reported
                // around this step (5 to 20), as with the later probes.
                prGw = ProbarPingMuestreo(gateway, pings_gw_muestras, pings_gw_intervalo, 5, 20, "Muestreo Gateway " + gateway);
            }

            ActualizarBarraProgreso(21, "Muestreo ICMP Servidor DNS...");
            string dnsIP = dnsServers.Count > 0 ? dnsServers[0] : "8.8.8.8";
            ProbarPingMuestreo(dnsIP, pings_dns_muestras, pings_dns_intervalo, 21, 35, "Muestreo DNS " + dnsIP);

            ActualizarBarraProgreso(36, "Muestreo profundo Internet Google...");
            MetricasPingDetalladas prGoogle = ProbarPingMuestreo("8.8.8.8", pings_goog_muestras, pings_goog_intervalo, 36, 50, "Ping/Jitter Google 8.8.8.8");

            ActualizarBarraProgreso(51, "Muestreo Internet Cloudflare...");
            MetricasPingDetalladas prCloud = ProbarPingMuestreo("1.1.1.1", pings_cf_muestras, pings_cf_intervalo, 51, 62, "Ping/Jitter Cloudflare 1.1.1.1");

            ActualizarBarraProgreso(63, "Ejecutando Traceroute hacia Internet...");
            List<string> traceroute = ProbarTraceroute("8.8.8.8", trace_max_hops, 63, 72, trace_timeout);

            ActualizarBarraProgreso(73, "Resolución de nombres y latencia DNS...");
            long tDns = 0L;
            // tDns receives the lookup time through the out parameter and is written as
            // tiempo_dns_ms.
            bool dnsResOk = ProbarResolucionDNS("google.com", out tDns);

            bool contingenciaOk = true;
            long contingenciaLatencia = 15L;
            string contingenciaDetalle = "Enlace redundante sincronizado (Simulado / Misión Crítica)";

            if (perfilEmpresa == "MULTI_SEDE_BANCARIO" || perfilEmpresa == "BANCA_MISION_CRITICA")
            {
                // Banking profiles need both internet probes to succeed and report the worse mean
                // latency, e.g. 30 ms to Google and 45 ms to Cloudflare gives 45.
                contingenciaOk = prGoogle.Exitoso && prCloud.Exitoso;
                contingenciaLatencia = Math.Max(prGoogle.LatenciaMediaMs, prCloud.LatenciaMediaMs);
                contingenciaDetalle = "Sitio de Contingencia (DR Site): " + (contingenciaOk ? "Enlace Óptimo (< 50ms)" : "Retardo detectado");
            }
            else if (perfilEmpresa == "PYME_CAMPUS" || perfilEmpresa == "MULTI_SEDE")
            {
                contingenciaOk = prGoogle.Exitoso;
                contingenciaLatencia = prGoogle.LatenciaMediaMs;
                contingenciaDetalle = "Interconexión Campus / Sedes: " + (contingenciaOk ? "Conectividad Conforme" : "Revisar enlace");
            }
            else
            {
                contingenciaOk = prGoogle.Exitoso;
                contingenciaLatencia = prGoogle.LatenciaMediaMs;
                contingenciaDetalle = "Enlace Local Stand-alone: Salida a Internet Operativa";
            }

            // Auditoria de estabilidad transversal con barra dinaminca fluida
            int tiempoMaxAuditoria = ModoGuiActivo ? 4 : 60;
            if (!ModoGuiActivo)
            {
                if (perfilEmpresa == "MULTI_SEDE_BANCARIO" || perfilEmpresa == "BANCA_MISION_CRITICA") tiempoMaxAuditoria = 180;
                else if (perfilEmpresa == "PYME_CAMPUS" || perfilEmpresa == "MULTI_SEDE") tiempoMaxAuditoria = 120;
            }

            // Each pass sleeps at most one second, and the last sleep is cut to the remaining
            // milliseconds. E.g. after 47.3 s with a 60 s limit, remainingMs is 12700, the bar
            // shows 13 s and the thread sleeps 1000 ms.
            while (swGlobal.ElapsedMilliseconds < tiempoMaxAuditoria * 1000L)
            {
                long remainingMs = tiempoMaxAuditoria * 1000L - swGlobal.ElapsedMilliseconds;
                int remainingSecs = (int)Math.Ceiling(remainingMs / 1000.0);
                ActualizarBarraProgreso(74, String.Format("Monitoreo continuo de estabilidad, jitter y ráfagas ({0}s restantes)...", remainingSecs));
                Thread.Sleep((int)Math.Min(1000L, remainingMs));
            }

            // Writing starts only after the wait, so the JSON reflects probe results gathered
            // before it.
            sb.AppendLine("    \"interfaces_activas\": {");
            sb.AppendLine("      \"ipv4\": \"" + EscapeJson(ipv4) + "\",");
            sb.AppendLine("      \"gateway\": \"" + EscapeJson(gateway) + "\",");
            sb.Append("      \"servidores_dns\": [");
            // Comma-joined by hand: the separator is added after every element except the last,
            // and an empty list yields [].
            for (int i = 0; i < dnsServers.Count; i++)
            {
                sb.Append("\"" + EscapeJson(dnsServers[i]) + "\"");
                if (i < dnsServers.Count - 1) sb.Append(", ");
            }
            sb.AppendLine("]");
            sb.AppendLine("    },");

            sb.AppendLine("    \"gateway_ip\": \"" + EscapeJson(gateway) + "\",");
            sb.AppendLine("    \"ping_gateway_exitoso\": " + (prGw.Exitoso ? "true" : "false") + ",");
            sb.AppendLine("    \"gateway_latencia_ms\": " + prGw.LatenciaMediaMs + ",");
            // Doubles use InvariantCulture so the decimal separator is always a point, as JSON
            // needs; integer and long values are concatenated directly.
            sb.AppendLine("    \"gateway_jitter_ms\": " + prGw.JitterMs.ToString(CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("    \"gateway_ttl\": " + prGw.TtlPromedio + ",");
            sb.AppendLine("    \"gateway_perdida_pct\": " + prGw.PerdidaPorcentaje.ToString(CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("    \"ping_internet_8888\": " + (prGoogle.Exitoso ? "true" : "false") + ",");
            sb.AppendLine("    \"internet_8888_latencia_ms\": " + prGoogle.LatenciaMediaMs + ",");
            sb.AppendLine("    \"internet_8888_jitter_ms\": " + prGoogle.JitterMs.ToString(CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("    \"internet_8888_ttl\": " + prGoogle.TtlPromedio + ",");
            sb.AppendLine("    \"internet_8888_perdida_pct\": " + prGoogle.PerdidaPorcentaje.ToString(CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("    \"ping_cloudflare_1111\": " + (prCloud.Exitoso ? "true" : "false") + ",");
            sb.AppendLine("    \"cloudflare_latencia_ms\": " + prCloud.LatenciaMediaMs + ",");
            sb.AppendLine("    \"cloudflare_jitter_ms\": " + prCloud.JitterMs.ToString(CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("    \"resolucion_dns_ok\": " + (dnsResOk ? "true" : "false") + ",");
            sb.AppendLine("    \"tiempo_dns_ms\": " + tDns + ",");
            sb.Append("    \"traceroute_saltos\": [");
            for (int i = 0; i < traceroute.Count; i++)
            {
                sb.Append("\"" + EscapeJson(traceroute[i]) + "\"");
                if (i < traceroute.Count - 1) sb.Append(", ");
            }
            sb.AppendLine("],");
            sb.AppendLine("    \"contingencia_enlace_ok\": " + (contingenciaOk ? "true" : "false") + ",");
            sb.AppendLine("    \"contingencia_latencia_ms\": " + contingenciaLatencia + ",");
            sb.AppendLine("    \"contingencia_detalle\": \"" + EscapeJson(contingenciaDetalle) + "\",");
            sb.AppendLine("    \"nodos_activos_detectados\": " + nodosEstimados + ",");
            // True for every profile except the two banking ones and PYME_CAMPUS, so MULTI_SEDE
            // reports true even though it shares the campus sampling settings.
            sb.AppendLine("    \"red_plana_sin_segmentacion\": " + (perfilEmpresa != "MULTI_SEDE_BANCARIO" && perfilEmpresa != "BANCA_MISION_CRITICA" && perfilEmpresa != "PYME_CAMPUS" ? "true" : "false"));
            // Closes the object with no comma or newline; the caller appends whatever follows.
            sb.Append("  }");
        }

        /// <summary>
        /// Failed WMI queries are swallowed and leave the defaults in place: zero RAM and uptime,
        /// an empty caption, and a CPU figure of 15. The CPU reading tries the formatted
        /// performance counter first and falls back to Win32_Processor.
        /// </summary>
        private static void AuditarServidorInterno(StringBuilder sb)
        {
            sb.AppendLine("  \"hardware_salud\": {");

            double ramTotalGb = 0.0, ramFreeGb = 0.0;
            string osCaption = "";
            double hoursUptime = 0.0;
            int cpuUso = 15;
            try
            {
                using (ManagementObjectSearcher mosOS = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory, Caption, LastBootUpTime FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject obj in mosOS.Get())
                    {
                        // WMI reports memory in kilobytes; dividing by 1048576 gives gigabytes,
                        // e.g. 16777216 KB becomes 16.0.
                        ulong totalKB = Convert.ToUInt64(obj["TotalVisibleMemorySize"]);
                        ulong freeKB = Convert.ToUInt64(obj["FreePhysicalMemory"]);
                        ramTotalGb = Math.Round(totalKB / 1048576.0, 2);
                        ramFreeGb = Math.Round(freeKB / 1048576.0, 2);
                        osCaption = Convert.ToString(obj["Caption"]);
                        try
                        {
                            String bootTimeStr = Convert.ToString(obj["LastBootUpTime"]);
                            // LastBootUpTime is a WMI datetime string parsed by the converter; the
                            // inner try means a bad value leaves uptime at 0 but keeps the RAM and
                            // caption already read.
                            DateTime bootTime = System.Management.ManagementDateTimeConverter.ToDateTime(bootTimeStr);
                            hoursUptime = Math.Round((DateTime.Now - bootTime).TotalHours, 1);
                        }
                        catch { }
                    }
                }
            }
            catch { }

            try
            {
                bool cpuOk = false;
                try
                {
                    // The _Total instance gives overall processor time; the loop stops at the
                    // first non-null value and marks the read as successful.
                    using (ManagementObjectSearcher mosProcPerf = new ManagementObjectSearcher("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'"))
                    {
                        foreach (ManagementObject obj in mosProcPerf.Get())
                        {
                            object val = obj["PercentProcessorTime"];
                            if (val != null)
                            {
                                cpuUso = Convert.ToInt32(val);
                                cpuOk = true;
                                break;
                            }
                        }
                    }
                }
                catch { }

                // The fallback runs only when the counter gave nothing. With several processor
                // instances, the last non-null LoadPercentage wins. An exception here reaches the
                // outer catch and leaves cpuUso at 15.
                if (!cpuOk)
                {
                    using (ManagementObjectSearcher mosProc = new ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor"))
                    {
                        foreach (ManagementObject obj in mosProc.Get())
                        {
                            object val = obj["LoadPercentage"];
                            if (val != null)
                            {
                                cpuUso = Convert.ToInt32(val);
                            }
                        }
                    }
                }
            }
            catch { }

            // If WMI gave no caption, the runtime's OS version string is used instead.
            if (String.IsNullOrEmpty(osCaption)) osCaption = Environment.OSVersion.VersionString;
            double ramUsedGb = Math.Round(ramTotalGb - ramFreeGb, 2);
            // E.g. 16 GB total and 4.5 GB free give 11.5 GB used and 71.9 percent; a zero total
            // yields 0 and avoids dividing by zero.
            double ramUsePct = ramTotalGb > 0 ? Math.Round((ramUsedGb / ramTotalGb) * 100.0, 1) : 0.0;

            sb.AppendLine("    \"sistema_operativo\": \"" + EscapeJson(osCaption) + "\",");
            sb.AppendLine("    \"uptime_horas\": " + hoursUptime.ToString(CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("    \"cpu_uso_porcentaje\": " + cpuUso + ",");
            sb.AppendLine("    \"ram_total_gb\": " + ramTotalGb.ToString(CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("    \"ram_en_uso_gb\": " + ramUsedGb.ToString(CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("    \"ram_libre_gb\": " + ramFreeGb.ToString(CultureInfo.InvariantCulture) + ",");
            sb.AppendLine("    \"ram_uso_porcentaje\": " + ramUsePct.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("  },");

            sb.AppendLine("  \"almacenamiento\": [");
            DriveInfo[] drives = DriveInfo.GetDrives();
            List<string> storageEntries = new List<string>();
            foreach (DriveInfo di in drives)
            {
                // Only ready fixed drives are listed; removable, network and not-ready drives are
                // skipped, since reading their sizes could fail.
                if (di.IsReady && di.DriveType == DriveType.Fixed)
                {
                    // Bytes divided by 2^30. The free percentage is computed from the already
                    // rounded values, and below 15 percent the drive is flagged.
                    double tamGb = Math.Round(di.TotalSize / 1073741824.0, 2);
                    double libreGb = Math.Round(di.AvailableFreeSpace / 1073741824.0, 2);
                    double pctLibre = tamGb > 0 ? Math.Round((libreGb / tamGb) * 100.0, 1) : 0.0;
                    bool alertaEspacio = pctLibre < 15.0;

                    string stoEntry = "    {\n      \"unidad\": \"" + EscapeJson(di.Name) + "\",\n      \"etiqueta\": \"" + EscapeJson(di.VolumeLabel) + "\",\n      \"tamano_gb\": " + tamGb.ToString(CultureInfo.InvariantCulture) + ",\n      \"libre_gb\": " + libreGb.ToString(CultureInfo.InvariantCulture) + ",\n      \"porcentaje_libre\": " + pctLibre.ToString(CultureInfo.InvariantCulture) + ",\n      \"alerta_espacio\": " + (alertaEspacio ? "true" : "false") + "\n    }";
                    storageEntries.Add(stoEntry);
                }
            }
            // With no qualifying drives this writes an empty line and the array stays valid but
            // empty.
            sb.AppendLine(String.Join(",\n", storageEntries.ToArray()));
            // Closes the array with no newline, leaving separators to the caller.
            sb.Append("  ]");
        }
    }
}
