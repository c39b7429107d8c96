/*
 * Drives the start-up paths of the app through MainForm2, a real --tray process and the settings
 * and port dialogs. The tests check that a first start asks for activation and that a tray start
 * checks the saved key with no window on screen. They also check that bad or refused keys are
 * never kept and that dashboard changes are saved at once. Tests with no HttpsListener see no
 * license server, and the dashboard test relies on that case.
 */
using System.Diagnostics;
using System.Windows.Forms;
using App.Tunnel;
using Soltadex.UsbShare;
using Xunit;

namespace SoltadexUsbShare.Tests;

public class StartTests
{
    /// <summary>
    /// Saves an activated key and a last endpoint before each test, so both the forms and the child
    /// process load them.
    /// </summary>
    private static Settings SavedKey()
    {
        Ui.FreshSettings();
        var settings = Settings.Load();
        settings.Key = "TSAFT-AB12-CD34-EF56";
        settings.Activated = true;
        settings.LastEndpoint = "203.0.113.9:40001";
        settings.Save();
        return settings;
    }

    /// <summary>
    /// Hidden controls can hold text too, so a control only counts when it is visible.
    /// </summary>
    private static bool Shows(Form form, string text) =>
        Ui.All(form).Any(c => c.Text == text && c.Visible);

    [Fact]
    public void FirstStartShowsHeaderAndActivation() => Ui.Run(() =>
    {
        Ui.FreshSettings();
        using var form = new MainForm2(false);
        form.Show();
        Assert.True(Ui.Pump(() => Shows(form, "Activate your license")));
        Assert.True(Shows(form, "Soltadex USB Share"));
        Assert.True(Shows(form, "Support (WhatsApp)"));
        // The server controls stay hidden until a key is activated.
        Assert.False(Shows(form, "Start server"));
    });

    [Fact]
    public void TrayStartChecksTheSavedKeyWithNoWindowShown()
    {
        // Started as "Start with Windows" starts it: the built program with --tray, in this home
        // (tests/run's own), holding a saved activated key.
        SavedKey();
        // Each /api/check request records how many program windows are on screen at that moment.
        // The 503 answer makes the check fail without ending the app.
        var windowsAtCheck = new List<int>();
        using var server = new HttpsListener((path, _) =>
        {
            // ShownWindows runs inside the listener callback, before the answer goes back, so the
            // count is taken while the check is still in progress.
            if (path == "/api/check") lock (windowsAtCheck) windowsAtCheck.Add(ShownWindows());
            return (503, new byte[0]);
        });
        // Starts the built program with --tray under mono, from the build output under
        // HttpsListener.Root, in the same environment and settings home as the test.
        using var app = Process.Start(new ProcessStartInfo("mono", "SoltadexUsbShare.exe --tray")
        {
            WorkingDirectory = Path.Combine(HttpsListener.Root, "src/bin/Debug/net48"),
            UseShellExecute = false
        })!;
        try
        {
            // The test waits up to 30 seconds for the first check and requires that no window was
            // shown by then.
            Assert.True(SpinWait.SpinUntil(() => { lock (windowsAtCheck) return windowsAtCheck.Count > 0; }, 30000));
            Assert.Equal(0, windowsAtCheck[0]);
        }
        finally
        {
            // The process is killed in finally, so a failed assertion does not leave the app
            // running.
            app.Kill();
        }
    }

    // The program's windows that are shown on the display, found by their title.
    private static int ShownWindows()
    {
        // The search prints one window id per line for each visible window whose title matches,
        // and the empty lines are not counted.
        using var search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"Soltadex USB Share\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        var found = search.StandardOutput.ReadToEnd();
        search.WaitForExit();
        return found.Split('\n').Count(line => line.Trim().Length > 0);
    }

    [Fact]
    public void ActivationRefusesBadKeysAndSavesOnlyAnAcceptedOne() => Ui.Run(() =>
    {
        Ui.FreshSettings();
        using var form = new MainForm2(false);
        form.Show();
        var activate = Ui.Find<Button>(form, "Activate");
        // Single fails if the activation screen has any other text box.
        var box = Ui.All(form).OfType<TextBox>().Single();
        Assert.True(Ui.Pump(() => activate.Visible));

        // An empty box and "abc" each give their own message before any request is made.
        activate.PerformClick();
        Assert.True(Ui.Pump(() => Shows(form, "Paste or type your license key first.")));
        box.Text = "abc";
        activate.PerformClick();
        Assert.True(Ui.Pump(() => Shows(form, "This key looks incomplete. It should look like TSAFT-XXXX-XXXX-XXXX.")));

        // The lower-case key goes to the server, and the server's "invalid" answer produces the
        // refusal text.
        box.Text = "tsaft-ab12-cd34-ef56";
        using (new HttpsListener((_, _) => HttpsListener.Json("{\"ok\":false,\"status\":\"invalid\"}")))
        {
            activate.PerformClick();
            Assert.True(Ui.Pump(() => Shows(form, "This license key is not valid. Please check it and try again.")));
        }
        // With the listener gone, the same refusal text must still be on screen.
        activate.PerformClick();
            Assert.True(Ui.Pump(() => Shows(form, "This license key is not valid. Please check it and try again.")));
        // Neither attempt may save the key or mark the license as activated.
        Assert.Equal("", Settings.Load().Key);
        Assert.False(Settings.Load().Activated);
    });

