using System;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Text;
using System.Management;
using System.Windows.Forms;

namespace Velmera.Diagnostics
{
    internal partial class Program
    {
        private const string EMPRESA = "VELMERA - Profesionales en Infraestructura TI";
        private const string CONSULTOR = "Esp. Juan Perez Gomez";

        // Cliente público de Microsoft Graph PowerShell: admite el flujo de contraseña sin secreto de cliente.
        private const string ClientePublicoMicrosoft = "14d82eec-204b-4c2f-b7e8-296a70dab67e";

        /// <summary>
        /// Reads a password from the keyboard, echoing '*' for each character. Backspace erases
        /// the last one and Enter ends. With redirected input (ReadKey throws) a plain line is read
        /// instead, which is null at the end of input.
        /// </summary>
        private static string LeerContrasenaEnmascarada()
        {
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                ConsoleKeyInfo tecla;
                try
                {
                    if (System.Console.IsInputRedirected) return System.Console.ReadLine();
                    tecla = System.Console.ReadKey(true);
                }
                catch (InvalidOperationException)
                {
                    return System.Console.ReadLine();
                }

                if (tecla.Key == ConsoleKey.Enter) return sb.ToString();
                if (tecla.Key == ConsoleKey.Backspace)
                {
                    if (sb.Length > 0)
                    {
                        sb.Length--;
                        System.Console.Write("\b \b");
                    }
                }
                else if (!char.IsControl(tecla.KeyChar))
                {
                    sb.Append(tecla.KeyChar);
                    System.Console.Write('*');
                }
            }
        }

        private static void MostrarDisclaimerPrevioCloud()
        {
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine("\n  ==============================================================================");
            System.Console.ForegroundColor = ConsoleColor.Yellow;
            System.Console.WriteLine("   >>> EVALUACIÓN CLOUD HÍBRIDA FACULTATIVA: MICROSOFT CLOUD Y AWS <<<");
            System.Console.ForegroundColor = ConsoleColor.White;
            System.Console.WriteLine("   A continuación se consultará si desea incluir el Tenant Microsoft (M365 / Entra ID)");
            System.Console.WriteLine("   y la cuenta de Amazon Web Services (AWS) en el diagnóstico.");
            System.Console.WriteLine("   La evaluación requiere autorización expresa de la organización. Si no cuenta con");
            System.Console.WriteLine("   ella o con credenciales, presione [ENTER] para omitir: quedará asentado en el");
            System.Console.WriteLine("   Informe Ejecutivo como '[NO EVALUADO]'.");
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine("  ==============================================================================");
            System.Console.ResetColor();
        }

        private static void MostrarDisclaimerLegal(string proveedor)
        {
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine("\n  ==============================================================================");
            System.Console.ForegroundColor = ConsoleColor.Red;
            System.Console.WriteLine("   >>> DESCARGO LEGAL DE RESPONSABILIDAD Y POLÍTICA ZERO-STORAGE <<<");
            System.Console.WriteLine("   VALIDACIÓN FACULTATIVA: " + proveedor);
            System.Console.ForegroundColor = ConsoleColor.Green;
            System.Console.WriteLine("   1. CERO ALMACENAMIENTO (ZERO-STORAGE): Las credenciales se validan únicamente en");
            System.Console.WriteLine("      memoria RAM volátil y se destruyen inmediatamente. Jamás se guardan en disco");
            System.Console.WriteLine("      ni en el archivo .dll.");
            System.Console.ForegroundColor = ConsoleColor.White;
            System.Console.WriteLine("   2. EXONERACIÓN DE RESPONSABILIDAD: VELMERA y su Consultor quedan exentos de toda");
            System.Console.WriteLine("      responsabilidad ante bloqueos preventivos o alertas SOC/SIEM. Si no desea evaluar");
            System.Console.WriteLine("      este entorno o no recuerda la clave, presione [ENTER] y quedará asentado en el");
            System.Console.WriteLine("      Informe Ejecutivo como '[NO EVALUADO]'.");
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine("  ==============================================================================");
            System.Console.ResetColor();
        }

