/*
 * Produces one encrypted diagnostic report for the GUI. EjecutarDiagnosticoParaGui gathers host
 * metadata (user domain, OS name, WMI boot time) into hand-built JSON text. It then runs the audit
 * sections chosen by the category string, each writing into the same StringBuilder. After
 * CerrarJsonReporte the text is encrypted by VelmeraSecurityEngine.EncryptPayload, the encrypted
 * bytes are hashed with SHA-256, and the first eight hex digits of that hash go into the output
 * file name. The encrypted bytes are written to a .dll-named file, the path and full hash are
 * returned through out parameters, and progress is reported through ActualizarBarraProgreso at
 * fixed percentages.
 */
using System;
using System.Text;
using System.ServiceProcess;
using System.Management;
using System.Net.NetworkInformation;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections.Generic;
using Microsoft.Win32;
using System.DirectoryServices;

namespace Velmera.Diagnostics
{
    partial class Program
    {
        /// <summary>
        /// Holds the client company name shared across the partial class; each run of
        /// EjecutarDiagnosticoParaGui overwrites it with empresaCliente.
        /// </summary>
        private static string _empresaActual = "Organización";
        private static int _progresoTop = -1;
        private static int _puntosPaso = 0;
        public static System.Action<int, string> OnGuiProgress = null;
        public static bool ModoGuiActivo = false;

        /// <summary>
        /// Holds ping results for one target: mean, minimum and maximum latency in milliseconds,
        /// jitter, average TTL, sent and received packet counts, and loss percentage.
        /// </summary>
        public class MetricasPingDetalladas
        {
            public bool Exitoso;
            public long LatenciaMediaMs;
            public long LatenciaMinMs;
            public long LatenciaMaxMs;
            public double JitterMs;
            public int TtlPromedio;
            public int PaquetesEnviados;
            public int PaquetesRecibidos;
            public double PerdidaPorcentaje;
        }

        /// <summary>
        /// Holds server context supplied by the caller. Here the domain, role, deployment type,
        /// cluster node count and domain-controller flag go into the report metadata, and the whole
        /// value is handed to both cloud sections.
        /// </summary>
        public struct InformacionServidorAuditado
        {
            public string DominioAD;
            public string RolServidor;
            public string TipoDespliegue;
            public int NodosCluster;
            public bool EsControladorDominio;
            public string UsuarioAD;
            public int MicrosoftIntentosFallidos;
            public string MicrosoftMotivoOmision;
            public int AwsIntentosFallidos;
            public string AwsMotivoOmision;
            public string TenantMicrosoft;
            public string UsuarioMicrosoft;
            public bool MicrosoftConectado;
            public string CuentaAws;
            public string UsuarioAws;
            public bool AwsConectado;
        }

        // =====================================================================
        // MÉTODO PÚBLICO UNIFICADO PARA INTEGRACIÓN GUI
        // =====================================================================
        public static void EjecutarDiagnosticoParaGui(
            string categoria, 
            string diagCodigo, 
            string perfilEmpresa, 
            string empresaCliente, 
            InformacionServidorAuditado infoServidor, 
            string carpetaDestino, 
            out string fullDllPath, 
            out string sha256FullHash,
            string nombreArchivoDestino = null)
        {
            _empresaActual = empresaCliente;

            string dominioUsuarioStr = string.IsNullOrEmpty(infoServidor.DominioAD) || infoServidor.DominioAD == "STANDALONE" ? Environment.UserDomainName : infoServidor.DominioAD;
            string dominioUsuario = string.Format("{0}\\{1}", dominioUsuarioStr, Environment.UserName);
            string nombreSO_Detectado = ObtenerNombreSO();
            double uptimeHorasDecimal = 0;
            // If the WMI query or the date conversion throws, the exception is swallowed and
            // uptime stays 0, so the report shows 0 horas, 0 minutos, 0 segundos.
            try
            {
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject obj in mos.Get())
                    {
                        String bootTimeInfo = Convert.ToString(obj["LastBootUpTime"]);
                        DateTime bootTimeParsed = ManagementDateTimeConverter.ToDateTime(bootTimeInfo);
                        // Uptime is rounded to two decimal hours; if several rows come back, the
                        // last one wins.
                        uptimeHorasDecimal = Math.Round((DateTime.Now - bootTimeParsed).TotalHours, 2);
                    }
                }
            }
            catch { }
            // Splits the decimal hours into parts. For example, 26.51 h gives 26 hours; 0.51*60 =
            // 30.6, so 30 minutes; and 0.6*60 = 36 seconds. Because hours were rounded to two
            // decimals, seconds move in steps of 36.
            int hDec = (int)uptimeHorasDecimal;
            int mDec = (int)((uptimeHorasDecimal - hDec) * 60);
            int sDec = (int)Math.Round((((uptimeHorasDecimal - hDec) * 60) - mDec) * 60);
            string tiempoActividadLegible = string.Format("{0} horas, {1} minutos, {2} segundos", hDec, mDec, sDec);

