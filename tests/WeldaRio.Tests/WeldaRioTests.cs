/*
 * Runs the started program end to end through Portal: each test builds a plant p whose devices,
 * apartments and concentrator 9000+p carry p in their IDs, so tests stay on their own rows. It
 * then writes yesterday's concentrator day file, posts as that concentrator and checks the rows,
 * the log, the mailbox or the node server processes.
 */
using System.Diagnostics;
using System.Text;
using Xunit;
using static WeldaRio.Tests.Portal;

namespace WeldaRio.Tests;

public class WeldaRioTests
{
    const string Key = "000102030405060708090A0B0C0D0E0F";
    static string D(DateTime d) => d.ToString("yyyy-MM-dd");

    static string Log()
    {
        // FileShare.ReadWrite lets the open succeed while another process still has the log open
        // for writing.
        using var s = new FileStream(Path.Combine(AppData, "WeldaRio.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(s).ReadToEnd();
    }

    /// <summary>
    /// The HTML body of each mail in the mailbox to an address of the domain, by address.
    /// </summary>
    static Dictionary<string, string> Mails(string domain, bool delete = false)
    {
        var mails = new Dictionary<string, string>();
        // The recipient comes from the X-RcptTo header and the body is everything after the first
        // blank line, base64-decoded as UTF-8; a later mail to the same address replaces the
        // earlier one.
        foreach (var file in Directory.GetFiles(Path.Combine(AppData, "Mailbox", "new")))
        {
            var text = File.ReadAllText(file).Replace("\r", "");
            var to = text.Split('\n').First(l => l.StartsWith("X-RcptTo: "))[10..];
            if (!to.EndsWith("@" + domain)) continue;
            // With delete, a test clears its domain's old mails before uploading.
            if (delete) File.Delete(file);
            else mails[to] = Encoding.UTF8.GetString(Convert.FromBase64String(text[(text.IndexOf("\n\n") + 2)..].Replace("\n", "")));
        }
        return mails;
    }

    static string NodeServers()
    {
        // pgrep -f matches whole command lines and prints one id per line: empty with no server, a
        // single number with exactly one.
        var pgrep = Process.Start(new ProcessStartInfo("pgrep", "-f /N1000RG_Server/N1000RG_Server.exe") { RedirectStandardOutput = true })!;
        var pids = pgrep.StandardOutput.ReadToEnd().Trim();
        pgrep.WaitForExit();
        return pids;
    }

    [Fact]
    public async Task HelloAnswersWithTheCountOfConcentratorPosts()
    {
        const string hello = "Hello World my first web api: from PortalSE\n";
        var before = await Get("WelmeMex");
        Assert.StartsWith(hello, before);
        // Concentrator 1 belongs to no plant, yet its post must raise the count after the greeting
        // by one, e.g. 41 to 42.
        await Post(1);
        Assert.Equal(hello + (int.Parse(before[hello.Length..]) + 1), await Get("WelmeMex"));
    }

    [Fact]
    public async Task UploadStoresReadingsAndConsumption()
    {
        Plant(1, Key);
        Sql(@"INSERT INTO t_heaters VALUES (101, 10101, 9001, 11, 'Kitchen'), (102, 10102, 9001, 12, 'Bath');
              INSERT INTO t_counters VALUES (103, 10103, 11, 'Hall'), (104, 10104, 12, 'Hall');");
        // DIF 42 sets storage 1; 8201 adds a DIFE whose 01, shifted one bit left, makes storage 2.
        var plainHca = Tel(10101, 8, 1, null, "026E" + Le(120, 2), "426C" + G(Y.AddDays(-40)), "426E" + Le(50, 2), "82016C" + G(Y.AddDays(-1)), "82016E" + Le(110, 2));
        var aesHca = Tel(10102, 8, 1, Key, "026E" + Le(300, 2), "82016C" + G(Y.AddDays(-1)), "82016E" + Le(280, 2));
        var heat = Tel(10103, 4, 1, null, "0403" + Le(123456, 4), "841003" + Le(2345, 4), "4403" + Le(100000, 4), "426C" + G(Y.AddDays(-40)));
        var water = Tel(10104, 7, 3, null, "0413" + Le(12345, 4), "4413" + Le(10000, 4), "426C" + G(Y.AddDays(-1)));

        // Heater consumption is yesterday's value minus the telegram's day-before value: 120 - 110
        // = 10, and 300 - 280 = 20 for 102, readable only with the plant's key.
        Assert.Equal("[201]\r\n", await Upload(1, ("1.1.11", 101, 10101, plainHca), ("1.1.12", 102, 10102, aesHca), ("1.2.9", 103, 10103, heat), ("1.2.9", 104, 10104, water)));

        // the set-day value (storage 1) is not stored; the day before comes from the telegram
        Assert.Equal(new[] { $"101|{D(Y.AddDays(-1))}|110|null", $"101|{D(Y)}|120|10", $"102|{D(Y.AddDays(-1))}|280|null", $"102|{D(Y)}|300|20" },
            Rows("SELECT DeviceID, ReadingDate, ReadingValue, Consumption FROM t_HcaReadings WHERE DeviceID / 100 = 1 ORDER BY 1, 2"));
        // VIF 13 scales 12345 by 10^(0x13-0x16) to 12.345, dated yesterday because the water
        // meter's version is 3; storage 1's 10000 gives 10 on its type G date.
        Assert.Equal(new[] { $"103|3|{D(Y.AddDays(-40))}|100", $"103|3|{D(Y)}|123", $"104|1|{D(Y.AddDays(-1))}|10", $"104|1|{D(Y)}|12.345" },
            Rows("SELECT DeviceID, Typology, ReadingDate, ReadingValue FROM t_CounterReadings WHERE DeviceID / 100 = 1 ORDER BY 1, 3"));
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // When yesterday lies in the previous month, the MONTHLY period starting on the 1st holds
        // nothing yet, so both columns are null.
        string month(int consumption) => Y >= first ? $"{consumption}|15" : "null|null";
        Assert.Equal(new[]
        {
            $"11|DAILY|{D(Y)}|{D(Y)}|10|15", $"11|MONTHLY|{D(first)}|{D(DateTime.Today)}|{month(10)}", $"11|WEEKLY|{D(Y.AddDays(-6))}|{D(Y)}|10|15",
            $"12|DAILY|{D(Y)}|{D(Y)}|20|15", $"12|MONTHLY|{D(first)}|{D(DateTime.Today)}|{month(20)}", $"12|WEEKLY|{D(Y.AddDays(-6))}|{D(Y)}|20|15",
        }, Rows($"SELECT * FROM t_ApartmentConsumption WHERE ApartmentID / 10 = 1 AND (Period <> 'DAILY' OR FirstDay = '{D(Y)}') ORDER BY 1, 2"));
        Assert.Equal(7, Rows("SELECT * FROM t_ApartmentConsumption WHERE ApartmentID = 11 AND Period = 'DAILY'").Count);
    }

    [Fact]
    public async Task BlockedPlantAndUnknownConcentratorStoreNothing()
    {
        Plant(2, blocked: true);
        Sql("INSERT INTO t_heaters VALUES (201, 20201, 9002, 21, 'Kitchen')");
        // A blocked plant still gets [201], but nothing of it may be stored.
        Assert.Equal("[201]\r\n", await Upload(2, ("1.1.11", 201, 20201, Tel(20201, 8, 1, null, "026E" + Le(120, 2)))));

        const string unknown = "Il concentratore: 9099, appartiene ad un impianto NON pubblicato sul portale Web";
        // Split gives one piece more than the occurrences, so the log must gain exactly one line
        // about 9099, which no plant owns.
        int logged = Log().Split(unknown).Length;
        Assert.Equal("[201]\r\n", await Upload(99, ("1.1.11", 9901, 990101, Tel(990101, 8, 1, null, "026E" + Le(120, 2)))));
        Assert.Equal(logged + 1, Log().Split(unknown).Length);

        Assert.Empty(Rows("SELECT * FROM t_HcaReadings WHERE DeviceID IN (201, 9901)"));
        Assert.Empty(Rows("SELECT * FROM t_ApartmentConsumption WHERE ApartmentID / 10 = 2"));
    }

    [Fact]
    public async Task ReadingsCountCountsYesterdaysAllocatorReadingsOfTheConcentrator()
    {
        Plant(3);
        Plant(4);
        // For 9003 only 301 and 302 on yesterday count; 302's older row and 401 on concentrator
        // 9004 do not.
        Sql($@"INSERT INTO t_heaters VALUES (301, 30301, 9003, 31, 'K'), (302, 30302, 9003, 32, 'K'), (401, 40401, 9004, 41, 'K');
               INSERT INTO t_HcaReadings (DeviceID, DeviceSN, ReadingDate, ReadingValue) VALUES
               (301, 30301, '{D(Y)}', 1), (302, 30302, '{D(Y)}', 1), (302, 30302, '{D(Y.AddDays(-1))}', 1), (401, 40401, '{D(Y)}', 1)");
        // the program runs in the Italian culture (start.sh), whose dates are day-first
        Assert.Equal("Readings:  2", await Get("InfoReadings?sn=9003"));
        Assert.Equal("Readings:  0", await Get("InfoReadings?sn="));
    }

    [Fact]
    public async Task PreviousValueComesFromTheDatabaseOrIsZeroOnTheResetDay()
    {
        Plant(5);
        Sql($@"INSERT INTO t_heaters VALUES (501, 50501, 9005, 51, 'K');
               INSERT INTO t_HcaReadings (DeviceID, DeviceSN, ReadingDate, ReadingValue) VALUES (501, 50501, '{D(Y.AddDays(-5))}', 70), (501, 50501, '{D(Y.AddDays(-3))}', 90)");
        await Upload(5, ("1.1.11", 501, 50501, Tel(50501, 8, 1, null, "026E" + Le(100, 2))));
        // Without a day-before value in the telegram, the latest earlier stored reading is used:
        // 100 - 90 = 10, not 100 - 70.
        Assert.Equal(new[] { "100|10" }, Rows($"SELECT ReadingValue, Consumption FROM t_HcaReadings WHERE DeviceID = 501 AND ReadingDate = '{D(Y)}'"));

        // The reset date has yesterday's day and month, so the previous value is 0 and consumption
        // is 5 - 0 = 5, not 5 - 400.
        Plant(6, reset: Y.AddYears(-3));
        Sql("INSERT INTO t_heaters VALUES (601, 60601, 9006, 61, 'K')");
        await Upload(6, ("1.1.11", 601, 60601, Tel(60601, 8, 1, null, "026E" + Le(5, 2), "82016C" + G(Y.AddDays(-1)), "82016E" + Le(400, 2))));
        Assert.Equal(new[] { "5|5" }, Rows($"SELECT ReadingValue, Consumption FROM t_HcaReadings WHERE DeviceID = 601 AND ReadingDate = '{D(Y)}'"));
    }

    [Fact]
    public async Task FailuresAreMailedToEachAdministratorOfThePlant()
    {
        // Plant 7 has mail and flags, 8 flags without mail, 9 mail without flags; only plant 7 may
        // send mail.
        foreach (var (p, notify, flags) in new[] { (7, true, true), (8, false, true), (9, true, false) })
        {
            Plant(p, mail: notify);
            // Only the users with 0 and 1 in the last two columns must get mail.
            Sql($@"INSERT INTO t_heaters VALUES ({p}01, {p * 10101}, {9000 + p}, {p}1, 'Kitchen'); INSERT INTO t_counters VALUES ({p}02, {p * 10202}, {p}2, 'Hall');
                   INSERT INTO t_utenti VALUES ({p}01, 'admin1@p{p}.example', 'Anna', 'Neri', {p}, 0, 1), ({p}02, 'admin2@p{p}.example', 'Luca', 'Blu', {p}, 0, 1),
                   ({p}03, 'gone@p{p}.example', 'Ex', 'Admin', {p}, 1, 1), ({p}04, 'user@p{p}.example', 'Un', 'User', {p}, 0, 2)");
            Mails($"p{p}.example", delete: true);
            // 02FD17 is a 2-byte record under extension VIF 17 holding the error flags; 046D adds
            // a type F time.
            string error(int code) => flags ? "02FD17" + Le(code, 2) : "";
            var hca = Tel(p * 10101, 8, 1, null, "026E" + Le(120, 2), "426C" + G(Y.AddDays(-40)), "426E" + Le(50, 2), error(0x11), "046D" + F(Y.AddHours(8)));
            var counter = Tel(p * 10202, 7, 3, null, "0413" + Le(12345, 4), error(0x24), "046D" + F(Y.AddHours(9)));
            Assert.Equal("[201]\r\n", await Upload(p, ("1.1.11", p * 100 + 1, p * 10101, hca), ("1.2.9", p * 100 + 2, p * 10202, counter)));
        }

        var mails = Mails("p7.example");
        Assert.Equal(new[] { "admin1@p7.example", "admin2@p7.example" }, mails.Keys.Order());
        foreach (var body in mails.Values)
        {
            // Serials are 7*10101 = 70707 and 7*10202 = 71414; codes 0x11 and 0x24 appear as 11
            // and 24.
            Assert.Contains("<td align=\"center\">A71</td><td align=\"center\">Rossi</td><td align=\"center\">Kitchen</td><td align=\"center\">70707</td><td align=\"center\">11</td>", body);
            Assert.Contains("<td align=\"center\">A72</td><td align=\"center\">Bianchi</td><td align=\"center\">Hall</td><td align=\"center\">71414</td><td align=\"center\">24</td>", body);
        }
        Assert.Empty(Mails("p8.example"));
        Assert.Empty(Mails("p9.example"));
    }

    [Fact]
    public async Task WatchdogStartsOrRestartsTheNodeServer()
    {
        Process.Start("pkill", "-f /N1000RG_Server/N1000RG_Server.exe").WaitForExit();
        // Waits up to 50 x 100 ms until no node server is left.
        for (int i = 0; i < 50 && NodeServers() != ""; i++) await Task.Delay(100);

        Assert.Equal("[201]\r\n", await Post(14000103));
        var started = NodeServers();
        Assert.Matches(@"^\d+$", started);

        Assert.Equal("[201]\r\n", await Post(14000103));
        var restarted = NodeServers();
        Assert.Matches(@"^\d+$", restarted);
        // Each post as concentrator 14000103 must leave one server, the second a new process.
        Assert.NotEqual(started, restarted);
    }
}
