/*
 * Installs the program from a zip embedded in the executable into C:\BauDoku, or into the user's
 * local application data folder if C:\ is not writable. Entries under "daten/" are skipped, so
 * customer data survives an update. Main runs the steps in order: confirmation, extraction,
 * firewall rule, optional Tailscale setup, launching Start.bat, then a summary message whose lines
 * come from the firewall and Tailscale results. It returns 1 when the user cancels, 2 on any
 * exception and 0 on success. Ausfuehren runs a hidden process and returns its exit code, or -1 if
 * it cannot start; TailscaleExe decides whether Tailscale counts as installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

// BauDoku-Setup.exe – ein Doppelklick installiert BauDoku:
//  1) Programm nach C:\BauDoku entpacken
//  2) Windows-Firewall für Port 8080 freigeben (Handy-Zugriff)
//  3) BauDoku starten
static class Setup {
    const string Titel = "BauDoku Setup";
    /// <summary>
    /// The same rule name is used for the existence check and for the add command, so both must
    /// stay identical.
    /// </summary>
    const string Regel = "BauDoku (Port 8080)";

    [STAThread]
    static int Main() {
        string ziel = @"C:\BauDoku";
        try {
            // Only the wording of the question depends on this; extraction runs the same way for a
            // fresh install and an update.
            bool update = File.Exists(Path.Combine(ziel, "server.ps1"));
            string frage = update
                ? "BauDoku ist bereits in " + ziel + " installiert.\n\nJetzt auf die neue Version aktualisieren?\nIhre Daten (Kunden, Berichte, Fotos, Belege) bleiben erhalten."
                : "BauDoku wird nach " + ziel + " installiert und anschließend gestartet.\n\nFortfahren?";
            // Any answer other than OK, including closing the dialog, returns 1 before anything is
            // written.
            if (MessageBox.Show(frage, Titel, MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                != DialogResult.OK)
                return 1;

            // 1) Entpackt das Programm (daten/ bleibt unangetastet)
            try { Directory.CreateDirectory(ziel); }
            catch (UnauthorizedAccessException) {
                // The later steps use the reassigned ziel, so Start.bat and LIESMICH.txt are
                // looked up in this fallback folder too.
                ziel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BauDoku");
                Directory.CreateDirectory(ziel);
            }
            // If no resource named "programm.zip" exists, the stream is null, the ZipArchive
            // constructor throws, and the outer catch returns 2.
            using (Stream arch = Assembly.GetExecutingAssembly().GetManifestResourceStream("programm.zip"))
            using (var zip = new ZipArchive(arch, ZipArchiveMode.Read)) {
                // The trailing separator keeps a sibling such as C:\BauDoku2 from passing the
                // prefix check below.
                string basis = Path.GetFullPath(ziel) + Path.DirectorySeparatorChar;
                foreach (var eintrag in zip.Entries) {
                    string rel = eintrag.FullName.Replace('\\', '/');
                    int i = rel.IndexOf('/');
                    // Whatever the first folder is called, it is removed: "BauDoku/web/index.html"
                    // becomes "web/index.html", and an entry with no slash stays unchanged.
                    rel = i >= 0 ? rel.Substring(i + 1) : rel;    // "BauDoku/x" → "x" (Root weglassen)
                    // The root folder entry itself, for example "BauDoku/", is empty after
                    // stripping.
                    if (rel.Length == 0) continue;
                    // Projektdaten werden NIE überschrieben (Kunden, Berichte, Fotos, Belege)
                    if (rel.StartsWith("daten/", StringComparison.OrdinalIgnoreCase)) continue;
                    // GetFullPath resolves "..", so an entry such as "../x" ends up outside basis
                    // and is skipped by the next check.
                    string zielPfad = Path.GetFullPath(Path.Combine(ziel, rel));
                    if (!zielPfad.StartsWith(basis, StringComparison.OrdinalIgnoreCase)) continue; // Zip-Slip-Schutz
                    // Zip entries whose names end in a slash are folders and carry no content.
                    if (rel.EndsWith("/")) {
                        Directory.CreateDirectory(zielPfad);
                    } else {
                        Directory.CreateDirectory(Path.GetDirectoryName(zielPfad));
                        // Overwrite is on, so an update replaces the existing program files.
                        eintrag.ExtractToFile(zielPfad, true);
                    }
                }
            }

            // 2) Firewall freigeben
            bool firewall = FirewallFreigeben();
            // Tailscale zum Einrichten anbieten (BauDoku auch unterwegs erreichbar)
            string tsHinweis = TailscaleAnbieten();
            // 3) Programm starten
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(ziel, "Start.bat"));
            // The batch file runs in the install folder, so relative paths inside it resolve
            // there.
            psi.WorkingDirectory = ziel;
            psi.UseShellExecute = true;
            Process.Start(psi);

            MessageBox.Show("Fertig! BauDoku startet jetzt.\n\n"
                + (firewall
                    ? "• Die Windows-Firewall ist für Handys im WLAN freigegeben.\n"
                    : "• Beim ersten Start die Windows-Firewall für \"Private Netzwerke\" erlauben.\n")
                + tsHinweis
                + "• Auf dem Desktop liegt die Verknüpfung \"BauDoku starten\".\n• Anleitung: "
                + Path.Combine(ziel, "LIESMICH.txt"),
                Titel, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setup does not wait for BauDoku; it exits once the process has been launched.
            return 0;
        } catch (Exception f) {
            MessageBox.Show("Installation fehlgeschlagen:\n" + f.Message, Titel, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }

    // Firewall-Freigabe für Port 8080 (LAN) – fragt einmalig nach Administratorrechten
    static bool FirewallFreigeben() {
        // Exit code 0 from "show rule" counts as the rule being present, so no UAC prompt appears.
        // If netsh cannot be started, Ausfuehren returns -1 and the rule is added.
        if (Ausfuehren("netsh", "advfirewall firewall show rule name=\"" + Regel + "\"", false) == 0) return true; // schon da
        string args = "/c netsh advfirewall firewall add rule name=\"" + Regel + "\" dir=in action=allow protocol=TCP localport=8080"
                    + " profile=private,public remoteip=LocalSubnet,100.64.0.0/10";  // LAN + Tailscale(CGNAT)
        MessageBox.Show("Damit Handys und Tablets BauDoku erreichen, wird jetzt die Windows-Firewall für BauDoku freigegeben.\n\n"
                      + "Windows fragt gleich nach Administratorrechten – bitte mit \"Ja\" bestätigen.",
                        Titel, MessageBoxButtons.OK, MessageBoxIcon.Information);
        try {
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", args);
            // The "runas" verb only works with UseShellExecute set to true.
            psi.Verb = "runas"; psi.UseShellExecute = true; psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process p = Process.Start(psi)) {
                p.WaitForExit();
                return p.ExitCode == 0;
            }
        } catch (System.ComponentModel.Win32Exception) {
            // Declining the UAC prompt throws Win32Exception. The false result makes the summary
            // ask the user to allow the firewall on first start.
            return false; // abgebrochen
        }
    }


    // Tailscale = privates VPN, damit das Tablet BauDoku auch außerhalb des WLANs erreicht.

    // Speicherort suchen (64-Bit / 32-Bit) bzw. null wenn nicht installiert
    static string TailscaleExe() {
        // ProgramW6432 points to the 64-bit Program Files even from a 32-bit process; ProgramFiles
        // covers the case where that variable is missing.
        foreach (string basis in new[] { Environment.GetEnvironmentVariable("ProgramW6432"),
                                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }) {
            if (string.IsNullOrEmpty(basis)) continue;
            string p = Path.Combine(basis, @"Tailscale\tailscale.exe");
            if (File.Exists(p)) return p;
        }
        return null;
    }

    // installiert offiziell (Tailscale Inc.) – winget → sonst Download + Signatur prüfen + Installer starten
    static bool TailscaleInstallieren() {
        // ">= 0" only requires that winget started; whether it worked is decided by tailscale.exe
        // existing afterwards.
        if (Ausfuehren("winget", "install --id Tailscale.Tailscale -e --silent --accept-source-agreements --accept-package-agreements", false) >= 0
            && TailscaleExe() != null) return true;
        try {   // Fallback: offizielles Setup-Paket (Tailscale Inc.) – nur installieren, wenn die Signatur stimmt
            string installer = Path.Combine(Path.GetTempPath(), "tailscale-setup-latest.exe");
            // Sets TLS 1.2 for the whole process before the HTTPS download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (WebClient wc = new WebClient()) wc.DownloadFile("https://pkgs.tailscale.com/stable/tailscale-setup-latest.exe", installer);
            // Throws for an unsigned file, which the catch turns into false.
            X509Certificate sig = X509Certificate.CreateFromSignedFile(installer);
            // The installer is launched only if the signer's subject contains "Tailscale",
            // ignoring case.
            if (sig.Subject.IndexOf("Tailscale", StringComparison.OrdinalIgnoreCase) < 0) return false;
            ProcessStartInfo psi = new ProcessStartInfo(installer);
            psi.UseShellExecute = true;
            using (Process p = Process.Start(psi)) p.WaitForExit();   // wartet auf den Installer (UAC)
            // The result depends only on the executable being present, not on the installer's exit
            // code.
            return TailscaleExe() != null;
        } catch (Exception) { return false; }
    }

    // Tailscale-Einrichtung anbieten + starten (installieren, anmelden). Gibt den Statustext für die Abschlussmeldung zurück.
    static string TailscaleAnbieten() {
        // If Tailscale is already installed, the user is not asked.
        if (TailscaleExe() != null) return "• Tailscale ist installiert – BauDoku ist auch unterwegs erreichbar (siehe Anleitung).\n";
        if (MessageBox.Show("BauDoku auch unterwegs über Mobilfunk nutzen?\n\nDafür wird das kostenlose Programm \"Tailscale\" installiert (sichere, verschlüsselte Verbindung zwischen Handy und Büro-PC, ohne Freigabe ins Internet).\n\nDanach melden Sie sich mit IHREM EIGENEN Konto an (z. B. Google- oder Microsoft-Konto der Firma).\n\nJetzt installieren?",
            Titel, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return "• Für unterwegs kann Tailscale später installiert werden (siehe Anleitung).\n";
        MessageBox.Show("Tailscale wird jetzt installiert. Das dauert 1–2 Minuten; Windows fragt eventuell nach Administratorrechten.", Titel, MessageBoxButtons.OK, MessageBoxIcon.Information);
        if (!TailscaleInstallieren()) {
            // Opens the page in the default browser so the user can install by hand.
            ProcessStartInfo s = new ProcessStartInfo("https://tailscale.com/download/windows"); s.UseShellExecute = true; Process.Start(s);
            return "• Tailscale konnte nicht automatisch installiert werden – die Download-Seite wurde geöffnet.\n";
        }
        // TailscaleExe is non-null here, because TailscaleInstallieren returns true only after
        // finding it.
        string tray = Path.Combine(Path.GetDirectoryName(TailscaleExe()), "tailscale-ipn.exe");   // startet das Trayprogramm
        if (File.Exists(tray)) { ProcessStartInfo t = new ProcessStartInfo(tray); t.UseShellExecute = true; Process.Start(t); }
        MessageBox.Show("Tailscale ist installiert.\n\nJetzt anmelden: unten rechts in der Taskleiste auf das Tailscale-Symbol (ggf. unter dem Pfeil ^) klicken → \"Log in\" und mit dem Firmenkonto anmelden.\n\nDanach die Tailscale-App auf den Handys installieren und mit demselben Konto anmelden.",
            Titel, MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Each branch returns a single bullet line ending in "\n", which Main inserts unchanged
        // into the summary.
        return "• Tailscale ist installiert – Adresse für unterwegs steht im schwarzen BauDoku-Fenster.\n";
    }

    // führt ein Programm aus; admin=true → mit Administratorrechten (UAC). Gibt ExitCode zurück.
    static int Ausfuehren(string exe, string args, bool admin) {
        try {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            // Shell execution is needed only for elevation; without it CreateNoWindow takes effect
            // and no console window appears.
            psi.UseShellExecute = admin; psi.CreateNoWindow = true; psi.WindowStyle = ProcessWindowStyle.Hidden;
            if (admin) psi.Verb = "runas";
            using (Process p = Process.Start(psi)) {
                p.WaitForExit();
                return p.ExitCode;
            }
        } catch (System.ComponentModel.Win32Exception) {
            // -1 means the program could not be started, for example because it was not found.
            return -1;
        }
    }
}