    [Fact]
    public void SavedKeyRefusedAtStartIsCleared() => Ui.Run(() =>
    {
        SavedKey();
        using var server = new HttpsListener((_, _) => HttpsListener.Json("{\"ok\":false,\"status\":\"invalid\"}"));
        using var form = new MainForm2(false);
        form.Show();
        Assert.True(Ui.Pump(() => Shows(form, "This license key is not valid. Please check it and try again.")));
        Assert.False(Settings.Load().Activated);
        // Exactly one request means the saved key was checked only once at start.
        Assert.Single(server.Bodies);
    });

    [Fact]
    public void DashboardKeepsPortsChoicesAndCopiesTheEndpoint() => Ui.Run(() =>
    {
        SavedKey();
        // Clears the startup entry so the "Start with Windows" checkbox begins from a known state.
        StartupRegistry.SetEnabled(false);
        // No license server answers: the saved key stays usable and the dashboard shows.
        using var form = new MainForm2(false);
        form.Show();
        // With no license server the saved key stays and the dashboard shows as not verified,
        // instead of going back to activation.
        Assert.True(Ui.Pump(() => Shows(form, "License not verified")));

        // Two clicks bring the list down to one entry. A third is refused with a message, and the
        // saved list keeps its one entry.
        var remove = Ui.Find<Button>(form, "Remove");
        remove.PerformClick();
        remove.PerformClick();
        Assert.Single(Settings.Load().PortList);
        remove.PerformClick();
        Assert.True(Shows(form, "Keep at least one port in the list."));
        Assert.Single(Settings.Load().PortList);

        // Each checkbox change is saved at once, and "Start with Windows" adds or removes the
        // startup registry entry.
        Ui.Find<CheckBox>(form, "Auto-start server").Checked = true;
        Assert.True(Settings.Load().AutoStart);
        Ui.Find<CheckBox>(form, "Start with Windows").Checked = true;
        Assert.True(StartupRegistry.IsEnabled());
        Ui.Find<CheckBox>(form, "Start with Windows").Checked = false;
        Assert.False(StartupRegistry.IsEnabled());

        // Device Manager is a Windows program: here both ways of opening it fail quietly.
        Ui.Find<Button>(form, "Device Manager").PerformClick();
        // Copies the saved LastEndpoint to the clipboard.
        Ui.Find<Button>(form, "Copy endpoint").PerformClick();
        Assert.Equal("203.0.113.9:40001", Clipboard.GetText());

        // With no server answering, starting shows the retry message. Cancel ends the retries, and
        // the status goes back to stopped.
        Ui.Find<Button>(form, "Start server").PerformClick();
        Assert.True(Ui.Pump(() => Shows(form, "No connection to the server. Retrying automatically…")));
        Ui.Find<Button>(form, "Cancel").PerformClick();
        Assert.True(Ui.Pump(() => Shows(form, "Server is stopped.")));
    });

    [Fact]
    public void SettingsComeBackAsSaved()
    {
        Ui.FreshSettings();
        var settings = Settings.Load();
        // A fresh load has a non-empty port list and Ask mode by default.
        Assert.NotEmpty(settings.PortList);
        Assert.Equal(GuardMode.Ask, settings.Security);
        settings.PortList.Add(new PortEntry { Name = "Mine", Port = 9000 });
        settings.AllowedIps.Add(new AllowedIp { Ip = "203.0.113.5", Name = "desk" });
        settings.Security = GuardMode.Open;
        settings.LocalPort = 9000;
        settings.Save();
        var again = Settings.Load();
        // A PortEntry prints as "Name (Port)".
        Assert.Equal("Mine (9000)", again.PortList.Last().ToString());
        Assert.True(again.IsAllowed("203.0.113.5"));
        Assert.Equal((GuardMode.Open, 9000), (again.Security, again.LocalPort));

        // A settings file that cannot be parsed gives the default settings instead of an
        // exception.
        File.WriteAllText(Path.Combine(Settings.Folder, "settings.json"), "{ broken");
        Assert.Equal(GuardMode.Ask, Settings.Load().Security);
    }

    /// <summary>
    /// Only digit strings from 1 to 65535 are accepted, so 0, 65536 and "80a" are refused.
    /// </summary>
    [Theory]
    [InlineData("8080", true)]
    [InlineData("65535", true)]
    [InlineData("0", false)]
    [InlineData("65536", false)]
    [InlineData("80a", false)]
    public void AddPortTakesOnlyPortNumbers(string port, bool accepted)
    {
        using var dialog = new AddPortForm();
        var boxes = Ui.All(dialog).OfType<TextBox>().ToArray();
        boxes[0].Text = " Mine ";
        boxes[1].Text = port;
        // Accept is called directly, without showing the dialog. DialogResult becomes OK only for
        // valid input, and the name is trimmed.
        dialog.Accept();
        Assert.Equal(accepted, dialog.DialogResult == DialogResult.OK);
        if (accepted) Assert.Equal(("Mine", int.Parse(port)), (dialog.PortName, dialog.PortNumber));
    }
}