        /// <summary>
        /// Signs in to Microsoft Entra ID with the OAuth 2.0 password grant of a public client
        /// (scope Microsoft Graph .default) at "&lt;login endpoint&gt;&lt;tenant&gt;/oauth2/v2.0/token".
        /// A token back means true. A tenant typed as "user@domain" is looked up by its domain.
        /// The login endpoint is https://login.microsoftonline.com/ unless VELMERA_MS_LOGIN_URL
        /// names another.
        /// </summary>
        public static bool ValidarConexionTenantMicrosoft(string tenant, string usuario, string password, out string motivo)
        {
            motivo = "";
            if (string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(password))
            {
                motivo = "Los campos Usuario y Contraseña son obligatorios.";
                return false;
            }

            tenant = tenant ?? "";
            if (tenant.Contains("@")) tenant = tenant.Substring(tenant.IndexOf('@') + 1);
            string login = Environment.GetEnvironmentVariable("VELMERA_MS_LOGIN_URL");
            if (string.IsNullOrEmpty(login)) login = "https://login.microsoftonline.com/";

            try
            {
                string cuerpo = "client_id=" + ClientePublicoMicrosoft +
                                "&grant_type=password" +
                                "&scope=" + Uri.EscapeDataString("https://graph.microsoft.com/.default") +
                                "&username=" + Uri.EscapeDataString(usuario) +
                                "&password=" + Uri.EscapeDataString(password);
                byte[] buffer = Encoding.UTF8.GetBytes(cuerpo);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(login.TrimEnd('/') + "/" + Uri.EscapeDataString(tenant) + "/oauth2/v2.0/token");
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Timeout = 6500;
                request.UserAgent = "VELMERA-Diagnostic-Agent/1.0";
                request.ContentLength = buffer.Length;
                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(buffer, 0, buffer.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    if (reader.ReadToEnd().Contains("\"access_token\""))
                    {
                        motivo = "Credenciales validadas con éxito en Microsoft Entra ID.";
                        return true;
                    }
                }
            }
            catch (WebException webEx)
            {
                // Entra ID answers errors with a 400 whose JSON body carries the AADSTS code.
                if (webEx.Response != null)
                {
                    try
                    {
                        using (StreamReader reader = new StreamReader(webEx.Response.GetResponseStream()))
                        {
                            string respText = reader.ReadToEnd();
                            if (respText.Contains("AADSTS50126") || respText.Contains("AADSTS50034"))
                                motivo = "Usuario o contraseña de Microsoft Entra ID incorrectos.";
                            else if (respText.Contains("AADSTS90002") || respText.Contains("AADSTS900023"))
                                motivo = "Tenant Microsoft '" + tenant + "' no encontrado.";
                            else if (respText.Contains("AADSTS50076") || respText.Contains("AADSTS50079"))
                                motivo = "La cuenta requiere autenticación multifactor (MFA); use una cuenta de servicio sin MFA.";
                        }
                    }
                    catch { }
                }
                if (motivo == "") motivo = "Error de autenticación Microsoft (" + webEx.Message + ").";
                return false;
            }
            catch (Exception ex)
            {
                motivo = ex.Message;
                return false;
            }
            motivo = "Microsoft Entra ID no devolvió un token de acceso.";
            return false;
        }

