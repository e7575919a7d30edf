/*
 * Probes the local network and cloud endpoints for a diagnostics report, and draws its progress
 * line. Addresses, gateway and DNS servers are read from interfaces that are up and not loopback.
 * Ping sampling and traceroute move the progress display across a caller-given percentage span,
 * and Space or Enter stops them early. The Microsoft and AWS audits each append one JSON object to
 * a shared StringBuilder, built from tool output, registry, service and TCP checks. Most failures
 * are caught and turned into defaults, so callers get fallback values instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Linq;

namespace Velmera.Diagnostics
{
    internal partial class Program
    {
        private static string ObtenerIPLocal()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // A loopback adapter is excluded by its type, and an adapter that is not Up is
                    // skipped even if it still lists addresses.
                    if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        IPInterfaceProperties props = nic.GetIPProperties();
                        foreach (UnicastIPAddressInformation ip in props.UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                            {
                                return ip.Address.ToString();
                            }
                        }
                    }
                }
            }
            catch { }
            return "127.0.0.1";
        }

        /// <summary>
        /// Walks the interfaces the same way and returns the first IPv4 gateway found. It returns
        /// null when no up interface has one or when enumeration throws, so callers must check for
        /// null.
        /// </summary>
        private static string ObtenerDefaultGateway()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        IPInterfaceProperties props = nic.GetIPProperties();
                        foreach (GatewayIPAddressInformation gateway in props.GatewayAddresses)
                        {
                            if (gateway.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                return gateway.Address.ToString();
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Gathers distinct IPv4 DNS servers from every up, non-loopback interface, in the order
        /// first seen. If an exception stops the walk partway, the servers found so far are kept.
        /// </summary>
        private static List<string> ObtenerServidoresDNS()
        {
            List<string> dnsList = new List<string>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        IPInterfaceProperties props = nic.GetIPProperties();
                        foreach (IPAddress dns in props.DnsAddresses)
                        {
                            if (dns.AddressFamily == AddressFamily.InterNetwork)
                            {
                                string addr = dns.ToString();
                                // The Contains check drops a server listed by two adapters, so
                                // each address appears once.
                                if (!dnsList.Contains(addr))
                                {
                                    dnsList.Add(addr);
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Only a completely empty result gets the two public fallback resolvers, so the
            // returned list is never empty.
            if (dnsList.Count == 0)
            {
                dnsList.Add("8.8.8.8");
                dnsList.Add("8.8.4.4");
            }
            return dnsList;
        }

        /// <summary>
        /// Clamps the percentage to 0..100 and notifies the GUI hook first. In GUI mode it stops
        /// there. Otherwise it redraws one console line in place on a remembered row, using the
        /// shared fields _progresoTop and _puntosPaso.
        /// </summary>
        private static void ActualizarBarraProgreso(int porcentaje, string etapa = "")
        {
            if (porcentaje > 100) porcentaje = 100;
            if (porcentaje < 0) porcentaje = 0;

            if (OnGuiProgress != null)
            {
                // An exception thrown by the GUI handler is swallowed so the probe that is
                // reporting progress keeps running. A null stage is passed on as an empty string.
                try { OnGuiProgress(porcentaje, etapa ?? ""); } catch { }
            }

            if (ModoGuiActivo) return;

            int totalBloques = 14;
            // Integer division fills blocks by whole steps only. At 50 percent, 50*14/100 gives 7
            // full and 7 empty blocks. At 99 it gives 13, so only 100 fills all 14.
            int bloquesLlenos = (porcentaje * totalBloques) / 100;
            int bloquesVacios = totalBloques - bloquesLlenos;

            string barra = new string('█', bloquesLlenos) + new string('░', bloquesVacios);
            // An empty company name shows "Corporativa". A 20-character name becomes its first 16
            // characters plus "..", which is 18 characters.
            string empresa = string.IsNullOrEmpty(_empresaActual) ? "Corporativa" : _empresaActual;

            // Limitar longitud de nombres de empresa demasiado largos
            if (empresa.Length > 18) empresa = empresa.Substring(0, 16) + "..";

            // Cycles 1, 2, 3, 1, … across calls, so the dots animate one step per update.
            // PadRight(3) keeps the bar from shifting as the dot count changes.
            _puntosPaso = (_puntosPaso % 3) + 1;
            string puntos = new string('.', _puntosPaso).PadRight(3);

            // Línea técnica institucional
            string mensaje = $" Analizando infraestructura TI Interna de {empresa}";

            // Caps the message at 50 characters so a long company name cannot push the bar off the
            // line.
            if (mensaje.Length > 50) mensaje = mensaje.Substring(0, 50);

            // The ",3" alignment right-pads the percentage to three characters, so "  7%" and
            // "100%" line up.
            string linea = $"{mensaje}{puntos} [{barra}] {porcentaje,3}%";

            // Llenar de forma elegante y robusta sin artefactos de espacios colapsados
            if (linea.Length > 95) linea = linea.Substring(0, 95);
            // The line is cut at 95 characters and then padded to 100 with spaces. This overwrites
            // any leftover text from an earlier, longer line on the same row.
            linea = linea.PadRight(100);

            try
            {
                // With redirected output no cursor positioning is attempted. Each update is then
                // written one after another, each prefixed with a carriage return.
                if (!Console.IsOutputRedirected)
                {
                    // A negative _progresoTop means no bar row is fixed yet. The first draw
                    // captures the current row, and later calls jump back to that row even if
                    // other output moved the cursor.
                    if (_progresoTop < 0)
                    {
                        _progresoTop = Console.CursorTop;
                    }
                    Console.SetCursorPosition(0, _progresoTop);
                }
            }
            catch { }

            // The colour is set just for this write and reset right after, so later console output
            // is not tinted cyan.
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write("\r" + linea);
            Console.ResetColor();

            if (porcentaje >= 100)
            {
                // Resetting to -1 at completion makes the next bar claim whatever row is current
                // when it starts, instead of overwriting the finished one.
                _progresoTop = -1;
            }
        }

        /// <summary>
        /// Sends totalMuestras echo requests with a 32-byte zero payload, sleeping intervaloMs
        /// after each, and summarizes min, max, mean, jitter, TTL and loss. PaquetesEnviados is set
        /// to the requested count up front. Samples skipped by an early stop therefore count toward
        /// the loss percentage. With a count of zero the loop never runs and loss is reported as
        /// 100.
        /// </summary>
        private static MetricasPingDetalladas ProbarPingMuestreo(string ip, int totalMuestras, int intervaloMs, int pctInicio, int pctFin, string etiqueta)
        {
            MetricasPingDetalladas res = new MetricasPingDetalladas();
            res.PaquetesEnviados = totalMuestras;
            List<long> tiemposValidos = new List<long>();
            List<int> ttlsValidos = new List<int>();

            using (Ping pingSender = new Ping())
            {
                // TTL 64 with the don't-fragment flag set, the same for every sample.
                PingOptions options = new PingOptions(64, true);
                byte[] buffer = new byte[32];

                for (int i = 0; i < totalMuestras; i++)
                {
                    PingReply reply;
                    try
                    {
                        // Uses a 500 ms timeout. A timeout, a non-success status or an exception
                        // only leaves the sample out of the lists, so it shows up as loss.
                        reply = pingSender.Send(ip, 500, buffer, options);
                        if (reply != null && reply.Status == IPStatus.Success)
                        {
                            res.PaquetesRecibidos++;
                            tiemposValidos.Add(reply.RoundtripTime);
                            if (reply.Options != null)
                            {
                                // The TTL is recorded only when the reply carries options, so
                                // ttlsValidos can hold fewer entries than tiemposValidos.
                                ttlsValidos.Add(reply.Options.Ttl);
                            }
                        }
                    }
                    catch { }

                    // Suave progresión: baja la barra un poco pero NO inunda la consola
                    int pctSuave = pctInicio + (((i + 1) * (pctFin - pctInicio)) / totalMuestras);
                    // Maps progress linearly over the span. With pctInicio 10, pctFin 30 and 4
                    // samples, i = 0..3 gives 15, 20, 25 and 30, so the last sample lands exactly
                    // on pctFin.
                    ActualizarBarraProgreso(pctSuave, etiqueta);

                    // Lectura segura de teclado para cortar que no inunda
                    try
                    {
                        // KeyAvailable is checked first so reading never blocks. Keys other than
                        // Space or Enter are consumed and ignored.
                        if (!Console.IsInputRedirected && Console.KeyAvailable)
                        {
                            ConsoleKeyInfo key = Console.ReadKey(true);
                            if (key.Key == ConsoleKey.Spacebar || key.Key == ConsoleKey.Enter)
                            {
                                break;
                            }
                        }
                    }
                    catch { }

                    // The sleep also runs after the last sample, so a full run takes at least
                    // totalMuestras × intervaloMs.
                    Thread.Sleep(intervaloMs);
                }
            }

            if (tiemposValidos.Count == 0)
            {
                // The TCP fallback applies only to these three literal addresses. Any other host
                // with no ICMP replies falls through to the loss calculation with Exitoso left
                // unset and no latency figures.
                if (ip == "8.8.8.8" || ip == "1.1.1.1" || ip == "8.8.4.4")
                {
                    // Port 443 is tried first. A result of -1 means that connect failed, so port
                    // 53 is tried next.
                    int tcpRtt = ProbarConectividadTcp(ip, 443);
                    if (tcpRtt < 0)
                    {
                        tcpRtt = ProbarConectividadTcp(ip, 53);
                    }

                    // Solo la latencia TCP se mide aquí: sin respuestas ICMP no hay jitter ni TTL,
                    // y la pérdida de paquetes sigue siendo total.
                    if (tcpRtt >= 0)
                    {
                        // This branch returns before the generic loss calculation. The result is
                        // marked successful while loss stays at 100, and min, max and mean all
                        // hold the one TCP time.
                        res.Exitoso = true;
                        res.LatenciaMediaMs = tcpRtt;
                        res.LatenciaMinMs = tcpRtt;
                        res.LatenciaMaxMs = tcpRtt;
                        res.JitterMs = 0;
                        res.TtlPromedio = 0;
                        res.PerdidaPorcentaje = 100.0;
                        return res;
                    }
                }
            }

            // Cálculos estadísticos de robustez PRO
            if (tiemposValidos.Count > 0)
            {
                res.Exitoso = true;
                long total = 0;
                // Min and max start from the first sample, so the loop never compares against a
                // default of zero.
                res.LatenciaMinMs = tiemposValidos[0];
                res.LatenciaMaxMs = tiemposValidos[0];

                for (int i = 0; i < tiemposValidos.Count; i++)
                {
                    total += tiemposValidos[i];
                    if (tiemposValidos[i] < res.LatenciaMinMs)
                    {
                        res.LatenciaMinMs = tiemposValidos[i];
                    }

                    if (tiemposValidos[i] > res.LatenciaMaxMs)
                    {
                        res.LatenciaMaxMs = tiemposValidos[i];
                    }
                }
                // Integer division truncates: samples 10, 11, 12 and 14 total 47, and 47 / 4 gives
                // 11.
                res.LatenciaMediaMs = total / tiemposValidos.Count;

                // Jitter RFC 3550 aproximado
                if (tiemposValidos.Count > 1)
                {
                    double sumaVariaciones = 0;
                    // Averages the absolute differences between consecutive round trips. For 10,
                    // 14, 11 the differences are 4 and 3, so the jitter is 7 / 2 = 3.5. With a
                    // single sample JitterMs keeps its default.
                    for (int i = 1; i < tiemposValidos.Count; i++)
                    {
                        sumaVariaciones += Math.Abs(tiemposValidos[i] - tiemposValidos[i - 1]);
                    }
                    res.JitterMs = Math.Round(sumaVariaciones / (tiemposValidos.Count - 1), 2);
                }

                // TTL (Time To Live) Promedio
                if (ttlsValidos.Count > 0)
                {
                    int ttlSum = 0;
                    foreach (int ttl in ttlsValidos)
                    {
                        ttlSum += ttl;
                    }
                    // Truncating integer average: TTLs 117 and 118 give 235 / 2 = 117.
                    res.TtlPromedio = ttlSum / ttlsValidos.Count;
                }
            }

            // Ten sent and seven received gives 30.0. Three sent and two received gives 33.3 after
            // rounding to one decimal. A non-positive sent count reports 100.
            res.PerdidaPorcentaje = res.PaquetesEnviados > 0 ? Math.Round(((double)(res.PaquetesEnviados - res.PaquetesRecibidos) / res.PaquetesEnviados) * 100.0, 1) : 100.0;
            return res;
        }

        /// <summary>
        /// Sends one echo per TTL from 1 up to maxSaltos and records a "Salto" line for every
        /// non-null reply. It stops at the first Success status or on Space/Enter. A hop whose send
        /// throws adds no line, so the returned list can skip hop numbers or be empty. A maxSaltos
        /// of zero runs no hops.
        /// </summary>
        private static List<string> ProbarTraceroute(string host, int maxSaltos, int pctInicio, int pctFin, int sleepMs = 250)
        {
            List<string> saltos = new List<string>();
            try
            {
                using (Ping traceroutePing = new Ping())
                {
                    byte[] buffer = new byte[32];
                    for (int ttl = 1; ttl <= maxSaltos; ttl++)
                    {
                        // A fresh options object carries the hop's TTL, so routers along the path
                        // answer once the TTL runs out.
                        PingOptions optionsTrace = new PingOptions(ttl, true);
                        PingReply replyTrace;
                        try
                        {
                            replyTrace = traceroutePing.Send(host, 500, buffer, optionsTrace);
                            if (replyTrace != null)
                            {
                                // A reply without an address is written as "*". The round-trip
                                // time is printed whatever the status.
                                string hopAddr = (replyTrace.Address != null) ? replyTrace.Address.ToString() : "*";
                                saltos.Add($"Salto {ttl}: {hopAddr} ({replyTrace.RoundtripTime} ms)");
                                if (replyTrace.Status == IPStatus.Success)
                                {
                                    // This break skips the progress update and sleep for the final
                                    // hop, so the bar can end below pctFin when the destination
                                    // answers.
                                    break;
                                }
                            }
                        }
                        catch { }

                        // With pctInicio 40, pctFin 60 and 20 hops, each hop advances the bar by
                        // exactly one point. The last hop reaches 60.
                        int pctSuave = pctInicio + ((ttl * (pctFin - pctInicio)) / maxSaltos);
                        ActualizarBarraProgreso(pctSuave, $"Traceroute {host} (Salto {ttl})");

                        // Lectura segura de teclado para cortar que no inunda
                        try
                        {
                            if (!Console.IsInputRedirected && Console.KeyAvailable)
                            {
                                ConsoleKeyInfo key = Console.ReadKey(true);
                                if (key.Key == ConsoleKey.Spacebar || key.Key == ConsoleKey.Enter)
                                {
                                    break;
                                }
                            }
                        }
                        catch { }

                        // The sleep follows every hop that did not break out, 250 ms by default.
                        Thread.Sleep(sleepMs);
                    }
                }
            }
            catch { }
            return saltos;
        }

        /// <summary>
        /// Sends one echo with the library's default payload and options. It returns true only on
        /// Success and then sets rtt. Otherwise rtt stays 0 and any exception gives false.
        /// </summary>
        private static bool ProbarPing(string ip, int timeoutMs, out long rtt)
        {
            rtt = 0;
            try
            {
                using (Ping ping = new Ping())
                {
                    PingReply reply = ping.Send(ip, timeoutMs);
                    if (reply != null && reply.Status == IPStatus.Success)
                    {
                        rtt = reply.RoundtripTime;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Times a blocking name lookup. It returns true only when at least one address comes back.
        /// The elapsed time is set even for an empty result, but stays 0 when the lookup throws.
        /// </summary>
        private static bool ProbarResolucionDNS(string host, out long ms)
        {
            ms = 0;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                System.Net.IPHostEntry entry = System.Net.Dns.GetHostEntry(host);
                sw.Stop();
                ms = sw.ElapsedMilliseconds;
                return entry.AddressList != null && entry.AddressList.Length > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added before quotes are not doubled
        /// again. Carriage returns are dropped and line feeds become spaces. For example, a"b\c
        /// becomes a\"b\\c. Null or empty input gives an empty string.
        /// </summary>
        private static string EscapeJson(string val)
        {
            if (string.IsNullOrEmpty(val)) return "";
            return val.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\r", "")
                      .Replace("\n", " ");
        }

        /// <summary>
        /// JSON array of the escaped texts, separated by ", "; an empty list gives [].
        /// </summary>
        private static string JsonArregloTextos(List<string> valores)
        {
            // Each item goes through EscapeJson, so a null entry is written as "".
            return "[" + (valores.Count > 0 ? "\"" + string.Join("\", \"", valores.ConvertAll(EscapeJson).ToArray()) + "\"" : "") + "]";
        }

        /// <summary>
        /// Appends the "diagnostico_cloud_microsoft" object without a trailing comma or newline, so
        /// the caller must add any separator. When skipped it writes fixed values plus the reason
        /// and failed attempts. When evaluated it combines dsregcmd output, a TCP check to the
        /// login endpoint, the Click-to-Run registry and the Sense service. Only the evaluated
        /// branch writes defender_cloud_activo.
        /// </summary>
        private static void AuditarCloudMicrosoftInterno(StringBuilder jsonBuilder, InformacionServidorAuditado infoServidor)
        {
            jsonBuilder.AppendLine("  \"diagnostico_cloud_microsoft\": {");

            // Evaluation needs both a configured tenant and the connected flag. Either one missing
            // yields the skipped object.
            if (string.IsNullOrEmpty(infoServidor.TenantMicrosoft) || !infoServidor.MicrosoftConectado)
            {
                jsonBuilder.AppendLine("    \"evaluado\": false,");
                jsonBuilder.AppendLine("    \"disclaimer_legal_aceptado\": false,");
                jsonBuilder.AppendLine($"    \"intentos_fallidos\": {infoServidor.MicrosoftIntentosFallidos},");
                // A null skip reason is replaced by a default text before escaping.
                jsonBuilder.AppendLine($"    \"motivo_no_evaluado\": \"{EscapeJson(infoServidor.MicrosoftMotivoOmision ?? "Evaluacion Cloud omitida")}\",");
                jsonBuilder.AppendLine($"    \"tenant_nombre\": \"No evaluado (Omitido por el operador)\",");
                jsonBuilder.AppendLine($"    \"tenant_id\": \"No configurado\",");
                jsonBuilder.AppendLine("    \"entra_id_vinculado\": false,");
                jsonBuilder.AppendLine("    \"azure_ad_joined\": \"NO\",");
                jsonBuilder.AppendLine("    \"intune_mdm_activo\": false,");
                jsonBuilder.AppendLine("    \"m365_apps_instalado\": false,");
                jsonBuilder.AppendLine("    \"conectividad_login_ms_ok\": false,");
                jsonBuilder.AppendLine("    \"latencia_login_ms\": 0,");
                jsonBuilder.AppendLine("    \"estado_evaluado_entra_id\": \"[NO EVALUADO] Credenciales de Tenant no suministradas por el operador\",");
                jsonBuilder.AppendLine("    \"estado_evaluado_intune\": \"[NO EVALUADO] Evaluacion MDM omitida (Sin acceso a Tenant Cloud)\",");
                jsonBuilder.AppendLine("    \"estado_evaluado_conexion\": \"[NO EVALUADO] Evaluacion Cloud Microsoft no solicitada\"");
                jsonBuilder.Append("  }"); // <--- SIN coma al final
                return;
            }

            bool vinculadoEntraId = false;
            // Name and ID both start from the configured tenant value, so the report still shows
            // something when dsregcmd reports neither.
            string tenantNombreDetectado = infoServidor.TenantMicrosoft;
            string tenantIdDetectado = infoServidor.TenantMicrosoft;
            bool mdmActivo = false;
            // This text is written only when the device is joined. Otherwise azure_ad_joined is
            // "NO".
            string m365TenantDescriptivo = "YES (Autenticado via Tenant)";

            try
            {
                // dsregcmd prints "Key : value" lines. The length checks require text after each
                // label. A missing label, or a failure to run the tool, leaves the name and ID at
                // the configured tenant value and the device as not joined.
                ProcessStartInfo startInfo = new ProcessStartInfo("dsregcmd.exe", "/status");
                startInfo.RedirectStandardOutput = true;
                // Redirecting standard output requires UseShellExecute to be false.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                using (Process process = Process.Start(startInfo))
                {
                    // Output is read to the end before waiting, so a full pipe cannot block the
                    // child while the parent waits. WaitForExit then waits at most 3 seconds more.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(3000);

                    // Splitting on both characters with empty entries removed handles CRLF line
                    // endings without producing blank lines.
                    string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string line in lines)
                    {
                        string trimmed = line.Trim();
                        if (trimmed.StartsWith("AzureAdJoined :"))
                        {
                            // "AzureAdJoined : YES" sets true. If the label appears more than
                            // once, the last occurrence wins.
                            vinculadoEntraId = trimmed.EndsWith("YES");
                        }
                        // The label is 12 characters, so a length over 13 needs at least two more
                        // characters. "TenantName : X" (14 characters) passes. Likewise, "TenantId
                        // :" is 10 characters and needs one more, and "MdmEnrollmentUrl :" is 18
                        // and needs three more.
                        if (trimmed.StartsWith("TenantName :") && trimmed.Length > 13)
                        {
                            tenantNombreDetectado = trimmed.Replace("TenantName :", "").Trim();
                        }
                        if (trimmed.StartsWith("TenantId :") && trimmed.Length > 10)
                        {
                            tenantIdDetectado = trimmed.Replace("TenantId :", "").Trim();
                        }
                        if (trimmed.StartsWith("MdmEnrollmentUrl :") && trimmed.Length > 20)
                        {
                            // Any MdmEnrollmentUrl value long enough to pass the check counts as
                            // MDM active. The URL itself is not examined.
                            mdmActivo = true;
                        }
                    }
                }
            }
            catch { }

            // A result of -1 means no connection within the TCP probe's limit. The latency field
            // is then written as 0.
            int loginMsRtt = ProbarConectividadTcp("login.microsoftonline.com", 443);
            bool conectividadMs = loginMsRtt >= 0;

            bool m365Instalado = false;
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\ClickToRun\Configuration"))
                {
                    if (key != null)
                    {
                        object releaseIds = key.GetValue("ProductReleaseIds");
                        // The release IDs are lower-cased, so "O365…" and "o365…" both match as a
                        // substring.
                        if (releaseIds != null && releaseIds.ToString().ToLower().Contains("o365"))
                            m365Instalado = true;
                    }
                }
            }
            catch { }

            // Detección de Microsoft Defender for Cloud (servicio de sensor EDR activo)
            bool defenderCloudActivo = false;
            try
            {
                // Only a Running Sense service counts. A missing service throws on Status, which
                // is caught and leaves the flag false.
                using (System.ServiceProcess.ServiceController svc = new System.ServiceProcess.ServiceController("Sense"))
                {
                    if (svc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        defenderCloudActivo = true;
                    }
                }
            }
            catch { }

            // Both outcomes include the tenant name, which may be the configured value when
            // dsregcmd gave none.
            string estadoEvaluadoEntraId = vinculadoEntraId ? $"[OK] Vinculado a Entra ID ({tenantNombreDetectado})" : $"[ALERTA] Equipo no vinculado a Entra ID ({tenantNombreDetectado})";
            string estadoEvaluadoIntune = mdmActivo ? "[OK] Administrado por Microsoft Intune (MDM)" : "[ALERTA] Sin gestión centralizada MDM / Intune";
            string estadoEvaluadoConexion = conectividadMs ? $"[OK] Enlace Operativo ({loginMsRtt} ms)" : "[CRITICO] Sin conexión a Microsoft Cloud";
            string estadoEvaluadoDefenderCloud = defenderCloudActivo ? "[OK] Microsoft Defender for Cloud / Endpoint Activo" : "[INFO] Defender for Cloud no configurado en este endpoint";

            // The field order differs from the skipped branch, so consumers must read fields by
            // key.
            jsonBuilder.AppendLine("    \"evaluado\": true,");
            jsonBuilder.AppendLine($"    \"entra_id_vinculado\": {(vinculadoEntraId ? "true" : "false")},");
            jsonBuilder.AppendLine($"    \"azure_ad_joined\": \"{EscapeJson(vinculadoEntraId ? m365TenantDescriptivo : "NO")}\",");
            jsonBuilder.AppendLine($"    \"tenant_nombre\": \"{EscapeJson(tenantNombreDetectado)}\",");
            jsonBuilder.AppendLine($"    \"tenant_id\": \"{EscapeJson(tenantIdDetectado)}\",");
            jsonBuilder.AppendLine($"    \"intune_mdm_activo\": {(mdmActivo ? "true" : "false")},");
            jsonBuilder.AppendLine($"    \"defender_cloud_activo\": {(defenderCloudActivo ? "true" : "false")},");
            jsonBuilder.AppendLine($"    \"m365_apps_instalado\": {(m365Instalado ? "true" : "false")},");
            jsonBuilder.AppendLine($"    \"conectividad_login_ms_ok\": {(conectividadMs ? "true" : "false")},");
            jsonBuilder.AppendLine($"    \"latencia_login_ms\": {(loginMsRtt >= 0 ? loginMsRtt : 0)},");
            jsonBuilder.AppendLine($"    \"disclaimer_legal_aceptado\": true,");
            jsonBuilder.AppendLine($"    \"estado_evaluado_entra_id\": \"{EscapeJson(estadoEvaluadoEntraId)}\",");
            jsonBuilder.AppendLine($"    \"estado_evaluado_intune\": \"{EscapeJson(estadoEvaluadoIntune)}\",");
            jsonBuilder.AppendLine($"    \"estado_evaluado_defender_cloud\": \"{EscapeJson(estadoEvaluadoDefenderCloud)}\",");
            jsonBuilder.AppendLine($"    \"estado_evaluado_conexion\": \"{EscapeJson(estadoEvaluadoConexion)}\"");
            jsonBuilder.Append("  }"); // <--- SIN coma al final
        }

        /// <summary>
        /// Appends "diagnostico_cloud_aws" with the same no-trailing-comma contract as the
        /// Microsoft audit. It is skipped when no account is set or the connected flag is false.
        /// Otherwise it checks the SSM agent service, the presence of the CLI, and TCP reachability
        /// of two endpoints.
        /// </summary>
        private static void AuditarCloudAwsInterno(StringBuilder jsonBuilder, InformacionServidorAuditado infoServidor)
        {
            jsonBuilder.AppendLine("  \"diagnostico_cloud_aws\": {");

            if (string.IsNullOrEmpty(infoServidor.CuentaAws) || !infoServidor.AwsConectado)
            {
                jsonBuilder.AppendLine("    \"evaluado\": false,");
                jsonBuilder.AppendLine("    \"disclaimer_legal_aceptado\": false,");
                jsonBuilder.AppendLine($"    \"intentos_fallidos\": {infoServidor.AwsIntentosFallidos},");
                jsonBuilder.AppendLine($"    \"motivo_no_evaluado\": \"{EscapeJson(infoServidor.AwsMotivoOmision ?? "Evaluacion Cloud omitida")}\",");
                jsonBuilder.AppendLine($"    \"cuenta_aws\": \"No evaluada (Omitida por el operador)\",");
                jsonBuilder.AppendLine("    \"aws_ssm_agent_instalado\": false,");
                jsonBuilder.AppendLine("    \"aws_cli_instalado\": false,");
                jsonBuilder.AppendLine("    \"conectividad_s3_ok\": false,");
                jsonBuilder.AppendLine("    \"latencia_s3_ms\": 0,");
                jsonBuilder.AppendLine("    \"conectividad_aws_ok\": false,");
                jsonBuilder.AppendLine("    \"latencia_aws_ms\": 0,");
                jsonBuilder.AppendLine("    \"estado_evaluado_cargas\": \"[NO EVALUADO] Credenciales AWS no suministradas por el operador\",");
                jsonBuilder.AppendLine("    \"estado_evaluado_conexion\": \"[NO EVALUADO] Evaluacion Cloud AWS no solicitada\"");
                jsonBuilder.Append("  }"); // <--- SIN coma al final
                return;
            }

            string cuentaAwsDetectada = infoServidor.CuentaAws;
            bool ssmAgentInstalado = false;
            bool awsCliInstalado = false;

            try
            {
                using (ServiceController sc = new ServiceController("AmazonSSMAgent"))
                {
                    // Running or Stopped both count as installed, since the service exists. Paused
                    // or pending states leave the flag false.
                    if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running || sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                    {
                        ssmAgentInstalado = true;
                    }
                }
            }
            catch { }

            try
            {
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                // Any PATH text containing "aws" in any letter case counts, as does the fixed CLI
                // v2 install path.
                if (path.ToLower().Contains("aws") || System.IO.File.Exists(@"C:\Program Files\Amazon\AWSCLIV2\aws.exe"))
                {
                    awsCliInstalado = true;
                }
            }
            catch { }

            // Each probe can wait up to 2 seconds, so these two checks add up to about 4 seconds
            // when both endpoints are unreachable.
            int s3Rtt = ProbarConectividadTcp("s3.amazonaws.com", 443);
            bool s3Ok = s3Rtt >= 0;

            int awsRtt = ProbarConectividadTcp("amazonaws.com", 443);
            bool conectividadAws = awsRtt >= 0;

            // Both outcomes are "[OK]". Only the text says whether local AWS agents or tools were
            // found.
            string estadoEvaluadoCargas = (ssmAgentInstalado || awsCliInstalado) ? "[OK] Conforme (Servicios / Agentes AWS activos)" : "[OK] Conforme (Sin dependencias ni agentes AWS locales)";
            string estadoEvaluadoConexion = conectividadAws ? $"[OK] Enlace Operativo ({awsRtt} ms)" : "[ALERTA] Restricción a endpoints AWS";

            jsonBuilder.AppendLine("    \"evaluado\": true,");
            jsonBuilder.AppendLine($"    \"cuenta_aws\": \"{EscapeJson(cuentaAwsDetectada)}\",");
            jsonBuilder.AppendLine($"    \"aws_ssm_agent_instalado\": {(ssmAgentInstalado ? "true" : "false")},");
            jsonBuilder.AppendLine($"    \"aws_cli_instalado\": {(awsCliInstalado ? "true" : "false")},");
            jsonBuilder.AppendLine($"    \"conectividad_s3_ok\": {(s3Ok ? "true" : "false")},");
            jsonBuilder.AppendLine($"    \"latencia_s3_ms\": {(s3Rtt >= 0 ? s3Rtt : 0)},");
            jsonBuilder.AppendLine($"    \"conectividad_aws_ok\": {(conectividadAws ? "true" : "false")},");
            jsonBuilder.AppendLine($"    \"latencia_aws_ms\": {(awsRtt >= 0 ? awsRtt : 0)},");
            jsonBuilder.AppendLine($"    \"disclaimer_legal_aceptado\": true,");
            jsonBuilder.AppendLine($"    \"estado_evaluado_cargas\": \"{EscapeJson(estadoEvaluadoCargas)}\",");
            jsonBuilder.AppendLine($"    \"estado_evaluado_conexion\": \"{EscapeJson(estadoEvaluadoConexion)}\"");
            jsonBuilder.Append("  }"); // <--- SIN coma al final
        }

        /// <summary>
        /// Only opens a TCP connection; no TLS or HTTP is exchanged, which is why it also serves
        /// for port 53. It returns elapsed ms including name resolution, or -1 on failure or after
        /// 2 s. On timeout the pending connect is dropped when the client is disposed.
        /// </summary>
        private static int ProbarConectividadTcp(string host, int port)
        {
            Stopwatch swLocal = Stopwatch.StartNew();
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    // The stopwatch is already running, and a host name passed here is resolved
                    // inside the connect.
                    IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                    // Waits at most 2000 ms for the connect to finish.
                    bool success = ar.AsyncWaitHandle.WaitOne(2000, false);
                    // The handle also signals when a connect fails. That is why Connected is
                    // checked too, and a failed connect returns -1 without calling EndConnect.
                    if (success && tcp.Connected)
                    {
                        tcp.EndConnect(ar);
                        swLocal.Stop();
                        return (int)swLocal.ElapsedMilliseconds;
                    }
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Waits for any key without echoing it. When input is redirected ReadKey throws, which is
        /// caught, so the method returns right away.
        /// </summary>
        private static void PausaFinal()
        {
            Console.WriteLine("\n Presione cualquier tecla para finalizar...");
            try { Console.ReadKey(true); } catch { }
        }
    }
}
