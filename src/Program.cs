/*
 * Entry point. Keeps the arguments for the parts that read them later and starts the mode that
 * the arguments ask for: update steps, the attended-assistance broker, the laboratory service, the
 * operator console (when an operator identity lies beside the program) or, by default, the
 * customer or laboratory window chosen from the network.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Forms;
using DalsaRio.Commands;

namespace DalsaRio.Desktop;

internal static class Program
{
    internal static string[] StartupArguments { get; private set; } = Array.Empty<string>();

    [STAThread]
    static int Main(string[] args)
    {
        StartupArguments = args;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool interactive = true;
        try
        {
            if (CommandLine.Value(args, "--apply-update") is string job) { interactive = false; UpdateInstaller.Apply(job); return 0; }
            if (CommandLine.Value(args, "--attended-service") is string service) { interactive = false; AttendedBroker.RunService(service); return 0; }
            if (CommandLine.Has(args, "--install-lab-service")) { interactive = false; LaboratoryService.Install(); return 0; }
            if (CommandLine.Has(args, "--remove-lab-service")) { interactive = false; LaboratoryService.Remove(); return 0; }
            if (CommandLine.Has(args, "--laboratory-service")) { interactive = false; LaboratoryService.Run(); return 0; }
            if (CommandLine.Value(args, "--attended-agent") is string agent)
            {
                AttendedBroker.AcceptAgent(agent);
                var form = new MainForm(false);
                form.Shown += (_, _) => AttendedBroker.ConfirmAgentReady(agent, form);
                Application.Run(form);
                return 0;
            }
            if (CommandLine.Has(args, "--wait-client-exit") || AttendedBroker.VerificationReportArgument(args) != null) { AttendedBroker.RunBootstrap(args); return 0; }
            if (CommandLine.Has(args, "--update-elevated")) { using var elevated = new UpdateWindow(); Application.Run(elevated); return 0; }
            if (!CommandLine.Has(args, "--skip-update-once") && !CommandLine.Has(args, "--update-complete"))
            {
                using var update = new UpdateWindow();
                update.ShowDialog();
                if (update.HandedOff) return 0;
            }
            if (PortableOperatorIdentity.Present)
            {
                if (!SignIn()) return 1;
                Application.Run(new MainForm(true));
                return 0;
            }
            bool automatic = CommandLine.Has(args, "--laboratory-agent");
            var mode = ClientNetwork.DetectAsync().GetAwaiter().GetResult();
            Application.Run(new ClientApplicationContext(mode, automatic));
            return 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or Win32Exception or SecurityException or CryptographicException or ArgumentException or NotSupportedException)
        {
            ConnectionDiagnostics.Write("startup.failed", ex);
            Console.Error.WriteLine(ex.Message);
            if (interactive) MessageBox.Show(ex.Message, "DalsaRio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>Asks the operator's password until the identity opens or the operator cancels.</summary>
    static bool SignIn()
    {
        while (true)
        {
            using var dialog = new Form { Text = "DalsaRio · Accesso operatore", ClientSize = new Size(360, 120), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, BackColor = BrandTheme.Surface };
            var label = new Label { Text = "Password dell'identità operatore:", Location = new Point(12, 12), AutoSize = true };
            var password = new TextBox { UseSystemPasswordChar = true, Location = new Point(12, 36), Width = 336 };
            var ok = new Button { Text = "Accedi", DialogResult = DialogResult.OK, Location = new Point(248, 76), Width = 100 };
            dialog.Controls.AddRange(new Control[] { label, password, ok });
            dialog.AcceptButton = ok;
            if (dialog.ShowDialog() != DialogResult.OK) return false;
            try { PortableOperatorIdentity.SignIn(password.Text); return true; }
            catch (CryptographicException) { MessageBox.Show("Password errata o identità operatore non valida.", "DalsaRio", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