            // The JSON is written by hand, line by line. Machine and caller strings pass through
            // EscapeJson, while numbers and booleans are written bare. Uptime is formatted in
            // invariant culture so its decimal separator is always a dot.
            StringBuilder sbJson = new StringBuilder();
            sbJson.AppendLine("{");
            sbJson.AppendLine("  \"metadata\": {");
            sbJson.AppendLine("    \"empresa_cliente\": \"" + EscapeJson(empresaCliente) + "\",");
            sbJson.AppendLine("    \"empresa_consultora\": \"VELMERA - Profesionales en Infraestructura TI\",");
            sbJson.AppendLine("    \"modulo_ia\": \"Suite de Auditoria y Diagnostico potenciado por IA\",");
            sbJson.AppendLine("    \"consultor\": \"Esp. Consultor Asignado\",");
            sbJson.AppendLine("    \"contacto_wa\": \"+00 000 000 000\",");
            sbJson.AppendLine("    \"contacto_mail\": \"contacto@consultora.example\",");
            sbJson.AppendLine("    \"fecha_analisis\": \"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",");
            sbJson.AppendLine("    \"uptime_horas\": " + uptimeHorasDecimal.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",");
            sbJson.AppendLine("    \"tiempo_actividad\": \"" + EscapeJson(tiempoActividadLegible) + "\",");
            sbJson.AppendLine("    \"equipo_nombre\": \"" + EscapeJson(Environment.MachineName) + "\",");
            sbJson.AppendLine("    \"usuario_actual\": \"" + EscapeJson(Environment.UserName) + "\",");
            sbJson.AppendLine("    \"dominio_usuario\": \"" + EscapeJson(dominioUsuario) + "\",");
            sbJson.AppendLine("    \"dominio_ad\": \"" + EscapeJson(infoServidor.DominioAD) + "\",");
            sbJson.AppendLine("    \"rol_servidor\": \"" + EscapeJson(infoServidor.RolServidor) + "\",");
            sbJson.AppendLine("    \"tipo_despliegue\": \"" + EscapeJson(infoServidor.TipoDespliegue) + "\",");
            sbJson.AppendLine("    \"nodos_cluster\": " + infoServidor.NodosCluster + ",");
            sbJson.AppendLine("    \"es_dc\": " + (infoServidor.EsControladorDominio ? "true" : "false") + ",");
            sbJson.AppendLine("    \"sistema_operativo\": \"" + EscapeJson(nombreSO_Detectado) + "\",");
            sbJson.AppendLine("    \"os_version\": \"" + EscapeJson(Environment.OSVersion.VersionString) + "\",");
            sbJson.AppendLine("    \"fingerprint\": \"" + VelmeraSecurityEngine.GetMachineFingerprint() + "\",");
            sbJson.AppendLine("    \"codigo_diagnostico\": \"" + diagCodigo + "\",");
            sbJson.AppendLine("    \"tipo_analisis\": \"" + categoria + "\",");
            sbJson.AppendLine("    \"perfil_empresa\": \"" + perfilEmpresa + "\"");
            sbJson.AppendLine("  },");

            bool runAd = categoria.IndexOf("ACTIVEDIRECTORY", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            bool runRed = categoria.IndexOf("RED", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            bool runServidores = categoria.IndexOf("SERVIDORES", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            bool runSeguridad = categoria.IndexOf("SEGURIDAD", StringComparison.OrdinalIgnoreCase) >= 0 || categoria.IndexOf("BACKUP", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            bool runBd = categoria.IndexOf("BASEDATOS", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            bool runCloudMicrosoft = categoria.IndexOf("CLOUD", StringComparison.OrdinalIgnoreCase) >= 0 || categoria.IndexOf("CLOUD_MS", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";
            bool runCloudAws = categoria.IndexOf("CLOUD", StringComparison.OrdinalIgnoreCase) >= 0 || categoria.IndexOf("CLOUD_AWS", StringComparison.OrdinalIgnoreCase) >= 0 || categoria == "TODO";

            // INICIALIZACIÓN Y BARRA DE PROGRESO (5%)
            ActualizarBarraProgreso(5, "Iniciando análisis forense de infraestructura...");

            // Sections run in this fixed order, each appending its own fragment to sbJson. The
            // first four always add a trailing comma, the database and Microsoft sections add one
            // only when a cloud section follows, and the AWS section adds none.
            if (runRed) { AuditarRedInterno(sbJson, perfilEmpresa); sbJson.AppendLine(","); }
            if (runAd) { ActualizarBarraProgreso(68, "Evaluando Active Directory, GPOs, PSO y SYSVOL..."); AuditarActiveDirectoryInterno(sbJson, perfilEmpresa); sbJson.AppendLine(","); }
            if (runServidores) { ActualizarBarraProgreso(76, "Analizando CPU, RAM, Almacenamiento y S.M.A.R.T...."); AuditarServidorInterno(sbJson); sbJson.AppendLine(","); }
            if (runSeguridad) { ActualizarBarraProgreso(84, "Auditando Ciberseguridad CIS, Firewalls, Parches y Backup..."); AuditarSeguridadInterno(sbJson); sbJson.AppendLine(","); }
            if (runBd) { ActualizarBarraProgreso(91, "Auditando Motores de Bases de Datos y Servicios..."); AuditarBasesDatosInterno(sbJson); if (runCloudMicrosoft || runCloudAws) sbJson.AppendLine(","); }
            if (runCloudMicrosoft) { ActualizarBarraProgreso(95, "Validando integración Cloud Microsoft Entra ID / M365..."); AuditarCloudMicrosoftInterno(sbJson, infoServidor); if (runCloudAws) sbJson.AppendLine(","); }
            if (runCloudAws) { ActualizarBarraProgreso(98, "Validando integración Cloud Amazon Web Services (AWS)..."); AuditarCloudAwsInterno(sbJson, infoServidor); }

            CerrarJsonReporte(sbJson);

            // Builds a 12-hour timestamp with an am/pm suffix. For example, 14:05 gives _02-05pm
            // and 00:30 gives _12-30am.
            string horaSufijo = DateTime.Now.Hour >= 12 ? "pm" : "am";
            string fechaArchivo = DateTime.Now.ToString("yyyy-MM-dd_hh-mm") + horaSufijo;

            // If the sanitized company name comes out empty, the machine name is used so the
            // default file name still has a prefix.
            string empresaSegura = LimpiarNombreArchivo(empresaCliente);
            if (string.IsNullOrEmpty(empresaSegura)) empresaSegura = Environment.MachineName;

            // The hash is taken over the encrypted bytes rather than the plain JSON, so it
            // identifies the exact content of the file written below.
            byte[] cifradoPayload = VelmeraSecurityEngine.EncryptPayload(sbJson.ToString(), false);
            
            sha256FullHash = "";
            string hashFirma = "";
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(cifradoPayload);
                System.Text.StringBuilder sbHex = new System.Text.StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sbHex.Append(hashBytes[i].ToString("X2"));
                }
                sha256FullHash = sbHex.ToString();
                // The 64-character uppercase hex digest is returned in full, and its first eight
                // characters become the signature embedded in the file name.
                hashFirma = sha256FullHash.Substring(0, 8);
            }
            
            string nombreArchivo;
            // A caller-chosen name keeps its base name and gets _HASH_ plus eight hex digits plus
            // .dll appended, e.g. Informe.json becomes Informe_HASH_1A2B3C4D.dll. A name that
            // already contains _HASH_ is used exactly as given, extension included.
            if (!string.IsNullOrEmpty(nombreArchivoDestino))
            {
                string baseSelected = System.IO.Path.GetFileNameWithoutExtension(nombreArchivoDestino);
                if (!baseSelected.Contains("_HASH_"))
                {
                    nombreArchivo = string.Format("{0}_HASH_{1}.dll", baseSelected, hashFirma);
                }
                else
                {
                    nombreArchivo = nombreArchivoDestino;
                }
            }
            else
            {
                // The default name joins the company, diagnostic code, timestamp and hash
                // signature.
                nombreArchivo = string.Format("{0}_Diagnostico_{1}_{2}_HASH_{3}.dll", empresaSegura, diagCodigo, fechaArchivo, hashFirma);
            }

            // A missing or non-existent folder falls back to the application's base directory,
            // with trailing slashes trimmed.
            if (string.IsNullOrEmpty(carpetaDestino) || !Directory.Exists(carpetaDestino))
            {
                carpetaDestino = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            }
            // If nombreArchivo is itself a rooted path, Path.Combine returns it unchanged and the
            // folder is ignored.
            fullDllPath = Path.Combine(carpetaDestino, nombreArchivo);
            // WriteAllBytes replaces any existing file with the same name.
            File.WriteAllBytes(fullDllPath, cifradoPayload);

            // SELLADO Y FINALIZACIÓN (100%)
            ActualizarBarraProgreso(100, "Análisis forense culminado y cifrado.");
        }

    }
}
