/*
 * Reads account-management entries from the Windows Security event log on a background task, maps
 * each to a description and severity through KnownEvents, and shows them in a grid with a summary
 * line and CSV export. Scan runs Read off the UI thread and stores its list in _items, then Render
 * rebuilds the grid from it. When reading yields nothing or throws, LoadDemo replaces _items with
 * fixed sample rows. _items is the shared state that the cell formatter, Render, the summary and
 * ExportCsv all read, so it must be replaced before Render or the export runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObleRio.HesabHadiseIzleyici
{
    public class MainForm : KyForm
    {
        /// <summary>
        /// These headers serve both the grid and the CSV header row. Their order must match the
        /// value order in Render and ExportCsv. The formatter's column index 5 relies on severity
        /// coming last.
        /// </summary>
        private static readonly string[] Cols = { "Vaxt", "Hadisə", "Hesab / üzv", "Kim etdi", "ID", "Ciddilik" };
        private const string AboutText =
@"Windows Təhlükəsizlik (Security) jurnalından hesab idarəetmə hadisələrini göstərir: hesab yaradılması (4720), silinməsi (4726), aktiv/deaktiv edilməsi (4722/4725), parol sıfırlama (4724), qrupa əlavə/çıxarılma (4728/4732/4756/4729/4733).

Kimin nə vaxt hansı hesabı yaratdığını/dəyişdiyini izləmək üçün. Təzə admin hesabı yaradılması və ya administrators qrupuna əlavə şübhəli ola bilər. Security jurnalı üçün admin tələb olunur; oxuna bilməsə nümunə göstərilir.";

        // event id -> (az, severity)
        private static readonly Dictionary<long, Meta> KnownEvents = new Dictionary<long, Meta>
        {
            {4720, new Meta("Hesab yaradıldı","Yüksək")},
            {4726, new Meta("Hesab silindi","Yüksək")},
            {4722, new Meta("Hesab aktivləşdirildi","Orta")},
            {4725, new Meta("Hesab deaktiv edildi","Orta")},
            {4724, new Meta("Parol sıfırlandı (admin)","Orta")},
            {4723, new Meta("Parol dəyişdirildi","Aşağı")},
            {4738, new Meta("Hesab dəyişdirildi","Aşağı")},
            {4728, new Meta("Qlobal qrupa əlavə edildi","Yüksək")},
            {4732, new Meta("Lokal qrupa əlavə edildi","Yüksək")},
            {4756, new Meta("Universal qrupa əlavə edildi","Yüksək")},
            {4729, new Meta("Qlobal qrupdan çıxarıldı","Orta")},
            {4733, new Meta("Lokal qrupdan çıxarıldı","Orta")},
            {4767, new Meta("Hesab kiliddən açıldı","Orta")},
        };

        /// <summary>
        /// Look-back window in days, from 1 to 180. Scan copies it on the UI thread before the
        /// background read starts.
        /// </summary>
        private readonly NumericUpDown _days = new NumericUpDown { Minimum = 1, Maximum = 180, Value = 30, Width = 65, Margin = new Padding(0, 7, 8, 0) };
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _summary = new Label { AutoSize = true, ForeColor = Ky.Dark, Margin = new Padding(12, 10, 0, 0) };
        /// <summary>
        /// The current result set. Scan or LoadDemo replace it as a whole, and it is never edited
        /// in place.
        /// </summary>
        private List<AcctEvent> _items = new List<AcctEvent>();

        public MainForm() : base("Hesab Hadisə İzləyici", "Hesab yaratma, silmə, qrup dəyişikliyi hadisələri", AboutText)
        {
            var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, Padding = new Padding(0, 4, 0, 4) };
            tools.Controls.Add(new Label { Text = "Son", AutoSize = true, ForeColor = Ky.Gray, Margin = new Padding(0, 10, 4, 0) });
            tools.Controls.Add(_days);
            tools.Controls.Add(new Label { Text = "gün", AutoSize = true, ForeColor = Ky.Gray, Margin = new Padding(0, 10, 8, 0) });
            tools.Controls.Add(Ky.Btn("📖  Jurnalı oxu", true, async (s, e) => await Scan()));
            tools.Controls.Add(Ky.Btn("Nümunə", false, (s, e) => LoadDemo()));
            tools.Controls.Add(Ky.Btn("CSV", false, (s, e) => ExportCsv()));
            tools.Controls.Add(_summary);

            Ky.StyleGrid(_grid);
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.MultiSelect = false;
            foreach (string c in Cols) _grid.Columns.Add(c, c);
            // Widths are applied by index, so this array follows the order of Cols. Column 2 is
            // then switched to take up the remaining width.
            int[] w = { 150, 260, 220, 190, 60, 110 };
            for (int i = 0; i < w.Length; i++) _grid.Columns[i].Width = w[i];
            _grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _grid.CellFormatting += (s, e) => {
                if (e.RowIndex >= _items.Count) return;
                if (e.ColumnIndex == 5)
                {
                    string sv = e.Value as string;
                    // Severity is matched by exact string: "Yüksək" is red and "Orta" is amber.
                    // Anything else, including "Aşağı" or a null value, is green.
                    e.CellStyle.ForeColor = sv == "Yüksək" ? Ky.Red
                        : sv == "Orta" ? Color.FromArgb(180, 107, 0) : Ky.Green;
                    e.CellStyle.Font = Ky.UiBold;
                }
            };

            Body.Controls.Add(_grid);        // Fill
            Body.Controls.Add(tools);        // Top
            Status = "\"Jurnalı oxu\" Security jurnalını real oxuyur (admin lazımdır). Sınaq üçün \"Nümunə\".";
        }

        private async Task Scan()
        {
            Cursor = Cursors.WaitCursor;
            Status = "Security jurnalı oxunur...";
            // The day count goes into a local before Task.Run, so the background read never
            // touches the NumericUpDown.
            int days = (int)_days.Value;
            try
            {
                // Awaiting resumes on the UI thread, so _items, Render and Status are all updated
                // there. An exception from Read lands in the catch below, which falls back to
                // sample data.
                _items = await Task.Run(() => Read(days));
                // An empty result and an unreadable log look the same here, so both show sample
                // rows. Status is set after LoadDemo so that it overrides the one LoadDemo writes.
                if (_items.Count == 0) { LoadDemo(); Status = "Hesab hadisəsi tapılmadı və ya jurnal oxunmadı — nümunə göstərilir."; return; }
                Render();
                Status = string.Format("{0} hadisə · son {1} gün · {2:dd.MM.yyyy HH:mm}", _items.Count, days, DateTime.Now);
            }
            catch (Exception ex) { LoadDemo(); Ky.Error(this, ex, "Security jurnalı oxunmadı (admin lazımdır) — nümunə göstərilir"); }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// This returns the matching events of the last <paramref name="days"/> days, newest first, with no UI access.
        /// It throws if the Security log cannot be opened.
        /// </summary>
        private static List<AcctEvent> Read(int days)
        {
            var list = new List<AcctEvent>();
            DateTime since = DateTime.Now.AddDays(-days);
            using (var log = new EventLog("Security"))
            {
                EventLogEntryCollection coll = log.Entries;
                int total = coll.Count;
                int read = 0;
                const int maxRead = 80000;
                // Entries are walked from the highest index down, taking higher indexes as newer.
                // The loop stops at the first entry older than since, or after maxRead entries. On
                // a busy log this cap can cut the window short of the requested days.
                for (int i = total - 1; i >= 0 && read < maxRead; i--)
                {
                    EventLogEntry e;
                    // An entry whose fetch throws is skipped and does not count toward maxRead.
                    try { e = coll[i]; } catch { continue; }
                    read++;
                    if (e.TimeGenerated < since) break;
                    // Only the low 16 bits are kept, so an InstanceId with bits set above them
                    // still matches the plain IDs in KnownEvents. For example, 4720 stays 4720.
                    long id = e.InstanceId & 0xFFFF;
                    Meta meta;
                    if (!KnownEvents.TryGetValue(id, out meta)) continue;
                    // A null array becomes empty, so every length check below yields an empty
                    // string instead of failing.
                    string[] r = e.ReplacementStrings ?? new string[0];
                    string account, by;
                    if (id == 4728 || id == 4729 || id == 4732 || id == 4733 || id == 4756)
                    {
                        string member = r.Length > 0 ? r[0] : "";
                        string group = r.Length > 2 ? r[2] : "";
                        // A missing or "-" member leaves only the arrow and the group. For
                        // example, member "-" and group "Administrators" give " → Administrators".
                        account = (string.IsNullOrEmpty(member) || member == "-" ? "" : Short(member)) + " → " + group;
                        by = r.Length > 6 ? r[6] : (r.Length > 5 ? r[5] : "");
                    }
                    else
                    {
                        // The account is r[0] and the actor r[4]; 4738 puts a Dummy field first.
                        int a = id == 4738 ? 1 : 0;
                        account = r.Length > a ? r[a] : "";
                        by = r.Length > a + 4 ? r[a + 4] : "";
                    }
                    // Trim strips spaces and arrows at both ends. It turns " → Administrators"
                    // into "Administrators" and also drops a trailing " → " when the group is
                    // empty.
                    list.Add(new AcctEvent { Time = e.TimeGenerated, Id = id, EventAz = meta.Az, Account = account.Trim(' ', '→'), By = by, Severity = meta.Sev });
                }
            }
            return list;
        }

        // DOMAIN\user -> user; SID olduğu kimi qalır
        private static string Short(string sidOrName)
        {
            if (sidOrName.StartsWith("S-1-")) return sidOrName;
            // Splitting happens at the first backslash only, so "A\B\C" yields "B\C". The "S-1-"
            // check is case-sensitive.
            if (sidOrName.Contains("\\")) return sidOrName.Substring(sidOrName.IndexOf('\\') + 1);
            return sidOrName;
        }

        private void Render()
        {
            _grid.Rows.Clear();
            // Rows are sorted newest first only at display time, so _items may be in any order.
            // The list from LoadDemo, for example, is not sorted.
            foreach (var x in _items.OrderByDescending(x => x.Time))
                _grid.Rows.Add(x.Time.ToString("dd.MM.yyyy HH:mm"), x.EventAz, x.Account, x.By, x.Id, x.Severity);
            // The count compares against the exact severity strings used in KnownEvents, so renaming
            // a severity there changes this count.
            int high = _items.Count(x => x.Severity == "Yüksək");
            // Creations and deletions are counted by IDs 4720 and 4726 only. A nonzero high count
            // turns the summary red.
            _summary.Text = string.Format("{0} hadisə · {1} yüksək ciddilik · {2} yaratma · {3} silmə",
                _items.Count, high, _items.Count(x => x.Id == 4720), _items.Count(x => x.Id == 4726));
            _summary.ForeColor = high > 0 ? Ky.Red : Ky.Dark;
        }

        private void LoadDemo()
        {
            DateTime day = DateTime.Today.AddHours(9);
            // The sample rows carry their own descriptions and severities instead of reading
            // KnownEvents, so the two must be kept in step by hand. Times are relative to today,
            // so the data always looks recent.
            _items = new List<AcctEvent>
            {
                new AcctEvent { Time = day.AddMinutes(12),  Id = 4720, EventAz = "Hesab yaradıldı",          Account = "backdoor_svc",  By = @"SRV-1C\1cadmin", Severity = "Yüksək" },
                new AcctEvent { Time = day.AddMinutes(13),  Id = 4732, EventAz = "Lokal qrupa əlavə edildi", Account = "backdoor_svc → Administrators", By = @"SRV-1C\1cadmin", Severity = "Yüksək" }, // şübhəli
                new AcctEvent { Time = day.AddMinutes(14),  Id = 4722, EventAz = "Hesab aktivləşdirildi",    Account = "backdoor_svc",  By = @"SRV-1C\1cadmin", Severity = "Orta" },
                new AcctEvent { Time = DateTime.Today.AddDays(-2).AddHours(16), Id = 4724, EventAz = "Parol sıfırlandı (admin)", Account = "muhasib",         By = @"SRV-1C\Administrator", Severity = "Orta" },
                new AcctEvent { Time = DateTime.Today.AddDays(-5).AddHours(11), Id = 4726, EventAz = "Hesab silindi",            Account = "kohne_user",        By = @"SRV-1C\Administrator", Severity = "Yüksək" },
                new AcctEvent { Time = DateTime.Today.AddDays(-8).AddHours(10), Id = 4725, EventAz = "Hesab deaktiv edildi",     Account = "staj",              By = @"SRV-1C\Administrator", Severity = "Orta" },
            };
            Render();
            Status = "Nümunə: şübhəli ssenari — gecə yaradılıb admin qrupuna əlavə edilən backdoor_svc hesabı. Real baxış üçün \"Jurnalı oxu\".";
        }

        private void ExportCsv()
        {
            // When nothing is loaded, the export only shows a message.
            if (_items.Count == 0) { Ky.Info(this, "Əvvəlcə jurnalı oxuyun və ya nümunə yükləyin."); return; }
            using (var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "hesab_hadiseler_" + DateTime.Now.ToString("yyyyMMdd") + ".csv" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Fields are separated by semicolons and lines end in CRLF. Every field is quoted,
                // inner quotes are doubled and null becomes empty, so a"b is written as "a""b".
                var sb = new StringBuilder(string.Join(";", Cols) + "\r\n");
                foreach (var x in _items.OrderByDescending(x => x.Time))
                    sb.Append(string.Join(";", new[] { x.Time.ToString("dd.MM.yyyy HH:mm"), x.EventAz, x.Account, x.By, x.Id.ToString(), x.Severity }.Select(c => "\"" + (c ?? "").Replace("\"", "\"\"") + "\""))).Append("\r\n");
                // UTF8Encoding(true) writes a byte-order mark ahead of the text, which contains
                // non-ASCII Azerbaijani letters.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                Status = "Saxlanıldı: " + dlg.FileName;
            }
        }

        /// <summary>
        /// When the base form calls this override, it loads the sample rows.
        /// </summary>
        protected override void PrepareShot() { LoadDemo(); }

        /// <summary>
        /// Pairs a description with a severity label. The formatter and Render compare the severity
        /// labels literally.
        /// </summary>
        private class Meta
        {
            public string Az, Sev;
            public Meta(string a, string s) { Az = a; Sev = s; }
        }
    }
}
