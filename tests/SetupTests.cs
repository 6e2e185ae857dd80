/*
 * Runs the setup program's private static methods in this process while a WinForms timer answers
 * each modal dialog from a queue of results. Each test instance gets a fresh temp folder, and the
 * constructor points the working directory, NETSH_REGELN, ProgramW6432 and PATH there and at the
 * stubs folder, so the setup's writes and tool calls stay inside it. These settings are
 * process-wide, so each test relies on its own constructor having reset them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Ruft Setup (BauDoku-Setup.exe) im selben Prozess auf; die Meldungen beantwortet ein Timer des Test-Threads.
public class SetupTests {
    /// <summary>
    /// Resolved from the source file's compile-time path, so the stubs are found beside the tests
    /// whatever the output folder is.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Quelle()), "..", "stubs"));
    static string Quelle([CallerFilePath] string p = "") { return p; }

    readonly string ordner = Path.Combine(Path.GetTempPath(), "baudoku-test-" + Guid.NewGuid().ToString("N"));
    readonly string arbeit, programme, regeln, ziel;
    int gezeigt;

    public SetupTests() {
        arbeit = Directory.CreateDirectory(Path.Combine(ordner, "arbeit")).FullName;
        programme = Directory.CreateDirectory(Path.Combine(ordner, "programme")).FullName;
        regeln = Path.Combine(ordner, "regeln");
        // On Windows the rooted second path replaces arbeit, but where a backslash path is not
        // rooted it becomes a folder name under arbeit.
        ziel = Path.Combine(arbeit, @"C:\BauDoku");
        Directory.SetCurrentDirectory(arbeit);
        Environment.SetEnvironmentVariable("NETSH_REGELN", regeln);
        Environment.SetEnvironmentVariable("ProgramW6432", programme);
        // Stub tools come first on the search path, so they shadow real ones, and ':' is the Unix
        // separator.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":/usr/bin:/bin");
    }

    // Ruft die (private) Methode von Setup auf und gibt jeder Meldung die nächste Antwort; eine weitere wird mit Cancel geschlossen; gezeigt zählt die Meldungen dieses Aufrufs.
    object Aufrufen(string methode, params DialogResult[] antworten) {
        var offen = new Queue<DialogResult>(antworten);
        // Remembers the last answered form, so a dialog that is still closing on the next tick is
        // neither answered nor counted again.
        Form beantwortet = null;
        gezeigt = 0;
        // This timer ticks on the thread's message loop, which the modal dialog keeps running, so
        // ticks fire during Invoke.
        using (var timer = new System.Windows.Forms.Timer { Interval = 50 }) {
            timer.Tick += (s, e) => {
                foreach (Form f in Application.OpenForms) {
                    if (!f.Modal || f == beantwortet) continue;
                    beantwortet = f;
                    gezeigt++;
                    f.DialogResult = offen.Count > 0 ? offen.Dequeue() : DialogResult.Cancel;
                    return;
                }
            };
            timer.Start();
            // Invoke passes no arguments, so the named method must take no parameters.
            return Type.GetType("Setup, BauDoku-Setup")
                .GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }
    }

    [Fact]
    public void InstallierenEntpacktOhneDatenUndGibtFirewallFrei() {
        Aufrufen("Main", DialogResult.OK, DialogResult.OK, DialogResult.No, DialogResult.OK);
        Assert.Equal(4, gezeigt);
        foreach (string datei in new[] { "Start.bat", "server.ps1", "LIESMICH.txt" })
            Assert.True(File.Exists(Path.Combine(ziel, datei)), datei);
        Assert.False(Directory.Exists(Path.Combine(ziel, "daten")));
        Assert.StartsWith("BauDoku (Port 8080)\t", File.ReadAllText(regeln));
    }

    [Fact]
    public void AbbrechenInstalliertNichts() {
        // Cancelling the first dialog makes Main return 1 and leaves arbeit empty.
        Assert.Equal(1, Aufrufen("Main", DialogResult.Cancel));
        Assert.Empty(Directory.GetFileSystemEntries(arbeit));
    }

    [Fact]
    public void AktualisierenErsetztProgrammUndLaesstDaten() {
        Directory.CreateDirectory(Path.Combine(ziel, "daten"));
        File.WriteAllText(Path.Combine(ziel, "server.ps1"), "alt");
        File.WriteAllText(Path.Combine(ziel, "daten", "kunden.txt"), "meine Kunden");
        Aufrufen("Main", DialogResult.OK, DialogResult.OK, DialogResult.No, DialogResult.OK);
        Assert.Equal("meine Kunden", File.ReadAllText(Path.Combine(ziel, "daten", "kunden.txt")));
        Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "programm", "BauDoku", "server.ps1")),
                     File.ReadAllText(Path.Combine(ziel, "server.ps1")));
    }

    [Fact]
    public void FirewallRegelVorhandenOderNetshFehlt() {
        Assert.Equal(true, Aufrufen("FirewallFreigeben", DialogResult.OK));
        // The rule written by the first call is already there, so the second call returns true
        // without a dialog.
        Assert.Equal(true, Aufrufen("FirewallFreigeben"));
        Assert.Equal(0, gezeigt);

        // Without the stubs on PATH no netsh is found, and the result is false.
        Environment.SetEnvironmentVariable("PATH", ordner);
        Assert.Equal(false, Aufrufen("FirewallFreigeben", DialogResult.OK));
    }

    [Fact]
    public void TailscaleVorhandenAbgelehntAngenommen() {
        Assert.Contains("später", (string)Aufrufen("TailscaleAnbieten", DialogResult.No));
        Assert.Empty(Directory.GetFileSystemEntries(programme));

        Assert.StartsWith("• Tailscale ist installiert – Adresse für unterwegs",
            (string)Aufrufen("TailscaleAnbieten", DialogResult.Yes, DialogResult.OK, DialogResult.OK));
        Assert.Equal(3, gezeigt);
        string gestartet = Path.Combine(programme, "tailscale-ipn.exe.gestartet");
        // Polls up to 100 × 50 ms = 5 s, because the started stub writes its marker file
        // asynchronously.
        for (int i = 0; i < 100 && !File.Exists(gestartet); i++) Thread.Sleep(50);
        Assert.True(File.Exists(gestartet));

        Assert.Contains("ist installiert – BauDoku ist auch unterwegs", (string)Aufrufen("TailscaleAnbieten"));
        Assert.Equal(0, gezeigt);
    }
}