        /// <summary>
        /// Asks whether to audit the Microsoft and AWS cloud accounts and records the outcome in
        /// info. Each provider ends in exactly one of three states: connected, skipped with a
        /// reason, or out of attempts with a reason. The AWS questions are asked whatever happened
        /// with Microsoft. info is passed by ref so the fields set here reach the caller's variable
        /// even if its type is a struct.
        /// </summary>
        private static void SolicitarContextoCloud(ref InformacionServidorAuditado info)
        {
            // The general disclaimer is shown before any question. The provider-specific legal
            // text is shown only once a provider is chosen.
            MostrarDisclaimerPrevioCloud();

            System.Console.ForegroundColor = System.ConsoleColor.Yellow;
            System.Console.Write("\n >>> ¿CUENTA CON AUTORIZACIÓN Y DESEA AUDITAR EL TENANT MICROSOFT? [S/N, ENTER = Omitir]: ");
            System.Console.ResetColor();
            string respM365 = System.Console.ReadLine();
            // ReadLine returns null when input ends, for example with redirected stdin, so null is
            // checked before Trim. A null or blank answer means skip.
            if (respM365 != null) respM365 = respM365.Trim();

            // Accepted yes answers are S, SI, Y and YES in any letter case, after trimming.
            bool evaluarMicrosoft = !string.IsNullOrEmpty(respM365) &&
                                    (respM365.Equals("S", System.StringComparison.OrdinalIgnoreCase) ||
                                     respM365.Equals("SI", System.StringComparison.OrdinalIgnoreCase) ||
                                     respM365.Equals("Y", System.StringComparison.OrdinalIgnoreCase) ||
                                     respM365.Equals("YES", System.StringComparison.OrdinalIgnoreCase));

            string dominioDetectado = "";
            // An answer that is neither yes nor no is taken as the tenant itself when it contains
            // "." or "@". For example, "contoso.onmicrosoft.com" turns evaluation on and skips the
            // tenant prompt. Any other unrecognised answer, such as "maybe", counts as not
            // requested.
            if (!evaluarMicrosoft && !string.IsNullOrEmpty(respM365) &&
                !respM365.Equals("N", System.StringComparison.OrdinalIgnoreCase) &&
                !respM365.Equals("NO", System.StringComparison.OrdinalIgnoreCase))
            {
                if (respM365.Contains(".") || respM365.Contains("@"))
                {
                    evaluarMicrosoft = true; dominioDetectado = respM365;
                }
            }

            if (evaluarMicrosoft)
            {
                // The legal notice comes before any tenant or credential prompt, so no credential
                // is asked for without it.
                MostrarDisclaimerLegal("MICROSOFT CLOUD (M365 / ENTRA ID / AZURE)");

                string tenantM365 = dominioDetectado;
                // The tenant prompt appears only when the first answer was a plain yes. A tenant
                // typed at the first question is used directly.
                if (string.IsNullOrEmpty(tenantM365))
                {
                    System.Console.ForegroundColor = System.ConsoleColor.Yellow;
                    System.Console.Write("\n >>> INGRESE EL TENANT O DOMINIO MICROSOFT (Ej: miempresa.onmicrosoft.com) [ENTER = Omitir]: ");
                    System.Console.ResetColor();
                    tenantM365 = System.Console.ReadLine();
                    if (tenantM365 != null) tenantM365 = tenantM365.Trim();
                }

                // A blank tenant ends the Microsoft section without any credential prompt and
                // records zero failures.
                if (string.IsNullOrEmpty(tenantM365))
                {
                    info.MicrosoftIntentosFallidos = 0;
                    info.MicrosoftMotivoOmision = "Omitido por el operador (Sin nombre de Tenant suministrado)";
                    System.Console.ForegroundColor = System.ConsoleColor.DarkYellow;
                    System.Console.WriteLine(" [*] Operador omitió el Tenant Microsoft.");
                    System.Console.ResetColor();
                }
                else
                {
                    // The tenant is stored before any validation. It is therefore recorded even
                    // when the operator skips or every attempt fails, with MicrosoftConectado left
                    // as it was.
                    info.TenantMicrosoft = tenantM365;
                    int maxIntentosMicrosoft = 5;
                    for (int intento = 1; intento <= maxIntentosMicrosoft; intento++)
                    {
                        System.Console.ForegroundColor = System.ConsoleColor.Yellow;
                        System.Console.Write(string.Format("\n >>> INGRESE USUARIO ADMINISTRADOR (Intento {0}/{1}) [Ej: admin@{2}, ENTER = Omitir]: ", intento, maxIntentosMicrosoft, (tenantM365.Contains("@") ? tenantM365.Substring(tenantM365.IndexOf('@') + 1) : tenantM365)));
                        System.Console.ResetColor();
                        string usrM365 = System.Console.ReadLine();
                        if (usrM365 != null) usrM365 = usrM365.Trim();
                        if (string.IsNullOrEmpty(usrM365))
                        {
                            if (intento > 1) {
                                // A blank entry on attempt n records n-1 failures, because every
                                // earlier attempt was rejected. For example, ENTER on attempt 3
                                // stores 2 failures and a reason that quotes that count.
                                info.MicrosoftIntentosFallidos = intento - 1;
                                info.MicrosoftMotivoOmision = string.Format("Se registraron {0} intentos con credenciales inválidas. El operador presionó [ENTER] para omitir la validación del Tenant.", intento - 1);
                            } else {
                                info.MicrosoftIntentosFallidos = 0;
                                info.MicrosoftMotivoOmision = "Omitido por el operador (Sin credenciales suministradas)";
                            }
                            System.Console.ForegroundColor = System.ConsoleColor.DarkYellow;
                            System.Console.WriteLine(" [*] Validación del Tenant Microsoft omitida por el operador.");
                            System.Console.ResetColor();
                            break;
                        }

                        System.Console.ForegroundColor = System.ConsoleColor.Yellow;
                        System.Console.Write(" >>> INGRESE CONTRASEÑA [Oculta / Cero Almacenamiento RAM, ENTER = Omitir]: ");
                        System.Console.ResetColor();
                        string passM365 = LeerContrasenaEnmascarada();
                        System.Console.WriteLine();
                        // A blank password skips validation in the same way a blank user does.
                        // Only the wording for zero failures differs.
                        if (string.IsNullOrEmpty(passM365))
                        {
                            if (intento > 1) {
                                info.MicrosoftIntentosFallidos = intento - 1;
                                info.MicrosoftMotivoOmision = string.Format("Se registraron {0} intentos con credenciales inválidas. El operador presionó [ENTER] para omitir la validación del Tenant.", intento - 1);
                            } else {
                                info.MicrosoftIntentosFallidos = 0;
                                info.MicrosoftMotivoOmision = "Omitido por el operador (Sin contraseña suministrada)";
                            }
                            System.Console.ForegroundColor = System.ConsoleColor.DarkYellow;
                            System.Console.WriteLine(" [*] Validación del Tenant Microsoft omitida por el operador.");
                            System.Console.ResetColor();
                            break;
                        }

                        System.Console.ForegroundColor = System.ConsoleColor.Cyan;
                        System.Console.WriteLine(" [*] Validando credenciales en segundo plano contra Microsoft Entra ID...");
                        System.Console.ResetColor();
                        string motivoM365 = "";
                        // The user and password are passed only to this call. Their values are
                        // kept on info only after a successful validation, and then only the user.
                        bool m365Ok = ValidarConexionTenantMicrosoft(tenantM365, usrM365, passM365, out motivoM365);
                        if (m365Ok)
                        {
                            info.MicrosoftConectado = true;
                            info.UsuarioMicrosoft = usrM365;
                            // Success on attempt n still reports the n-1 earlier rejections, so
                            // the report shows how many tries it took.
                            info.MicrosoftIntentosFallidos = intento - 1;
                            System.Console.ForegroundColor = System.ConsoleColor.Green;
                            System.Console.WriteLine("     [✓] Conexión corporativa exitosa con Tenant Microsoft (" + tenantM365 + "). Credenciales validadas.");
                            System.Console.ResetColor();
                            break;
                        }
                        else
                        {
                            // The failure count is overwritten on every rejection. If all attempts
                            // fail, the loop ends with the count equal to maxIntentosMicrosoft and
                            // no further assignment is needed.
                            info.MicrosoftIntentosFallidos = intento;
                            System.Console.ForegroundColor = System.ConsoleColor.Red;
                            System.Console.WriteLine("     [!] Credenciales inválidas en Microsoft Entra ID: " + motivoM365);
                            // The remaining-attempts hint appears on every failure except the
                            // last. For example, failing attempt 2 of 5 prints 3.
                            if (intento < maxIntentosMicrosoft)
                            {
                                System.Console.WriteLine(string.Format("         Le quedan {0} intento(s) disponible(s). Si no cuenta con credenciales válidas, presione [ENTER] para omitir.", maxIntentosMicrosoft - intento));
                            }
                            else
                            {
                                System.Console.WriteLine("     [!] Se han agotado los 5 intentos de autenticación en Microsoft Cloud.");
                                System.Console.WriteLine("         Se continuará la auditoría omitiendo el Tenant Microsoft.");
                                // The omission reason is set only on the last failed attempt.
                                // Earlier failures leave it unchanged, so a later success never
                                // carries an exhaustion reason.
                                info.MicrosoftMotivoOmision = "Se agotaron los 5 intentos de autenticación con credenciales inválidas. Evaluación Cloud Microsoft omitida.";
                            }
                            System.Console.ResetColor();
                        }
                    }
                }
            }
            else
            {
                // Also reached for unrecognised answers, not only for "N" or "NO".
                info.MicrosoftIntentosFallidos = 0;
                info.MicrosoftMotivoOmision = "Omitido por el operador (Evaluación Cloud Microsoft no solicitada)";
                System.Console.ForegroundColor = System.ConsoleColor.DarkYellow;
                System.Console.WriteLine(" [*] Nota: El entorno Cloud Microsoft no será considerado dentro del informe de diagnóstico (Omitido por el operador).");
                System.Console.ResetColor();
            }

            System.Console.ForegroundColor = System.ConsoleColor.Yellow;
            System.Console.Write("\n >>> ¿CUENTA CON AUTORIZACIÓN Y DESEA AUDITAR EL TENANT AWS (AMAZON WEB SERVICES)? [S/N, ENTER = Omitir]: ");
            System.Console.ResetColor();
            string respAws = System.Console.ReadLine();
            if (respAws != null) respAws = respAws.Trim();

            // The yes answers match the Microsoft question.
            bool evaluarAws = !string.IsNullOrEmpty(respAws) &&
                              (respAws.Equals("S", System.StringComparison.OrdinalIgnoreCase) ||
                               respAws.Equals("SI", System.StringComparison.OrdinalIgnoreCase) ||
                               respAws.Equals("Y", System.StringComparison.OrdinalIgnoreCase) ||
                               respAws.Equals("YES", System.StringComparison.OrdinalIgnoreCase));

            string cuentaAwsIndicada = "";
            if (!evaluarAws && !string.IsNullOrEmpty(respAws) &&
                !respAws.Equals("N", System.StringComparison.OrdinalIgnoreCase) &&
                !respAws.Equals("NO", System.StringComparison.OrdinalIgnoreCase))
            {
                // An answer that is not yes or no is taken as the AWS account ID or alias when it
                // is 6 or more characters long. For example, "123456789012" (12 characters) is
                // accepted. A shorter answer such as "ok" leaves AWS not requested. "SI", "YES"
                // and "NO" never reach this test.
                if (respAws.Length >= 6)
                {
                    evaluarAws = true; cuentaAwsIndicada = respAws;
                }
            }

            if (evaluarAws)
            {
                MostrarDisclaimerLegal("AMAZON WEB SERVICES (AWS)");

                string cuentaAws = cuentaAwsIndicada;
                if (string.IsNullOrEmpty(cuentaAws))
                {
                    System.Console.ForegroundColor = System.ConsoleColor.Yellow;
                    System.Console.Write("\n >>> INGRESE EL ACCOUNT ID / ALIAS DE AWS (Ej: 123456789012) [ENTER = Omitir]: ");
                    System.Console.ResetColor();
                    cuentaAws = System.Console.ReadLine();
                    if (cuentaAws != null) cuentaAws = cuentaAws.Trim();
                }

                // A blank account ends the AWS section with zero failures and no credential
                // prompt.
                if (string.IsNullOrEmpty(cuentaAws))
                {
                    info.AwsIntentosFallidos = 0;
                    info.AwsMotivoOmision = "Omitido por el operador (Sin Account ID / Alias suministrado)";
                    System.Console.ForegroundColor = System.ConsoleColor.DarkYellow;
                    System.Console.WriteLine(" [*] Operador omitió el entorno AWS.");
                    System.Console.ResetColor();
                }
                else
                {
                    // The account is stored before validation, as with the Microsoft tenant. It
                    // stays recorded whatever the outcome of the attempts.
                    info.CuentaAws = cuentaAws;
                    int maxIntentosAws = 5;
                    for (int intentoAws = 1; intentoAws <= maxIntentosAws; intentoAws++)
                    {
                        System.Console.ForegroundColor = System.ConsoleColor.Yellow;
                        System.Console.Write(string.Format("\n >>> INGRESE USUARIO / ACCESS KEY ID (Intento {0}/{1}) [ENTER = Omitir]: ", intentoAws, maxIntentosAws));
                        System.Console.ResetColor();
                        string usrAws = System.Console.ReadLine();
                        if (usrAws != null) usrAws = usrAws.Trim();
                        if (string.IsNullOrEmpty(usrAws))
                        {
                            if (intentoAws > 1) {
                                info.AwsIntentosFallidos = intentoAws - 1;
                                info.AwsMotivoOmision = string.Format("Se registraron {0} intentos con credenciales inválidas. El operador presionó [ENTER] para omitir la validación de AWS.", intentoAws - 1);
                            } else {
                                info.AwsIntentosFallidos = 0;
                                info.AwsMotivoOmision = "Omitido por el operador (Sin Access Key suministrada)";
                            }
                            System.Console.ForegroundColor = System.ConsoleColor.DarkYellow;
                            System.Console.WriteLine(" [*] Validación de AWS omitida por el operador.");
                            System.Console.ResetColor();
                            break;
                        }

                        System.Console.ForegroundColor = System.ConsoleColor.Yellow;
                        System.Console.Write(" >>> INGRESE SECRET KEY [Oculta / Cero Almacenamiento RAM, ENTER = Omitir]: ");
                        System.Console.ResetColor();
                        string passAws = LeerContrasenaEnmascarada();
                        System.Console.WriteLine();
                        // A blank secret key skips AWS validation with the same failure accounting
                        // as a blank access key.
                        if (string.IsNullOrEmpty(passAws))
                        {
                            if (intentoAws > 1) {
                                info.AwsIntentosFallidos = intentoAws - 1;
                                info.AwsMotivoOmision = string.Format("Se registraron {0} intentos con credenciales inválidas. El operador presionó [ENTER] para omitir la validación de AWS.", intentoAws - 1);
                            } else {
                                info.AwsIntentosFallidos = 0;
                                info.AwsMotivoOmision = "Omitido por el operador (Sin Secret Key suministrada)";
                            }
                            System.Console.ForegroundColor = System.ConsoleColor.DarkYellow;
                            System.Console.WriteLine(" [*] Validación de AWS omitida por el operador.");
                            System.Console.ResetColor();
                            break;
                        }

                        System.Console.ForegroundColor = System.ConsoleColor.Cyan;
                        System.Console.WriteLine(" [*] Validando credenciales en segundo plano contra endpoints de AWS...");
                        System.Console.ResetColor();
                        string motivoAws = "";
                        bool awsOk = ValidarConexionAws(cuentaAws, usrAws, passAws, out motivoAws);
                        if (awsOk)
                        {
                            info.AwsConectado = true;
                            info.UsuarioAws = usrAws;
                            info.AwsIntentosFallidos = intentoAws - 1;
                            System.Console.ForegroundColor = System.ConsoleColor.Green;
                            System.Console.WriteLine("     [✓] Conexión corporativa con AWS validada exitosamente.");
                            System.Console.ResetColor();
                            break;
                        }
                        else
                        {
                            // After 5 rejections this leaves AwsIntentosFallidos at 5. Success on
                            // attempt n instead records n-1.
                            info.AwsIntentosFallidos = intentoAws;
                            System.Console.ForegroundColor = System.ConsoleColor.Red;
                            System.Console.WriteLine("     [!] Credenciales inválidas o sin acceso a los servicios de AWS: " + motivoAws);
                            if (intentoAws < maxIntentosAws)
                            {
                                System.Console.WriteLine(string.Format("         Le quedan {0} intento(s) disponible(s). Si no cuenta con credenciales válidas, presione [ENTER] para omitir.", maxIntentosAws - intentoAws));
                            }
                            else
                            {
                                System.Console.WriteLine("     [!] Se han agotado los 5 intentos de autenticación en AWS.");
                                System.Console.WriteLine("         Se continuará la auditoría omitiendo el entorno AWS.");
                                // As with Microsoft, this reason is written only when the final
                                // attempt fails.
                                info.AwsMotivoOmision = "Se agotaron los 5 intentos de autenticación con credenciales inválidas. Evaluación Cloud AWS omitida.";
                            }
                            System.Console.ResetColor();
                        }
                    }
                }
            }
            else
            {
                info.AwsIntentosFallidos = 0;
                info.AwsMotivoOmision = "Omitido por el operador (Evaluación Cloud AWS no solicitada)";
                System.Console.ForegroundColor = System.ConsoleColor.DarkYellow;
                System.Console.WriteLine(" [*] Nota: La infraestructura Cloud AWS no será considerada dentro del informe de diagnóstico (Omitido por el operador).");
                System.Console.ResetColor();
            }
        }

