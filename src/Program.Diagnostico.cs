/*
 * Runs one audit pass on the local machine and turns it into an encrypted report file.
 * EjecutarDiagnosticoEspecifico prints a header and takes uptime from WMI. It writes a JSON
 * "metadata" object into one StringBuilder, then lets each selected audit section append its own
 * object to that same builder. CerrarJsonReporte closes the JSON, and the text is encrypted and
 * hashed with SHA-256. The file is written to the folder chosen in SolicitarCarpetaDestino, using
 * a name built with LimpiarNombreArchivo. ContarNodosRedLocales counts neighbours in the ARP table
 * and returns 4 when it finds none.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.DirectoryServices;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Velmera.Diagnostics
{
    partial class Program
    {
        // ==========================================================
        // EJECUTOR TERMINAL INTERACTIVO POR CATEGORÍAS INDIVIDUALES
        // ==========================================================
        private static void EjecutarDiagnosticoEspecifico(string categoria, string codigoReporte, string perfilEmpresa, string empresaCliente, InformacionServidorAuditado infoServidor)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n================================================================================");
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("          RENSAZA - AUDITORÍA Y BARRIDO DE TELEMETRÍA CORPORATIVA IA           ");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("================================================================================");
            Console.WriteLine(" Empresa / Organización: " + empresaCliente);
            Console.WriteLine(" Modalidad:             Modo Seguro - 100% Solo Lectura (Sin Alteraciones)");
            
            // The profile code picks a display label: two codes are recognised, and any other
            // value, including null, shows the single-server label.
            string txtPerfil = "Stand-alone / Servidor Único";
            if (perfilEmpresa == "PYME_CAMPUS") txtPerfil = "PYME o CAMPUS / Mediana Empresa";
            else if (perfilEmpresa == "MULTI_SEDE_BANCARIO") txtPerfil = "Corporativo Multi-Sede / Sector Bancario";
            Console.WriteLine(" Perfil Organizacional:  " + txtPerfil);
            Console.WriteLine(" Rol del Servidor:       " + infoServidor.RolServidor);
            Console.WriteLine(" Arquitectura:           " + infoServidor.TipoDespliegue);
            
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(" Cifrado y Protección:   Seguridad Robusta de Datos");
            Console.WriteLine("================================================================================");

            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("\n >>> ANALIZANDO INFRAESTRUCTURA TI INTERNA:\n");
            Console.ResetColor();
            Console.WriteLine();
            // Keeps a blank console row for the progress bar. The row number is saved, one more
            // line is written so the row exists below the text, and the cursor is moved back to it
            // so later progress updates redraw in place.
            _progresoTop = Console.CursorTop;
            Console.WriteLine();
            Console.SetCursorPosition(0, _progresoTop);
            // The step counter is reset here so each run starts counting from zero.
            _puntosPaso = 0;

            // An empty domain, or the marker "STANDALONE", falls back to the domain of the
            // logged-on user, so the "dominio_usuario" value always has a domain part.
            string dominio = string.IsNullOrEmpty(infoServidor.DominioAD) || infoServidor.DominioAD == "STANDALONE" ? Environment.UserDomainName : infoServidor.DominioAD;
            string dominioUsuario = string.Format("{0}\\{1}", dominio, Environment.UserName);
            string so = ObtenerNombreSO();

            // CÁLCULO PRECISO DE TIEMPO DE ACTIVIDAD (UPTIME) EN HORAS, MINUTOS Y SEGUNDOS
            double uptimeHoras = 0;
            // If the WMI query or the date conversion throws, the empty catch leaves uptimeHoras
            // at 0, and the report then shows "0 horas, 0 minutos, 0 segundos".
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string wmiBoot = Convert.ToString(mo["LastBootUpTime"]);
                        // WMI returns boot time in DMTF text form, and ManagementDateTimeConverter
                        // turns it into a local DateTime, so subtracting it from DateTime.Now
                        // gives the elapsed time.
                        DateTime bootTime = ManagementDateTimeConverter.ToDateTime(wmiBoot);
                        TimeSpan span = DateTime.Now - bootTime;
                        // Rounding to two decimals means the time is only accurate to 0.01 h,
                        // which is 36 s. For example, 1 h 20 min 50 s is 1.347 h, which rounds to
                        // 1.35 h and is later shown as 1 h 21 min 0 s.
                        uptimeHoras = Math.Round(span.TotalHours, 2);
                    }
                }
            }
            catch { }

            // Split the decimal hours back into whole units. For example, 5.25 h gives h=5, the
            // remaining 0.25 h rounds to 900 s, so m=15 and s=0.
            int h = (int)uptimeHoras;
            int restoSegundos = (int)Math.Round((uptimeHoras - h) * 3600.0);
            int m = restoSegundos / 60;
            int s = restoSegundos % 60;
            string tiempoFormateado = string.Format("{0} horas, {1} minutos, {2} segundos", h, m, s);

            // The JSON is built by hand, one line at a time. Text values go through EscapeJson,
            // and numbers and booleans are written bare, so each later section must keep this
            // line-by-line format.
            StringBuilder jsonBuilder = new StringBuilder();
            jsonBuilder.AppendLine("{");
            jsonBuilder.AppendLine("  \"metadata\": {");
            jsonBuilder.AppendLine("    \"empresa_cliente\": \"" + EscapeJson(empresaCliente) + "\",");
            jsonBuilder.AppendLine("    \"empresa_consultora\": \"VELMERA - Profesionales en Infraestructura TI\",");
            jsonBuilder.AppendLine("    \"modulo_ia\": \"Suite de Auditoria y Diagnostico potenciado por IA\",");
            jsonBuilder.AppendLine("    \"consultor\": \"Esp. Juan Perez Gomez\",");
            jsonBuilder.AppendLine("    \"contacto_wa\": \"+00 000 000 000\",");
            jsonBuilder.AppendLine("    \"contacto_mail\": \"consultor@consultora.example\",");
            jsonBuilder.AppendLine("    \"fecha_analisis\": \"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",");
            // InvariantCulture makes the decimal separator '.', even on a Spanish-locale system
            // that would print "5,25", which would break the JSON number.
            jsonBuilder.AppendLine("    \"uptime_horas\": " + uptimeHoras.ToString(CultureInfo.InvariantCulture) + ",");
            jsonBuilder.AppendLine("    \"tiempo_actividad\": \"" + EscapeJson(tiempoFormateado) + "\",");
            jsonBuilder.AppendLine("    \"equipo_nombre\": \"" + EscapeJson(Environment.MachineName) + "\",");
            jsonBuilder.AppendLine("    \"usuario_actual\": \"" + EscapeJson(Environment.UserName) + "\",");
            jsonBuilder.AppendLine("    \"dominio_usuario\": \"" + EscapeJson(dominioUsuario) + "\",");
            jsonBuilder.AppendLine("    \"dominio_ad\": \"" + EscapeJson(infoServidor.DominioAD) + "\",");
            jsonBuilder.AppendLine("    \"rol_servidor\": \"" + EscapeJson(infoServidor.RolServidor) + "\",");
            jsonBuilder.AppendLine("    \"tipo_despliegue\": \"" + EscapeJson(infoServidor.TipoDespliegue) + "\",");
            jsonBuilder.AppendLine("    \"nodos_cluster\": " + infoServidor.NodosCluster + ",");
            jsonBuilder.AppendLine("    \"es_dc\": " + (infoServidor.EsControladorDominio ? "true" : "false") + ",");
            jsonBuilder.AppendLine("    \"sistema_operativo\": \"" + EscapeJson(so) + "\",");
            jsonBuilder.AppendLine("    \"os_version\": \"" + EscapeJson(Environment.OSVersion.VersionString) + "\",");
            jsonBuilder.AppendLine("    \"fingerprint\": \"" + VelmeraSecurityEngine.GetMachineFingerprint() + "\",");
            jsonBuilder.AppendLine("    \"codigo_diagnostico\": \"" + codigoReporte + "\",");
            jsonBuilder.AppendLine("    \"tipo_analisis\": \"" + categoria + "\",");
            jsonBuilder.AppendLine("    \"perfil_empresa\": \"" + perfilEmpresa + "\"");
            // The metadata object ends with "}," because every report has at least this object. If
            // no section follows, CerrarJsonReporte removes this comma.
            jsonBuilder.AppendLine("  },");

            // GENERACIÓN DEL JSON CORRESPONDIENTE AL MÓDULO SOLICITADO ÚNICAMENTE
            bool incluirAD = categoria.IndexOf("ACTIVEDIRECTORY", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            bool incluirRed = categoria.IndexOf("RED", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            bool incluirServidores = categoria.IndexOf("SERVIDORES", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            bool incluirSeguridad = categoria.IndexOf("SEGURIDAD", StringComparison.OrdinalIgnoreCase) >= 0 || categoria.IndexOf("BACKUP", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            bool incluirBD = categoria.IndexOf("BASEDATOS", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            // Both "CLOUD_MS" and "CLOUD_AWS" contain "CLOUD", so either one sets both cloud
            // flags. The second test in each line therefore never changes the result.
            bool incluirCloudMs = categoria.IndexOf("CLOUD", StringComparison.OrdinalIgnoreCase) >= 0 || categoria.IndexOf("CLOUD_MS", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            bool incluirCloudAws = categoria.IndexOf("CLOUD", StringComparison.OrdinalIgnoreCase) >= 0 || categoria.IndexOf("CLOUD_AWS", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";

            ActualizarBarraProgreso(2, "Iniciando barrido de telemetría de infraestructura...");

            // The first four sections always append a comma after their object. The database and
            // Microsoft cloud sections add one only when another section follows.
            // CerrarJsonReporte removes any comma left after the last section.
            if (incluirRed)
            {
                AuditarRedInterno(jsonBuilder, perfilEmpresa);
                jsonBuilder.AppendLine(",");
            }

            if (incluirAD)
            {
                // The progress percentages are fixed values, not measured ones. The AD and server
                // steps both set 76, and the bar reaches 100 only after the last section.
                ActualizarBarraProgreso(76, "Evaluando Active Directory y SYSVOL...");
                AuditarActiveDirectoryInterno(jsonBuilder, perfilEmpresa);
                jsonBuilder.AppendLine(",");
            }

            if (incluirServidores)
            {
                ActualizarBarraProgreso(76, "Analizando CPU, RAM y Discos...");
                AuditarServidorInterno(jsonBuilder);
                jsonBuilder.AppendLine(",");
            }

            if (incluirSeguridad)
            {
                ActualizarBarraProgreso(84, "Auditando Ciberseguridad, Firewalls y Parches...");
                AuditarSeguridadInterno(jsonBuilder);
                jsonBuilder.AppendLine(",");
            }

            if (incluirBD)
            {
                ActualizarBarraProgreso(91, "Auditando Servicios y Bases de Datos...");
                AuditarBasesDatosInterno(jsonBuilder);
                // The comma is written only when a cloud section follows, so a report ending with
                // the database section needs no trailing-comma cleanup.
                if (incluirCloudMs || incluirCloudAws) jsonBuilder.AppendLine(",");
            }

            if (incluirCloudMs)
            {
                ActualizarBarraProgreso(95, "Validando integración Cloud Microsoft...");
                AuditarCloudMicrosoftInterno(jsonBuilder, infoServidor);
                if (incluirCloudAws) jsonBuilder.AppendLine(",");
            }

            if (incluirCloudAws)
            {
                ActualizarBarraProgreso(98, "Validando integración Cloud AWS...");
                AuditarCloudAwsInterno(jsonBuilder, infoServidor);
            }

            ActualizarBarraProgreso(100, "");
            Console.WriteLine();
            
            Console.ForegroundColor = ConsoleColor.White;
            // These notes depend only on the server data, not on the chosen category. For example,
            // a "RED"-only run on a machine that is not a domain controller still prints the
            // Active Directory note.
            if (!infoServidor.EsControladorDominio)
            {
                Console.WriteLine("  No se ejecutó desde un servidor con Directorio Activo o con privilegios de administrador.");
            }
            if (string.IsNullOrEmpty(infoServidor.CuentaAws) || !infoServidor.AwsConectado)
            {
                Console.WriteLine("  Cloud AWS: Omitido por el operador (Sin credenciales suministradas).");
            }
            if (string.IsNullOrEmpty(infoServidor.TenantMicrosoft) || !infoServidor.MicrosoftConectado)
            {
                Console.WriteLine("  Cloud Microsoft: Omitido por el operador (Sin credenciales suministradas).");
            }

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("  [+] Telemetría y auditoría de infraestructura completada con éxito.\n");
            Console.ResetColor();

            // The JSON must be closed before encryption, because the encrypted bytes are the whole
            // file content.
            CerrarJsonReporte(jsonBuilder);

            string horaSufijo = DateTime.Now.Hour >= 12 ? "pm" : "am";
            // "hh" is a 12-hour clock, so the am/pm suffix is added by hand. At 14:05 the time
            // part of the name becomes "02-05pm".
            string fechaArchivo = DateTime.Now.ToString("yyyy-MM-dd_hh-mm") + horaSufijo;
            string prefijoCliente = LimpiarNombreArchivo(empresaCliente);
            // A client name that cleans down to nothing falls back to the machine name, so the
            // file name never starts with a bare underscore.
            if (string.IsNullOrEmpty(prefijoCliente)) prefijoCliente = Environment.MachineName;
            
            byte[] encryptedData = VelmeraSecurityEngine.EncryptPayload(jsonBuilder.ToString(), false);

            // CÁLCULO DE HASH FORENSE SHA-256 DEL ARCHIVO CORPORATIVO
            string hashCompleto = "";
            string hashFirma = "";
            using (SHA256 sha256 = SHA256.Create())
            {
                // The hash is taken over the encrypted bytes, which are exactly what gets written
                // to disk. That is why running certutil on the file shows the same value as the
                // one printed below.
                byte[] hashBytes = sha256.ComputeHash(encryptedData);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "X2" writes each byte as two uppercase hex digits, so the 32-byte SHA-256
                    // result becomes a 64-character string, and its first 8 characters go into the
                    // file name.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                hashCompleto = sb.ToString();
                hashFirma = hashCompleto.Substring(0, 8);
            }

            string nombreArchivo = string.Format("{0}_Diagnostico_{1}_{2}_HASH_{3}.dll", prefijoCliente, codigoReporte, fechaArchivo, hashFirma);
            // The folder is asked for only after the report is encrypted and hashed, so the
            // console prompt appears once all the audit output is finished.
            string rutaDestino = SolicitarCarpetaDestino();
            string outputPath = Path.Combine(rutaDestino, nombreArchivo);
            
            try {
                // If writing to the chosen folder throws, the code tries once more in the Desktop,
                // or in the program folder if there is no Desktop. An error on that second write
                // is not caught and goes up to the caller.
                File.WriteAllBytes(outputPath, encryptedData);
            } catch {
                string fallbackDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrEmpty(fallbackDir) || !Directory.Exists(fallbackDir)) fallbackDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                outputPath = Path.Combine(fallbackDir, nombreArchivo);
                File.WriteAllBytes(outputPath, encryptedData);
            }

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n================================================================================");
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("            [+] DIAGNÓSTICO COMPLETADO EXITOSAMENTE POR VELMERA                   ");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("================================================================================");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("\n Archivo de Telemetría Robusta (.dll) generado exitosamente:");
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(" >> " + outputPath);

            // IMPRESIÓN EN PANTALLA DE LA FIRMA HASH SHA-256 PARA QUE EL CLIENTE LA COMPARE
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(" [+] Firma Hash Forense (SHA-256): " + hashCompleto);
            Console.ForegroundColor = ConsoleColor.DarkGray;
            // Only the file name is shown in the command, so it works as printed only when run
            // from the folder that holds the file.
            Console.WriteLine("     Comando de verificación: certutil -hashfile \"" + Path.GetFileName(outputPath) + "\" SHA256");

            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(" PRÓXIMO PASO:");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(" Envíe este archivo de extensión .dll al consultor de VELMERA (Esp. Juan Perez Gomez)");
            Console.WriteLine(" por WhatsApp al +00 000 000 000 o correo a consultor@consultora.example");
            Console.WriteLine(" para la entrega de su INFORME EJECUTIVO CORPORATIVO DE SALUD TI.");
            Console.WriteLine("================================================================================");
            Console.ResetColor();
        }

        /// <summary>
        /// Closes the report JSON: a comma left after the last section (or after "metadata" when
        /// no section ran) is removed, then the closing brace is appended.
        /// </summary>
        private static void CerrarJsonReporte(StringBuilder jsonBuilder)
        {
            // Cerrar el JSON limpiamente sin la coma residual (trailing comma)
            string jsonFinal = jsonBuilder.ToString().TrimEnd();
            // The string is trimmed only for this test. Because only white space follows the
            // trailing comma, LastIndexOf on the untrimmed builder text finds that same comma, and
            // removing it leaves the line break after it in place.
            if (jsonFinal.EndsWith(","))
            {
                int lastCommaIndex = jsonBuilder.ToString().LastIndexOf(',');
                jsonBuilder.Remove(lastCommaIndex, 1);
            }
            // This closes the outer object opened with "{" at the start of the report.
            jsonBuilder.AppendLine("}");
        }

        /// <summary>
        /// Makes the client name safe as a file-name prefix: letters, digits, '-' and '_' stay,
        /// white space becomes '_', everything else is dropped. Null, or a name with nothing
        /// usable, gives "".
        /// </summary>
        private static string LimpiarNombreArchivo(string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in nombre.Trim())
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
                else if (char.IsWhiteSpace(c)) sb.Append('_');
            }
            // For example, "  Mi Empresa, S.A. " is trimmed, its comma and dots are dropped and
            // its space becomes '_', giving "Mi_Empresa_SA". The final Trim removes underscores
            // left at either end.
            return sb.ToString().Trim('_');
        }

        /// <summary>
        /// Keeps prompting until it can return a folder path. Options 1 and 2 always return, while
        /// option 3 returns only when the dialog gives an existing folder; a cancel or an invalid
        /// choice goes round the loop again.
        /// </summary>
        private static string SolicitarCarpetaDestino()
        {
            while (true)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("================================================================================");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(" >>> SELECCIÓN DE CARPETA PARA EXPORTAR EL ARCHIVO DE TELEMETRÍA (.dll):");
                Console.ResetColor();
                Console.WriteLine(" [1] Guardar en el Escritorio (Recomendado para fácil envío)");
                Console.WriteLine(" [2] Guardar en la misma carpeta del ejecutable actual");
                Console.WriteLine(" [3] Abrir explorador de Windows para seleccionar carpeta personalizada");

                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("\n Ingrese opción de destino [1-3, presione Enter para opción 1]: ");
                Console.ResetColor();
                // ReadLine returns null when input has ended. Null and an empty line are both
                // treated as option 1, so a closed input stream cannot leave the loop running
                // forever.
                string opcion = Console.ReadLine();
                if (opcion != null) opcion = opcion.Trim();

                if (string.IsNullOrEmpty(opcion) || opcion == "1")
                {
                    string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    // If the Desktop path is empty or missing, the program folder is used instead.
                    // Trailing separators are cut from that path, and Path.Combine adds its own
                    // later.
                    if (string.IsNullOrEmpty(desktopPath) || !Directory.Exists(desktopPath)) desktopPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                    return desktopPath;
                }
                else if (opcion == "2")
                {
                    return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                }
                else if (opcion == "3")
                {
                    string rutaElegida = null;
                    try
                    {
                        Console.ForegroundColor = ConsoleColor.Cyan;
                        Console.WriteLine(" [*] Abriendo explorador de Windows para seleccionar carpeta...");
                        Console.ResetColor();

                        // WinForms dialogs need a single-threaded apartment, and the console
                        // thread may not be one. The dialog is therefore run on its own STA
                        // thread, and Join blocks until it closes.
                        Thread threadBrowseFolder = new Thread(() =>
                        {
                            try
                            {
                                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                                {
                                    dialog.Description = "VELMERA: Seleccione la carpeta donde desea exportar el archivo de telemetría:";
                                    dialog.ShowNewFolderButton = true;
                                    string desktopPathDialog = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                                    dialog.SelectedPath = Directory.Exists(desktopPathDialog) ? desktopPathDialog : AppDomain.CurrentDomain.BaseDirectory;

                                    if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(dialog.SelectedPath))
                                    {
                                        // The lambda writes the captured local rutaElegida. The
                                        // Join below makes sure this write is done before the main
                                        // thread reads the value.
                                        rutaElegida = dialog.SelectedPath;
                                    }
                                }
                            }
                            catch { }
                        });
                        threadBrowseFolder.SetApartmentState(ApartmentState.STA);
                        threadBrowseFolder.Start();
                        threadBrowseFolder.Join();
                    }
                    catch { }

                    // The folder is checked again after the dialog closes, and a path that no
                    // longer exists sends the user back to the menu.
                    if (!string.IsNullOrEmpty(rutaElegida) && Directory.Exists(rutaElegida))
                    {
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine(" [+] Carpeta seleccionada: " + rutaElegida);
                        Console.ResetColor();
                        return rutaElegida;
                    }

                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("\n [!] No se seleccionó ninguna carpeta en el explorador de Windows.");
                    Console.WriteLine("     Por favor, elija una opción válida o seleccione nuevamente.");
                    Console.ResetColor();
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("\n [!] Opción no válida. Por favor, ingrese 1, 2 o 3 (o presione Enter para la opción 1).");
                    Console.ResetColor();
                }
            }
        }

        // Conteo de nodos de red descubiertos mediante ARP nativo (4 por defecto si no se detecta ninguno)
        private static int ContarNodosRedLocales()
        {
            int count = 0;
            try
            {
                // Runs the system "arp -a" command with no window and with standard output
                // redirected, so its table can be read as text.
                ProcessStartInfo psi = new ProcessStartInfo("arp", "-a");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                using (Process proc = Process.Start(psi))
                {
                    // Standard output is read to the end before WaitForExit. This way the process
                    // cannot block on a full output pipe while this thread waits for it.
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(1500);
                    string[] lineas = output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string linea in lineas)
                    {
                        string lTrimm = linea.Trim();
                        // Only lines carrying a type column are counted. The fragments cover both
                        // Spanish ("dinámico", "estático") and English ("dynamic", "static")
                        // output, so header and interface lines do not match.
                        if (lTrimm.Contains("din") || lTrimm.Contains("dyn") || lTrimm.Contains("est") || lTrimm.Contains("stat"))
                        {
                            // Lines with broadcast (255.255) or common multicast (224.0.0,
                            // 239.255) addresses are skipped, because they are not real hosts.
                            if (!lTrimm.Contains("255.255") && !lTrimm.Contains("224.0.0") && !lTrimm.Contains("239.255"))
                            {
                                count++;
                            }
                        }
                    }
                }
            }
            catch { }
            // A count of zero, whether from an empty table or from a failure caught above, is
            // reported as 4.
            return count <= 0 ? 4 : count;
        }
    }
}
