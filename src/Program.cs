/*
 * Runs the console entry of an infrastructure audit tool: after a trial-period check, it either
 * opens a Windows Forms window or asks for the client name and the organisation profile, builds a
 * description of the audited server, and then loops over a diagnostics menu.
 * ConfigurarContextoDirectorioActivo fills that description, either by detecting a running NTDS
 * service on this machine or by validating typed domain credentials over LDAP through
 * ValidarCredencialesDirectorioActivo. It allows five attempts before ending the process.
 * ValidarConexionAws checks IAM keys by signing an STS GetCallerIdentity request with Signature
 * Version 4, using ToHexAws, HmacSHA256 and GetSignatureKeyAws. Main keeps a strict order: trial
 * gate first, then the profile, then the directory context, and only then the menu.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Management;
using System.ServiceProcess;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;

namespace Velmera.Diagnostics
{
    internal partial class Program
    {
        // Registro cifrado del inicio del período de prueba, junto al ejecutable.
        private const string ArchivoRegistroPrueba = "velmera.lic";
        /// <summary>
        /// Length of the trial in hours, added to the recorded start time in
        /// VerificarPeriodoPrueba; changing it also moves the end date shown on the lock screen.
        /// </summary>
        private const int HorasPeriodoPrueba = 72;

        // Categorías y códigos de reporte de las opciones 1 a 8 del menú, en orden.
        internal static readonly string[] CategoriasMenu = { "ACTIVEDIRECTORY", "RED", "SERVIDORES", "SEGURIDAD", "BASEDATOS", "BACKUP", "CLOUD", "TODO" };
        /// <summary>
        /// Parallel to CategoriasMenu: the same index picks a category and its report code, so both
        /// arrays must keep the same length and order. Main also takes its valid range 1..N from
        /// CategoriasMenu.Length.
        /// </summary>
        internal static readonly string[] CodigosMenu = { "AD", "RED", "SRV", "SEG", "BD", "BKP", "CLOUD", "INTEGRAL" };

        /// <summary>
        /// Windows Forms needs a single-threaded apartment, both for the window opened with --gui
        /// and for the modal dialog behind menu option L.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // The trial gate runs before either mode, so an expired or unreadable record stops the
            // GUI as well as the console.
            if (!VerificarPeriodoPrueba()) return;

            // Only an exact, case-sensitive "--gui" as the first argument selects the window; any
            // other arguments fall through to the console flow.
            if (args.Length > 0 && args[0] == "--gui")
            {
                Application.EnableVisualStyles();
                // Application.Run blocks until the form closes, and the return that follows keeps
                // the console prompts from running after the window.
                Application.Run(new RensazaForm());
                return;
            }

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("================================================================================");
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("     VELMERA - SUITE DE AUDITORÍA Y DIAGNÓSTICO DE INFRAESTRUCTURA TI            ");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("     " + EMPRESA);
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("================================================================================");
            Console.ResetColor();

            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write("\n >>> INGRESE EL NOMBRE DE LA EMPRESA / ORGANIZACIÓN CLIENTE: ");
            Console.ResetColor();
            // End of input gives an empty name instead of null. The value is kept both locally,
            // for the diagnostic calls, and in the shared _empresaActual field.
            string empresaCliente = (Console.ReadLine() ?? "").Trim();
            _empresaActual = empresaCliente;

            // Repeats until one of the three options is chosen; null marks "not chosen yet".
            string perfil = null;
            while (perfil == null)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("\n >>> SELECCIONE EL PERFIL DE LA ORGANIZACIÓN AUDITADA:");
                Console.ResetColor();
                Console.WriteLine(" [1] Stand-alone / Servidor Único / Oficina Simple / Home Office (Sin DC)");
                Console.WriteLine(" [2] PYME o CAMPUS / Mediana Empresa");
                Console.WriteLine(" [3] Corporativo Multi-Sede / Sector Bancario");
                Console.Write(" Ingrese opción [1-3, ENTER para 1]: ");
                string inPerfil = Console.ReadLine();
                // El fin de la entrada cuenta como ENTER, de modo que la pregunta no se repite sin fin.
                inPerfil = inPerfil == null ? "" : inPerfil.Trim();
                // Blank input counts as option 1, so pressing ENTER selects the stand-alone
                // profile. These profile strings are the ones ConfigurarContextoDirectorioActivo
                // compares against.
                if (inPerfil == "" || inPerfil == "1") perfil = "STANDALONE";
                else if (inPerfil == "2") perfil = "PYME_CAMPUS";
                else if (inPerfil == "3") perfil = "MULTI_SEDE_BANCARIO";
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(" [!] Opción no válida. Ingrese 1, 2 o 3.");
                    Console.ResetColor();
                }
            }

            // May end the process through Environment.Exit when domain authentication fails five
            // times, so the menu below is never reached in that case.
            InformacionServidorAuditado info = ConfigurarContextoDirectorioActivo(perfil);

            // The menu repeats after every diagnostic or dialog; only "0" or end of input returns
            // from Main.
            while (true)
            {
                MostrarMenuOpciones();
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("\n Ingrese opción [1-8, L, 0]: ");
                Console.ResetColor();
                string opcion = Console.ReadLine();
                // A null line, meaning end of input, leaves the program just like "0" does, which
                // keeps the loop from spinning on a closed console.
                if (opcion == null || opcion.Trim() == "0") return;
                opcion = opcion.Trim();

                int indice;
                // The length check accepts only a single character, so inputs such as "03" or "+3"
                // are rejected. For example, "3" gives index 3, which passes 1..8 and selects
                // element 2: SERVIDORES with code SRV.
                if (opcion.Length == 1 && int.TryParse(opcion, out indice) && indice >= 1 && indice <= CategoriasMenu.Length)
                {
                    EjecutarDiagnosticoEspecifico(CategoriasMenu[indice - 1], CodigosMenu[indice - 1], perfil, empresaCliente, info);
                }
                else if (opcion.Equals("L", StringComparison.OrdinalIgnoreCase))
                {
                    // The using block disposes the dialog once its modal loop ends, and the menu
                    // then shows again.
                    using (LinuxRemoteAuditDialog dialogo = new LinuxRemoteAuditDialog())
                    {
                        dialogo.ShowDialog();
                    }
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(" [!] Opción no válida. Ingrese un número del 1 al 8, L o 0 para salir.");
                    Console.ResetColor();
                }
            }
        }

        /// <summary>
        /// The 72-hour trial gate. The first start seals its UTC time in a licence container beside
        /// the program; later starts open it and show the lock screen once 72 hours have passed, or,
        /// without a date, when the record does not open. Returns true while the trial runs.
        /// </summary>
        private static bool VerificarPeriodoPrueba()
        {
            // The record lives in the program's base directory, not in a per-user folder, so every
            // user of that copy shares one trial clock.
            string ruta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ArchivoRegistroPrueba);
            if (!File.Exists(ruta))
            {
                // The first start writes the current UTC time in round-trip "o" format, encrypted,
                // and lets the program run without further checks.
                File.WriteAllBytes(ruta, VelmeraSecurityEngine.EncryptLicensePayload(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)));
                return true;
            }

            DateTime inicio;
            try
            {
                string registro = VelmeraSecurityEngine.DecryptPayload(File.ReadAllBytes(ruta), true);
                // RoundtripKind keeps the Utc kind stored by the "o" format, so the comparison
                // with DateTime.UtcNow below does not shift by the local offset.
                inicio = DateTime.Parse(registro, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            catch
            {
                MostrarPantallaBloqueo("");
                return false;
            }

            // For example, a start recorded as 10:00 UTC on day 1 gives an end of 10:00 UTC on day
            // 4. From that instant on, the lock screen shows this end time converted to local
            // time.
            DateTime fin = inicio.AddHours(HorasPeriodoPrueba);
            if (DateTime.UtcNow >= fin)
            {
                MostrarPantallaBloqueo(fin.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lowercase hexadecimal text of the bytes, as Signature Version 4 writes hashes and
        /// signatures.
        /// </summary>
        private static string ToHexAws(byte[] datos)
        {
            // Each byte becomes exactly two hex digits, so the builder is sized to twice the byte
            // count.
            StringBuilder sb = new StringBuilder(datos.Length * 2);
            // The "x2" format pads to two lowercase digits; for example, byte 10 becomes "0a".
            // Signature Version 4 compares these strings exactly.
            foreach (byte b in datos) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// HMAC-SHA256 of the UTF-8 bytes of the text under the given key.
        /// </summary>
        private static byte[] HmacSHA256(byte[] clave, string datos)
        {
            using (HMACSHA256 hmac = new HMACSHA256(clave))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(datos));
            }
        }

        /// <summary>
        /// Signature Version 4 signing key: "AWS4" + secret, chained through the date, region,
        /// service and "aws4_request".
        /// </summary>
        private static byte[] GetSignatureKeyAws(string secretKey, string dateStamp, string region, string service)
        {
            // Each HMAC output is the key for the next step, so the order date, region, service,
            // "aws4_request" must stay as written; it must also match the credential scope built
            // in ValidarConexionAws.
            byte[] kDate = HmacSHA256(Encoding.UTF8.GetBytes("AWS4" + secretKey), dateStamp);
            byte[] kRegion = HmacSHA256(kDate, region);
            byte[] kService = HmacSHA256(kRegion, service);
            return HmacSHA256(kService, "aws4_request");
        }

        /// <summary>
        /// Checks an access key and secret against STS and returns true only for an HTTP 200
        /// answer. errorDetalle always carries a message for the user, except when a non-200 answer
        /// arrives without an exception. Empty keys are rejected before any network call. Known STS
        /// error codes in an error body are turned into specific messages, and every other failure
        /// becomes a generic text. The cuenta parameter is not used in the request.
        /// </summary>
        public static bool ValidarConexionAws(string cuenta, string accessKey, string secretKey, out string errorDetalle)
        {
            errorDetalle = "";
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey))
            {
                errorDetalle = "Los campos Access Key ID y Secret Key son obligatorios.";
                return false;
            }

            try
            {
                string httpMethod = "POST";
                string service = "sts";
                string region = "us-east-1";
                // VELMERA_AWS_STS_URL apunta la validación a otro endpoint STS (p. ej. un laboratorio local).
                string endpoint = Environment.GetEnvironmentVariable("VELMERA_AWS_STS_URL");
                if (string.IsNullOrEmpty(endpoint)) endpoint = "https://sts.amazonaws.com/";
                // Authority includes a non-default port, such as "localhost:4566", so the signed
                // host header matches what the request actually sends to an overridden endpoint.
                string host = new Uri(endpoint).Authority;
                // A single UTC reading feeds both the full timestamp and the date stamp, so they
                // cannot fall on different days around midnight.
                DateTime t = DateTime.UtcNow;
                string amzDate = t.ToString("yyyyMMddTHHmmssZ");
                string dateStamp = t.ToString("yyyyMMdd");

                string requestParameters = "Action=GetCallerIdentity&Version=2011-06-15";
                string contentType = "application/x-www-form-urlencoded; charset=utf-8";
                string canonicalUri = "/";
                string canonicalQueryString = "";
                // Canonical headers must be lowercase, sorted by name and each ended by a newline.
                // signedHeaders lists the same three names in the same order; any mismatch makes
                // STS reject the signature.
                string canonicalHeaders = "content-type:" + contentType + "\nhost:" + host + "\nx-amz-date:" + amzDate + "\n";
                string signedHeaders = "content-type;host;x-amz-date";

                using (var sha256 = SHA256.Create())
                {
                    // The payload hash is taken over the exact form body written to the request
                    // stream below, so the two strings must stay identical.
                    byte[] payloadHashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(requestParameters));
                    string hashedPayload = ToHexAws(payloadHashBytes);

                    // The blank line between the headers and the signed header list comes from
                    // canonicalHeaders already ending in a newline and the extra "\n" added after
                    // it.
                    string canonicalRequest = httpMethod + "\n" +
                                              canonicalUri + "\n" +
                                              canonicalQueryString + "\n" +
                                              canonicalHeaders + "\n" +
                                              signedHeaders + "\n" +
                                              hashedPayload;

                    string algorithm = "AWS4-HMAC-SHA256";
                    // The scope ties the signature to this date, region and service. The same
                    // three values derive the signing key, so changing one without the others
                    // breaks the signature.
                    string credentialScope = dateStamp + "/" + region + "/" + service + "/aws4_request";
                    string stringToSign = algorithm + "\n" + amzDate + "\n" + credentialScope + "\n" + ToHexAws(sha256.ComputeHash(Encoding.UTF8.GetBytes(canonicalRequest)));

                    byte[] signingKey = GetSignatureKeyAws(secretKey, dateStamp, region, service);
                    string signature = ToHexAws(HmacSHA256(signingKey, stringToSign));

                    // The credential is the access key followed by the scope, and the signature is
                    // the hex HMAC of stringToSign under the derived key.
                    string authorizationHeader = algorithm + " Credential=" + accessKey + "/" + credentialScope + ", SignedHeaders=" + signedHeaders + ", Signature=" + signature;

                    // HttpWebRequest sets the Host header from the endpoint URI, which is the same
                    // authority that was signed above.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
                    request.Method = httpMethod;
                    request.ContentType = contentType;
                    request.Headers.Add("X-Amz-Date", amzDate);
                    request.Headers.Add("Authorization", authorizationHeader);
                    // Timeout is in milliseconds, so a silent endpoint fails after 6.5 seconds and
                    // shows up as a WebException.
                    request.Timeout = 6500;
                    request.UserAgent = "VELMERA-Diagnostic-Agent/1.0";

                    byte[] buffer = Encoding.UTF8.GetBytes(requestParameters);
                    // ContentLength is the byte count of the UTF-8 body, which here is the same as
                    // its character count because the body is plain ASCII.
                    request.ContentLength = buffer.Length;
                    using (Stream reqStream = request.GetRequestStream())
                    {
                        reqStream.Write(buffer, 0, buffer.Length);
                    }

                    // GetResponse throws a WebException for 4xx and 5xx answers, so those are
                    // handled in the catch block rather than here.
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            errorDetalle = "Credenciales IAM validadas con éxito. Acceso a AWS confirmado.";
                            return true;
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                // STS error bodies name the error code. The checks run in order and the first
                // match wins; a body that cannot be read is ignored and falls through to the
                // generic message.
                if (webEx.Response != null)
                {
                    try
                    {
                        using (var respStream = new StreamReader(webEx.Response.GetResponseStream()))
                        {
                            string respText = respStream.ReadToEnd();
                            if (respText.Contains("InvalidClientTokenId"))
                            {
                                errorDetalle = "Access Key ID de AWS inválida o inexistente.";
                                return false;
                            }
                            else if (respText.Contains("SignatureDoesNotMatch"))
                            {
                                errorDetalle = "Secret Access Key de AWS incorrecta (firma no coincide).";
                                return false;
                            }
                            else if (respText.Contains("ExpiredToken"))
                            {
                                errorDetalle = "El token de seguridad de AWS ha expirado.";
                                return false;
                            }
                        }
                    }
                    catch { }
                }
                // Reached for timeouts, DNS and connection failures, and error bodies without one
                // of the three codes; the exception text is kept for the user.
                errorDetalle = "Error de autenticación AWS (" + webEx.Message + ").";
                return false;
            }
            catch (Exception ex)
            {
                errorDetalle = ex.Message;
                return false;
            }
            // Reached only when a response arrives without an exception but with a status other
            // than 200; errorDetalle then stays empty.
            return false;
        }

        /// <summary>
        /// Binds to the domain over LDAP with the given credentials and returns true when the bind
        /// and search finish in time. It reports through tienePrivilegioAdmin whether the account
        /// looks administrative, judged by adminCount or by group names. The work runs on a pool
        /// thread and waits at most 4.5 seconds, so an unreachable domain cannot hang the console.
        /// Known bind errors are turned into short messages, and any other error keeps the
        /// exception text.
        /// </summary>
        public static bool ValidarCredencialesDirectorioActivo(string dominio, string usuario, string password, out string mensajeError, out bool tienePrivilegioAdmin)
        {
            mensajeError = "";
            tienePrivilegioAdmin = false;
            if (string.IsNullOrEmpty(dominio) || string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(password))
            {
                mensajeError = "Los campos Dominio, Usuario y Contraseña son obligatorios.";
                return false;
            }

            // These locals are written by the background task and read only after Wait returns
            // true, so a completed task's result is seen in full.
            string errLocal = "";
            bool adminLocal = false;
            bool okLocal = false;

            try
            {
                Task task = Task.Run(delegate
                {
                    try
                    {
                        string usuarioNormalizado = usuario;
                        if (usuarioNormalizado.Contains("\\"))
                        {
                            var parts = usuarioNormalizado.Split('\\');
                            if (parts.Length > 1) usuarioNormalizado = parts[1];
                        }
                        else if (usuarioNormalizado.Contains("@"))
                        {
                            var parts = usuarioNormalizado.Split('@');
                            usuarioNormalizado = parts[0];
                        }

                        string ldapPath = "LDAP://" + dominio;
                        string bindUser = usuario.Contains("\\") || usuario.Contains("@") ? usuario : string.Format("{0}\\{1}", dominio, usuario);

                        using (var entry = new System.DirectoryServices.DirectoryEntry(ldapPath, bindUser, password, System.DirectoryServices.AuthenticationTypes.Secure))
                        {
                            // DirectoryEntry delays binding until the native object is asked for,
                            // so this line is what actually tests the credentials and throws on
                            // failure.
                            var nativeObj = entry.NativeObject;

                            using (var searcher = new System.DirectoryServices.DirectorySearcher(entry))
                            {
                                // Both search limits stay below the 4.5-second outer wait, so a
                                // slow search normally fails inside the task with its own message
                                // instead of through the timeout.
                                searcher.ClientTimeout = TimeSpan.FromSeconds(3.0);
                                searcher.ServerTimeLimit = TimeSpan.FromSeconds(3.0);
                                // The account name is escaped before it goes into the filter, so
                                // characters such as '*' or ')' cannot change the query.
                                searcher.Filter = string.Format("(&(objectClass=user)(sAMAccountName={0}))", EscaparFiltroLdap(usuarioNormalizado));
                                searcher.PropertiesToLoad.Add("memberOf");
                                searcher.PropertiesToLoad.Add("adminCount");

                                var res = searcher.FindOne();
                                if (res != null)
                                {
                                    // adminCount stays 0 when the attribute is missing or does not
                                    // parse, and membership then decides the result.
                                    int adminCount = 0;
                                    if (res.Properties.Contains("adminCount") && res.Properties["adminCount"].Count > 0)
                                    {
                                        int.TryParse(res.Properties["adminCount"][0].ToString(), out adminCount);
                                    }
                                    bool esAdmin = (adminCount > 0);
                                    // Group distinguished names are upper-cased and searched for
                                    // substrings, so any group whose name contains ADMIN or
                                    // OPERATOR anywhere counts as administrative.
                                    if (!esAdmin && res.Properties.Contains("memberOf"))
                                    {
                                        foreach (object groupObj in res.Properties["memberOf"])
                                        {
                                            string g = groupObj.ToString().ToUpper();
                                            if (g.Contains("ADMIN") || g.Contains("OPERATOR") || g.Contains("ACCOUNT OPERATORS") || g.Contains("SERVER OPERATORS") || g.Contains("DOMAIN ADMINS"))
                                            {
                                                esAdmin = true;
                                                break;
                                            }
                                        }
                                    }
                                    adminLocal = esAdmin;
                                }
                                else
                                {
                                    adminLocal = true;
                                }
                            }
                            okLocal = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Both the original and the lower-cased message are tested, because the
                        // hex codes are matched in their original case and the keywords in lower
                        // case. English and Spanish wordings are both covered.
                        string msg = ex.Message.ToLower();
                        if (ex.Message.Contains("0x8007052E") || msg.Contains("logon failure") || msg.Contains("password") || msg.Contains("contrase") || msg.Contains("credencial"))
                        {
                            errLocal = "Usuario o contraseña de dominio incorrectos.";
                        }
                        else if (ex.Message.Contains("0x8007203A") || msg.Contains("operational") || msg.Contains("servidor") || msg.Contains("server"))
                        {
                            errLocal = "No se pudo contactar al Controlador de Dominio para '" + dominio + "'. Verifique el nombre del dominio o la conectividad de red/DNS.";
                        }
                        else
                        {
                            errLocal = ex.Message.Trim();
                        }
                        okLocal = false;
                    }
                });

                // On timeout the method returns at once. The task is not cancelled and may still
                // finish later, but its results are no longer read.
                if (!task.Wait(4500))
                {
                    mensajeError = "Tiempo de espera agotado (4.5s): El servidor de dominio '" + dominio + "' no responde. Verifique conectividad de red/DNS.";
                    tienePrivilegioAdmin = false;
                    return false;
                }
                // The task finished within the limit, so its outcome is passed on as it is: a
                // success with an empty message, or a failure with the mapped text.
                mensajeError = errLocal;
                tienePrivilegioAdmin = adminLocal;
                return okLocal;
            }
            catch (Exception ex)
            {
                mensajeError = ex.Message;
                tienePrivilegioAdmin = false;
                return false;
            }
        }

        /// <summary>
        /// Escapes the characters that the LDAP search filter syntax reserves, namely backslash,
        /// '*', '(', ')' and NUL, as a backslash plus two hex digits. For example, "a*b" becomes
        /// "a\2ab". Null or empty input is returned unchanged.
        /// </summary>
        private static string EscaparFiltroLdap(string valor)
        {
            if (string.IsNullOrEmpty(valor)) return valor;
            var sb = new StringBuilder();
            foreach (char c in valor)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The stand-alone profile that every directory context starts from.
        /// </summary>
        internal static InformacionServidorAuditado InformacionStandalone()
        {
            // Cloud fields start empty and unconnected, and the cluster count starts at 1; later
            // prompts overwrite only what they ask about.
            return new InformacionServidorAuditado
            {
                DominioAD = "STANDALONE",
                RolServidor = "Stand-alone (Servidor Autónomo)",
                TipoDespliegue = "Stand-alone",
                NodosCluster = 1,
                EsControladorDominio = false,
                UsuarioAD = "",
                TenantMicrosoft = "",
                UsuarioMicrosoft = "",
                MicrosoftConectado = false,
                CuentaAws = "",
                UsuarioAws = "",
                AwsConectado = false
            };
        }

        /// <summary>
        /// Builds the audited server's description from the chosen profile. The stand-alone profile
        /// skips every directory step. The other profiles detect a local domain controller, ask for
        /// the domain and the server role, or require a successful domain login. Every path that
        /// returns ends by asking for cloud context, and five failed logins end the process
        /// instead.
        /// </summary>
        private static InformacionServidorAuditado ConfigurarContextoDirectorioActivo(string perfilEmpresa)
        {
            var info = InformacionStandalone();

            // Compared against the exact string that Main sets for option 1 or a blank answer.
            if (perfilEmpresa == "STANDALONE")
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("\n [+] Perfil Seleccionado: Stand-alone / Servidor Único (Sin DC).");
                Console.WriteLine("     Diagnóstico enfocado en recursos y servicios del servidor autónomo local.");
                Console.ResetColor();
                SolicitarContextoCloud(ref info);
                return info;
            }

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\n--------------------------------------------------------------------------------");
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(" [!] AVISO RECOMENDADO DE AUDITORÍA VELMERA (ACTIVE DIRECTORY / ON-PREMISE):");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("     Se recomienda que la aplicación se ejecute preferentemente desde un");
            Console.WriteLine("     servidor Windows Server con rol de Directorio Activo (Active Directory / DC)");
            Console.WriteLine("     y con privilegios elevados (Administrador) para que los resultados del");
            Console.WriteLine("     diagnóstico predictivo sean más exhaustivos, profundos y coherentes.");
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("     (Si ejecuta desde un equipo miembro o estación de administración, se solicitarán");
            Console.WriteLine("     credenciales temporales en RAM con privilegios para consultar el dominio).");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("--------------------------------------------------------------------------------");
            Console.ResetColor();

            bool isLocalDC = false;
            try
            {
                // A running NTDS service marks this machine as a domain controller. If the
                // services cannot be listed, the catch leaves isLocalDC false and the credential
                // path is taken.
                var svcs = ServiceController.GetServices();
                foreach (var s in svcs)
                {
                    if (s.ServiceName.Equals("NTDS", StringComparison.OrdinalIgnoreCase) && s.Status == ServiceControllerStatus.Running)
                    {
                        isLocalDC = true;
                        break;
                    }
                }
            }
            catch { }

            if (isLocalDC)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(" [+] Se detectó que este servidor opera como Controlador de Dominio (AD DC) local.");
                Console.ResetColor();

                // The logon domain of the current process serves as the example in the prompt and
                // as the first fallback for a blank answer.
                string envDom = Environment.UserDomainName;
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("\n >>> INGRESE EL DOMINIO AD (Ej: " + (!string.IsNullOrEmpty(envDom) ? envDom : "ACME.LOCAL") + "): ");
                Console.ResetColor();

                string inDom = Console.ReadLine();
                if (inDom != null) inDom = inDom.Trim();
                // A blank answer falls back first to the logon domain and then to CORP.LOCAL, so
                // the domain is never empty here.
                if (string.IsNullOrEmpty(inDom)) inDom = envDom;
                if (string.IsNullOrEmpty(inDom)) inDom = "CORP.LOCAL";
                // The domain is upper-cased here and again on the member path, so reports and
                // later LDAP paths always see it in capitals.
                info.DominioAD = inDom.ToUpper();

                info.RolServidor = "DC (Controlador de Dominio)";
                info.TipoDespliegue = "Stand-alone";
                info.EsControladorDominio = true;

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("     [✓] Dominio registrado: " + info.DominioAD);
                Console.ResetColor();

                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("\n >>> SELECCIONE LA ARQUITECTURA / ROL DEL SERVIDOR AUDITADO:");
                Console.ResetColor();
                Console.WriteLine(" [1] DC - Controlador de Dominio (Active Directory DC) [Recomendado]");
                Console.WriteLine(" [2] Servidor Miembro en Dominio (Base de Datos / Aplicaciones / Archivos)");
                Console.WriteLine(" [3] Clúster de Alta Disponibilidad (Failover Cluster)");
                Console.Write(" Ingrese opción [1-3, ENTER para DC]: ");
                string inRol = Console.ReadLine();
                if (inRol != null) inRol = inRol.Trim();

                // Any answer other than "2" or "3", including blank input or end of input, keeps
                // the default domain controller role.
                if (inRol == "2")
                {
                    info.RolServidor = "Servidor Miembro de Dominio";
                    info.TipoDespliegue = "Stand-alone";
                    info.EsControladorDominio = false;
                }
                else if (inRol == "3")
                {
                    info.RolServidor = "Clúster de Alta Disponibilidad";
                    info.EsControladorDominio = false;
                    Console.Write(" Ingrese cantidad de nodos del clúster [ej: 2]: ");
                    string nodosStr = Console.ReadLine();
                    int nodos = 2;
                    // For example, "4" sets four nodes. Input that is not a number or is below 2
                    // leaves NodosCluster at its earlier value of 1, and the deployment text then
                    // reads "Clúster (1 nodos)".
                    if (int.TryParse(nodosStr, out nodos) && nodos >= 2) info.NodosCluster = nodos;
                    info.TipoDespliegue = string.Format("Clúster ({0} nodos)", info.NodosCluster);
                }
                else
                {
                    info.RolServidor = "DC (Controlador de Dominio)";
                    info.TipoDespliegue = "Stand-alone";
                    info.EsControladorDominio = true;
                }
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("\n [*] Se percibe que no está ejecutando directamente en un Controlador de Dominio (DC).");
                Console.WriteLine("     Para consultar y auditar el Directorio Activo desde este equipo administrador,");
                Console.WriteLine("     ingrese el dominio y sus credenciales de dominio.");
                Console.ResetColor();

                string inDom = "";
                // Asks again until the domain is not empty, because the LDAP path and the bind
                // user are both built from it.
                while (string.IsNullOrEmpty(inDom))
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.Write("\n >>> INGRESE EL DOMINIO AD (Ej: ACME.LOCAL): ");
                    Console.ResetColor();
                    inDom = Console.ReadLine();
                    if (inDom != null) inDom = inDom.Trim();

                    if (string.IsNullOrEmpty(inDom))
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(" [!] Error: Debe ingresar el nombre de dominio Active Directory.");
                        Console.ResetColor();
                    }
                }
                info.DominioAD = inDom.ToUpper();
                info.RolServidor = "Estación / Servidor Administrador de Dominio";
                info.TipoDespliegue = "Stand-alone";
                info.EsControladorDominio = false;

                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("\n  ==============================================================================");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("   >>> POLÍTICA ZERO-STORAGE VELMERA: CREDENCIALES DE DOMINIO ACTIVE DIRECTORY <<<");
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("   1. SEGURIDAD Y MEMORIA RAM: Cero almacenamiento o persistencia en disco o logs.");
                Console.WriteLine("      Las credenciales se utilizan exclusivamente de forma efímera en memoria RAM.");
                Console.WriteLine("   2. PRIVILEGIOS MÍNIMOS: El usuario debe contar con privilegios para consultar");
                Console.WriteLine("      el dominio AD DS o registrar equipos en el directorio corporativo.");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("  ==============================================================================");
                Console.ResetColor();

                // Every pass through the loop uses one attempt, including a pass with an empty
                // user or password, which skips validation through continue.
                int maxAttempts = 5;
                bool ldapSuccess = false;

                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.Write(string.Format("\n >>> INGRESE USUARIO DE DOMINIO (Intento {0}/{1}) [Ej: Administrador o usuario@{2}]: ", attempt, maxAttempts, info.DominioAD));
                    Console.ResetColor();
                    string inUser = Console.ReadLine();
                    if (inUser != null) inUser = inUser.Trim();

                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.Write(" >>> INGRESE CONTRASEÑA [Oculta / Cero Almacenamiento RAM]: ");
                    Console.ResetColor();
                    // The password is held only in this local and passed to the validator. Of the
                    // credentials, only the user name is kept in info.
                    string inPass = LeerContrasenaEnmascarada();
                    Console.WriteLine();

                    if (string.IsNullOrEmpty(inUser) || string.IsNullOrEmpty(inPass))
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(" [!] Debe ingresar tanto el usuario como la contraseña de dominio.");
                        Console.ResetColor();
                        continue;
                    }

                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.WriteLine(" [*] Validando enlace LDAP y autenticación con el dominio " + info.DominioAD + "...");
                    Console.ResetColor();

                    string ldapError = "";
                    bool hasAdminPriv = false;
                    // Blocks for up to about 4.5 seconds for each attempt while the bind and
                    // search run.
                    bool ldapValid = ValidarCredencialesDirectorioActivo(info.DominioAD, inUser, inPass, out ldapError, out hasAdminPriv);

                    if (ldapValid)
                    {
                        ldapSuccess = true;
                        // The name is stored exactly as typed, with any domain prefix or suffix,
                        // because that is the form that just authenticated.
                        info.UsuarioAD = inUser;
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine(string.Format("     [✓] Autenticación corporativa exitosa en el dominio {0}.", info.DominioAD));
                        if (hasAdminPriv)
                        {
                            Console.WriteLine("     [+] Privilegios administrativos de dominio confirmados.");
                        }
                        else
                        {
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.WriteLine("     [!] Nota: Usuario autenticado con permisos de lectura estándar en el dominio.");
                        }
                        Console.ResetColor();
                        break;
                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine(string.Format("     [!] Error de validación en el dominio {0}: {1}", info.DominioAD, ldapError));
                        Console.WriteLine(string.Format("         Quedan {0} intento(s) disponible(s).", maxAttempts - attempt));
                        Console.ResetColor();
                    }
                }

                // Reached after five failed attempts; the process then ends with exit code 0 after
                // the final pause, without returning to Main.
                if (!ldapSuccess)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("\n ==============================================================================");
                    Console.WriteLine(" [!] SE HAN AGOTADO LOS 5 INTENTOS DE AUTENTICACIÓN EN EL DOMINIO ACTIVE DIRECTORY.");
                    Console.WriteLine("     No se detectaron credenciales válidas ni acceso operativo al controlador de dominio.");
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("     Por favor, vuelva a ejecutar la aplicación y seleccione en el menú de inicio:");
                    Console.ForegroundColor = ConsoleColor.White;
                    Console.WriteLine("     [1] Stand-alone / Servidor Único / Oficina Simple / Home Office (Sin DC)");
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("     modalidad diseñada específicamente para infraestructuras sin Directorio Activo.");
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(" ==============================================================================");
                    Console.ResetColor();

                    PausaFinal();
                    Environment.Exit(0);
                }
            }

            // Both the local domain controller path and the successful login path end here, so the
            // cloud prompts always come after the directory details are set.
            SolicitarContextoCloud(ref info);
            return info;
        }
    }
}
