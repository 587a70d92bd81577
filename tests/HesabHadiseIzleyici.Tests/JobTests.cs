/*
 * Runs MainForm inside the test process, finds controls by walking its control tree and presses
 * buttons with PerformClick, so every handler runs just as a user's click would. A button that
 * opens a dialog blocks until the dialog closes, so Answer must be armed before such a click; its
 * timer fires inside the dialog's loop and acts on the first window that is not a MainForm. Scan
 * points Mono's event log at a temporary directory that Seed fills through the stubs/security-log
 * script, then pumps messages until the read finishes. The screenshot check starts the assembly as
 * a separate mono process with --shot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ObleRio.HesabHadiseIzleyici;
using Xunit;

/// <summary>
/// Drives the real MainForm as a user does: clicks its buttons, pumps messages and answers its dialogs from a timer.
/// </summary>
public class JobTests
{
    [Fact]
    public void StartShowsTheWindowAndShotSavesIt()
    {
        using (var f = Open())
        {
            Assert.Equal("Hesab Hadisə İzləyici", f.Text);
            Assert.Equal(new[] { "Vaxt", "Hadisə", "Hesab / üzv", "Kim etdi", "ID", "Ciddilik" }, Grid(f).Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
            Assert.StartsWith("\"Jurnalı oxu\" Security jurnalını real oxuyur", f.Status);
            string png = Path.Combine(NewDir(), "shot.png");
            // A separate process is needed because Ky.Run only takes the --shot path from its own
            // command line; SaveShot closes the window itself, so the process exits without help,
            // within the 60-second wait.
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --shot \"" + png + "\"") { UseShellExecute = false });
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
            using (var img = new Bitmap(png))
            {
                // SaveShot copies only the client rectangle, so the picture matches the client
                // size of this fresh window.
                Assert.Equal(f.ClientSize, img.Size);
                // The sample data that PrepareShot loads puts red "Yüksək" text on the picture.
                Assert.Contains(Enumerable.Range(0, img.Width * img.Height / 4), i => img.GetPixel(i * 4 % img.Width, i * 4 / img.Width).ToArgb() == ObleRio.Ky.Red.ToArgb());
            }
        }
    }

    [Fact]
    public void ReadShowsMatchingEventsOfTheWindowNewestFirst()
    {
        string dir = NewDir();
        // The expected IDs leave out this 40-day-old 4726 and the 4624 seeded below, so the test
        // checks both the time window and which events count.
        Seed(dir, "4726", "40 days ago", "old", "CONTOSO", "S-1-5-21-1-1002", "S-1-5-21-1-500", "dadmin", "CONTOSO", "0x3e7");
        Seed(dir, "4720", "3 days ago", "ksmith", "CONTOSO", "S-1-5-21-1-1001", "S-1-5-21-1-500", "dadmin", "CONTOSO", "0x3e7");
        Seed(dir, "4738", "2 days ago", "-", "ksmith", "CONTOSO", "S-1-5-21-1-1001", "S-1-5-21-1-500", "dadmin", "CONTOSO", "0x3e7");
        Seed(dir, "4732", "1 day ago", "-", "S-1-5-21-1-1001", "Administrators", "Builtin", "S-1-5-32-544", "S-1-5-21-1-500", "dadmin", "CONTOSO", "0x3e7");
        Seed(dir, "4624", "1 hour ago", "S-1-5-18", "SYSTEM", "NT AUTHORITY", "0x3e7", "S-1-5-21-1-1001", "ksmith");
        using (var f = Scan(dir))
        {
            var rows = Rows(f);
            // Column 4 holds the ID. The 1-day-old 4732 comes before the 3-day-old 4720, which
            // gives the newest-first order.
            Assert.Equal(new[] { "4732", "4738", "4720" }, rows.Select(r => r[4]));
            Assert.Equal(new[] { "Lokal qrupa əlavə edildi", "Hesab dəyişdirildi", "Hesab yaradıldı" }, rows.Select(r => r[1]));
            Assert.Equal(new[] { "Yüksək", "Aşağı", "Yüksək" }, rows.Select(r => r[5]));
            Assert.Equal(new[] { "Administrators|dadmin", "ksmith|dadmin", "ksmith|dadmin" }, rows.Select(r => r[2] + "|" + r[3]));
            Assert.Equal("3 hadisə · 2 yüksək ciddilik · 1 yaratma · 0 silmə", Summary(f));
            Assert.StartsWith("3 hadisə · son 30 gün · ", f.Status);
        }
    }

    [Fact]
    public void ReadFallsBackToTheSample()
    {
        string empty = NewDir();
        // A Security directory that exists but holds no entries reads as an empty log, which takes
        // the status-line fallback and shows no dialog.
        Directory.CreateDirectory(Path.Combine(empty, "Security"));
        using (var f = Scan(empty))
        {
            Assert.Equal(6, Rows(f).Count);
            Assert.Equal("Hesab hadisəsi tapılmadı və ya jurnal oxunmadı — nümunə göstərilir.", f.Status);
        }
        string shown = null;
        Answer(d => { shown = MessageText(d); d.Close(); });
        // With no Security directory the read fails, so the fallback shows an error box whose text
        // ends with the exception message; Answer was armed first because that box blocks the
        // click.
        using (var f = Scan(NewDir()))
        {
            Assert.Equal(6, Rows(f).Count);
            Assert.StartsWith("Security jurnalı oxunmadı (admin lazımdır) — nümunə göstərilir\n\n", shown);
            Assert.Contains("does not exist", shown);
        }
    }

    [Fact]
    public void SampleShowsSixRowsAndTheSummary()
    {
        using (var f = Open())
        {
            Click(f, "Nümunə");
            Assert.Equal(6, Rows(f).Count);
            Assert.Equal("6 hadisə · 3 yüksək ciddilik · 1 yaratma · 1 silmə", Summary(f));
            Assert.StartsWith("Nümunə: şübhəli ssenari", f.Status);
        }
    }

    [Fact]
    public void CsvSavesTheRowsOrAsksForDataFirst()
    {
        using (var f = Open())
        {
            string start = f.Status, shown = null;
            // Answer is armed before the click because the message box would block the button
            // handler until it closes.
            Answer(d => { shown = MessageText(d); d.Close(); });
            Click(f, "CSV");
            Assert.Equal("Əvvəlcə jurnalı oxuyun və ya nümunə yükləyin.", shown);
            Assert.Equal(start, f.Status);

            string file = Path.Combine(NewDir(), "out.csv");
            Click(f, "Nümunə");
            Answer(d => {
                // The file-name box is found by the default name it offers, and the path is typed
                // there before Save is pressed.
                All(d).OfType<ComboBox>().Single(c => c.Text.StartsWith("hesab_hadiseler_")).Text = file;
                All(d).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            });
            Click(f, "CSV");
            Assert.Equal("Saxlanıldı: " + file, f.Status);
            // These three bytes are the UTF-8 byte order mark, written before the header.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(file).Take(3));
            string[] lines = File.ReadAllLines(file, Encoding.UTF8);
            // One header line and the six sample rows.
            Assert.Equal(7, lines.Length);
            Assert.Equal("Vaxt;Hadisə;Hesab / üzv;Kim etdi;ID;Ciddilik", lines[0]);
            // Each field is quoted and fields are separated by semicolons. Sample times are
            // relative to today, so the expected text is built from DateTime.Today.
            Assert.Equal("\"" + DateTime.Today.ToString("dd.MM.yyyy") + " 09:14\";\"Hesab aktivləşdirildi\";\"backdoor_svc\";\"SRV-1C\\1cadmin\";\"4722\";\"Orta\"", lines[1]);
            Assert.StartsWith("\"" + DateTime.Today.AddDays(-8).ToString("dd.MM.yyyy") + " 10:00\";\"Hesab deaktiv edildi\";\"staj\"", lines[6]);
        }
    }

    [Fact]
    public void AboutShowsTheAboutText()
    {
        using (var f = Open())
        {
            string shown = null;
            Answer(d => { shown = MessageText(d); d.Close(); });
            Click(f, "Haqqında");
            Assert.StartsWith("Windows Təhlükəsizlik (Security) jurnalından hesab idarəetmə hadisələrini göstərir", shown);
        }
    }

    private static MainForm Open()
    {
        // Installing this context on the test thread makes async continuations from the form's
        // handlers post back to this thread's message queue, which Scan pumps.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var f = new MainForm();
        f.Show();
        return f;
    }

    /// <summary>
    /// Opens the window with the Security log in dir, clicks "Jurnalı oxu" and pumps messages until the read ends.
    /// </summary>
    private static MainForm Scan(string dir)
    {
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
        var f = Open();
        Click(f, "📖  Jurnalı oxu");
        // Polls every 10 ms for up to 30 s and stops as soon as the status leaves the reading
        // text. On timeout it returns anyway, and the caller's asserts fail.
        for (var end = DateTime.Now.AddSeconds(30); f.Status == "Security jurnalı oxunur..." && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        return f;
    }

    /// <summary>
    /// Hands the next dialog that opens to act, from a timer that runs inside the dialog's own loop.
    /// </summary>
    private static void Answer(Action<Form> act)
    {
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (s, e) => {
            // Any open window other than MainForm counts, so message boxes and the save dialog are
            // both caught here.
            Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => !(x is MainForm));
            // Stopping first makes act run only once, even if act blocks or opens another window.
            if (d != null) { t.Stop(); act(d); }
        };
        t.Start();
    }

    /// <summary>
    /// Reads the non-public msgbox_text field of the message box form through reflection.
    /// </summary>
    private static string MessageText(Form box) => (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);

    /// <summary>
    /// Depth-first: each control comes before its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    /// <summary>
    /// Single throws unless exactly one button in the tree has this text.
    /// </summary>
    private static void Click(Form f, string text) => All(f).OfType<Button>().Single(b => b.Text == text).PerformClick();

    private static DataGridView Grid(Form f) => All(f).OfType<DataGridView>().Single();

    private static List<string[]> Rows(Form f) => Grid(f).Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()).ToList();

    /// <summary>
    /// The summary is taken as the last label in the form's only FlowLayoutPanel.
    /// </summary>
    private static string Summary(Form f) => All(f).OfType<FlowLayoutPanel>().Single().Controls.OfType<Label>().Last().Text;

    /// <summary>
    /// A new GUID-named directory under the temp path, so tests never share a log.
    /// </summary>
    private static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Writes one Security-log entry through stubs/security-log.
    /// </summary>
    private static void Seed(string dir, string id, string when, params string[] strings)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "security-log"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        // Each argument is wrapped in double quotes, so Seed(dir, "4720", "3 days ago", "ksmith",
        // …) passes "3 days ago" to the script as one argument.
        string args = string.Join(" ", new[] { Path.Combine(root, "stubs", "security-log"), dir, id, when }.Concat(strings).Select(a => "\"" + a + "\""));
        // The script must exit with 0, or the test fails before the form reads anything.
        using (var p = Process.Start(new ProcessStartInfo("bash", args) { UseShellExecute = false })) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
    }
}
