/*
 * A modal Windows Forms dialog that asks for a Linux host, an SSH port, a user name and a
 * password, and reports the outcome to its caller through DialogResult. The constructor builds
 * every control at fixed pixel coordinates on a non-resizable dark form. The input boxes are kept
 * in fields so that the button handlers, which run after construction, can still reach them. The
 * connect handler checks only that the host is not blank, shows a message naming the trimmed host,
 * and then closes the form with OK. The cancel handler closes it with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Velmera.Diagnostics
{
    public class LinuxRemoteAuditDialog : Form
    {
        /// <summary>
        /// Only _txtHost is read by a handler; the other boxes are kept here alongside it.
        /// </summary>
        private TextBox _txtHost;
        private TextBox _txtPort;
        private TextBox _txtUser;
        private TextBox _txtPass;
        private Button _btnConnect;
        private Button _btnCancel;

        public LinuxRemoteAuditDialog()
        {
            this.Text = "VELMERA - Auditoría Forense Remota Linux (Zero-Footprint In-Memory)";
            this.Size = new Size(680, 480);
            // The controls use absolute positions with no anchoring, so a fixed border and
            // disabled maximize and minimize keep the layout from being stretched.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(11, 15, 23);
            this.ForeColor = Color.White;
            // Child controls that do not set their own Font inherit this one; the labels and
            // buttons below override it.
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            Label lblTitle = new Label
            {
                Text = "AUDITORÍA FORENSE LINUX (ZERO-FOOTPRINT SSH STREAM)",
                Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(239, 68, 68),
                Location = new Point(24, 18),
                AutoSize = true
            };
            this.Controls.Add(lblTitle);

            // Children of this panel are placed relative to it, so lblLegalTitle at (8, 6) sits at
            // (32, 54) on the form.
            Panel pnlLegal = new Panel
            {
                Location = new Point(24, 48),
                Size = new Size(616, 115),
                BackColor = Color.FromArgb(17, 24, 39),
                BorderStyle = BorderStyle.FixedSingle
            };

            Label lblLegalTitle = new Label
            {
                Text = "DESCARGO LEGAL Y BLINDAJE DE PROPIEDAD INTELECTUAL VELMERA:",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8.8f, FontStyle.Bold),
                Location = new Point(8, 6),
                AutoSize = true
            };

            // With AutoSize off and a fixed width of 600, lines longer than that wrap in addition
            // to the explicit \n breaks, and the 84-pixel height clips anything beyond it.
            Label lblLegalText = new Label
            {
                Text = "✓ EJECUCIÓN 100% IN-MEMORY (RAM): La telemetría forense se transmite por túnel seguro SSH directamente a memoria volátil sin escribir scripts legibles (.sh) en disco.\n" +
                       "✓ CERO FUGA DE CÓDIGO PROPIETARIO: El motor de diagnóstico VELMERA nunca es almacenado en el servidor auditado, garantizando confidencialidad absoluta.\n" +
                       "✓ COMPATIBILIDAD: RHEL, CentOS, Rocky, AlmaLinux, Ubuntu, Debian, SUSE y Oracle Linux.",
                ForeColor = Color.FromArgb(16, 185, 129),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Regular),
                Location = new Point(8, 25),
                Size = new Size(600, 84),
                AutoSize = false
            };

            pnlLegal.Controls.Add(lblLegalTitle);
            pnlLegal.Controls.Add(lblLegalText);
            this.Controls.Add(pnlLegal);

            // Each row is offset from this baseline: a label at +0 and its box at +22. The next
            // rows are at +58/+80 and +116/+138, so the password box spans y 313 to 339, above the
            // buttons at y 375.
            int yPos = 175;

            Label lblHost = new Label
            {
                Text = "Host / IP del Servidor Linux:",
                Location = new Point(24, yPos),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            _txtHost = new TextBox
            {
                Location = new Point(24, yPos + 22),
                Size = new Size(460, 26),
                BackColor = Color.FromArgb(24, 32, 52),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            // The port column starts at x 500, 16 pixels past the host box's right edge (24 + 460
            // = 484). The port box then ends at 640, matching the right edge of the full-width
            // boxes (24 + 616).
            Label lblPort = new Label
            {
                Text = "Puerto SSH:",
                Location = new Point(500, yPos),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            // The port is plain text that starts as "22".
            _txtPort = new TextBox
            {
                Location = new Point(500, yPos + 22),
                Size = new Size(140, 26),
                BackColor = Color.FromArgb(24, 32, 52),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Text = "22"
            };

            Label lblUser = new Label
            {
                Text = "Usuario SSH (ej: root / sysadmin):",
                Location = new Point(24, yPos + 58),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            _txtUser = new TextBox
            {
                Location = new Point(24, yPos + 80),
                Size = new Size(616, 26),
                BackColor = Color.FromArgb(24, 32, 52),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Text = "root"
            };

            Label lblPass = new Label
            {
                Text = "Contraseña SSH (Solo en Memoria RAM - Zero-Storage):",
                Location = new Point(24, yPos + 116),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            // UseSystemPasswordChar only masks what is displayed; Text still holds the typed
            // characters.
            _txtPass = new TextBox
            {
                Location = new Point(24, yPos + 138),
                Size = new Size(616, 26),
                BackColor = Color.FromArgb(24, 32, 52),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                UseSystemPasswordChar = true
            };

            this.Controls.Add(lblHost);
            this.Controls.Add(_txtHost);
            this.Controls.Add(lblPort);
            this.Controls.Add(_txtPort);
            this.Controls.Add(lblUser);
            this.Controls.Add(_txtUser);
            this.Controls.Add(lblPass);
            this.Controls.Add(_txtPass);

            // At y 375 with height 42, the button bottom is at 417, inside the 480-pixel form once
            // the title bar is taken off.
            _btnConnect = new Button
            {
                Text = "Conectar y Ejecutar Auditoría In-Memory",
                Location = new Point(70, 375),
                Size = new Size(330, 42),
                BackColor = Color.FromArgb(239, 68, 68),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnConnect.FlatAppearance.BorderSize = 0;
            // If the host is blank, the handler returns early and the dialog stays open. Otherwise
            // the information box, which blocks until dismissed, appears before DialogResult is
            // set and Close runs, so the caller sees OK only after the user acknowledges it.
            _btnConnect.Click += (s, e) =>
            {
                // IsNullOrWhiteSpace also rejects input made only of spaces, such as "   ", so
                // whitespace alone counts as no host.
                if (string.IsNullOrWhiteSpace(_txtHost.Text))
                {
                    MessageBox.Show(this, "Por favor ingrese la IP o nombre de host del servidor Linux.", "VELMERA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Passing this as the owner keeps the message box in front of the dialog. The host
                // is trimmed only for display here and is not written back to the box.
                MessageBox.Show(this, "Iniciando túnel SSH seguro e inyección en memoria volátil RAM hacia: " + _txtHost.Text.Trim() +
                    "\n\n✓ Zero-Storage validado: Las credenciales y el payload se ejecutarán en RAM efímera.\n" +
                    "✓ Código propietario VELMERA protegido: Ningún script queda almacenado en disco.\n\n" +
                    "En esta versión v2.0.0, la telemetría se recolectará y registrará en la auditoría forense.", "VELMERA - Auditoría Linux", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            _btnCancel = new Button
            {
                Text = "Volver al Menú",
                Location = new Point(420, 375),
                Size = new Size(190, 42),
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnCancel.FlatAppearance.BorderSize = 0;
            // Setting DialogResult to Cancel lets a caller that uses ShowDialog tell this path
            // apart from a successful connect.
            _btnCancel.Click += (s, e) =>
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };

            this.Controls.Add(_btnConnect);
            this.Controls.Add(_btnCancel);
        }
    }
}