        /// <summary>
        /// Returns the first non-empty Caption reported by WMI, trimmed. Any WMI error is
        /// swallowed, and the method falls back to the runtime's OS version string, so it never
        /// returns null from here.
        /// </summary>
        private static string ObtenerNombreSO()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in searcher.Get())
                    {
                        object cap = os["Caption"];
                        if (cap != null && !string.IsNullOrEmpty(cap.ToString())) return cap.ToString().Trim();
                    }
                }
            }
            catch { }
            return System.Environment.OSVersion.VersionString;
        }

        private static void MostrarMenuOpciones()
        {
            System.Console.ForegroundColor = ConsoleColor.Yellow;
            System.Console.WriteLine("\n >>> OPCIONES DE RECOLECCIÓN Y AUDITORÍA MULTI-EMPRESA:");
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine(" [1] Diagnóstico de Directorio Activo y Dominio (SYSVOL, Replicación, Controladores, Políticas, SRV DNS, SRV DHCP)");
            System.Console.WriteLine(" [2] Diagnóstico de Red y Conectividad (LAN, DNS, Gateway, Latencia, Enlaces)");
            System.Console.WriteLine(" [3] Diagnóstico de Cómputo y Servidores (Hardware, CPU, RAM, Discos, Uptime)");
            System.Console.WriteLine(" [4] Diagnóstico de Seguridad y Protección (Firewall, Ciberseguridad, Parches, SMB, SSL/TLS, Antivirus)");
            System.Console.WriteLine(" [5] Diagnóstico de Bases de Datos y Negocio (SQL Server, MySQL, Postgres, IIS, Puertos BD)");
            System.Console.WriteLine(" [6] Diagnóstico de Respaldo y Continuidad (Hitachi, Veeam, Acronis, Veritas, VSS, Copias de Seguridad)");
            System.Console.WriteLine(" [7] Diagnóstico de Entorno Cloud e Híbrido (Microsoft Azure, Entra ID, M365 y Amazon Web Services - AWS)");
            System.Console.WriteLine(" [8] Diagnóstico Integral Completo (Barrido Total On-Premise + Cloud - Recomendado)");
            System.Console.ForegroundColor = ConsoleColor.DarkGray;
            System.Console.WriteLine(" [L] Entorno Especial: Diagnóstico para Servidores Linux (Script Portable .sh)");
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine(" [0] Salir");
            System.Console.ResetColor();
        }

        private static void MostrarPantallaBloqueo(string fechaEjecucion)
        {
            // Console.Clear throws when output is redirected. The catch lets the rest of the
            // screen still print.
            try { Console.Clear(); } catch { }
            System.Console.ForegroundColor = ConsoleColor.Red;
            System.Console.WriteLine("================================================================================");
            System.Console.WriteLine("     [!] ATENCIÓN: PERÍODO DE PRUEBA CORPORATIVA (72H) FINALIZADO               ");
            System.Console.WriteLine("================================================================================");
            System.Console.ResetColor();
            System.Console.WriteLine("\n El período de evaluación corporativa de 72 horas (3 días) de cortesía ha");
            System.Console.WriteLine(" concluido formalmente para este servidor / infraestructura.");
            // The date line is printed only when a non-empty value is given. Null or empty leaves
            // it out.
            if (!string.IsNullOrEmpty(fechaEjecucion))
            {
                System.Console.ForegroundColor = ConsoleColor.Yellow;
                System.Console.WriteLine(" Fecha registrada de término / evaluación: " + fechaEjecucion);
                System.Console.ResetColor();
            }
            System.Console.WriteLine("\n La telemetría recolectada (.dll) fue debidamente preservada bajo custodia digital.");
            System.Console.WriteLine("\n Para coordinar la emisión y entrega de su Informe Ejecutivo Oficial en PDF");
            System.Console.WriteLine(" con los hallazgos técnicos y recomendaciones para su organización:");
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine("\n --------------------------------------------------------------------------------");
            System.Console.WriteLine(" COMUNÍQUESE DIRECTAMENTE CON EL CONSULTOR ESPECIALISTA DE VELMERA:");
            System.Console.WriteLine(" --------------------------------------------------------------------------------");
            System.Console.ForegroundColor = ConsoleColor.White;
            System.Console.WriteLine(" * Empresa:     " + EMPRESA);
            System.Console.WriteLine(" * Consultor:   " + CONSULTOR);
            System.Console.ForegroundColor = ConsoleColor.Green;
            System.Console.WriteLine(" * WhatsApp:    +00 900 000 000");
            System.Console.WriteLine(" * Portal Web:  https://www.consultoria-ti.example");
            System.Console.WriteLine(" * Correo:      consultor@consultoria-ti.example");
            System.Console.ForegroundColor = ConsoleColor.Cyan;
            System.Console.WriteLine(" --------------------------------------------------------------------------------");
            System.Console.ResetColor();
            PausaFinal();
        }
    }
}
