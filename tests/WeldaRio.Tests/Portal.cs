using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Npgsql;

namespace WeldaRio.Tests;

/// <summary>
/// The started program as the concentrators and the portal reach it, its database, readings folder,
/// log file and mailbox, and wireless M-Bus telegrams built for the tests.
/// </summary>
public static class Portal
{
    public static readonly DateTime Y = DateTime.Today.AddDays(-1);
    public static readonly string AppData = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/App_Data"));
    static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8080/api/") };
    static readonly NpgsqlDataSource Db = NpgsqlDataSource.Create("Host=127.0.0.1;Username=readings_user;Password=readings;Database=readingsdb");

    public static async Task<string> Get(string path) => JsonSerializer.Deserialize<string>(await Http.GetStringAsync(path))!;

    public static async Task<string> Post(int concSN)
    {
        var answer = await Http.PostAsync($"WelmeMex?ConcSN={concSN}", new StringContent(""));
        return JsonSerializer.Deserialize<string>(await answer.Content.ReadAsStringAsync())!;
    }

    public static void Sql(string sql)
    {
        using var cmd = Db.CreateCommand(sql);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Each row as its values joined by '|': dates as yyyy-MM-dd, NULL as "null".
    /// </summary>
    public static List<string> Rows(string sql)
    {
        using var cmd = Db.CreateCommand(sql);
        using var rd = cmd.ExecuteReader();
        var rows = new List<string>();
        while (rd.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, rd.FieldCount).Select(i => rd.IsDBNull(i) ? "null"
                : rd.GetValue(i) is DateOnly d ? d.ToString("yyyy-MM-dd") : Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture))));
        return rows;
    }

    /// <summary>
    /// Plant p (company p): stairs p, apartments p1 and p2, concentrator 900p; devices p01.. are the tests'.
    /// </summary>
    public static void Plant(int p, string? key = null, bool blocked = false, bool mail = false, DateTime? reset = null)
    {
        Sql($@"DELETE FROM t_ApartmentConsumption WHERE ApartmentID / 10 = {p}; DELETE FROM t_HcaReadings WHERE DeviceID / 100 = {p};
            DELETE FROM t_CounterReadings WHERE DeviceID / 100 = {p}; DELETE FROM t_heaters WHERE id_Heater / 100 = {p};
            DELETE FROM t_counters WHERE id_Counter / 100 = {p}; DELETE FROM t_Concs WHERE SN = {9000 + p};
            DELETE FROM t_apartments WHERE ID / 10 = {p}; DELETE FROM t_stairs WHERE ID = {p};
            DELETE FROM t_utenti WHERE id_societa = {p}; DELETE FROM t_impianti WHERE ID = {p};
            INSERT INTO t_impianti VALUES ({p}, 'Plant {p}', {(key == null ? "NULL" : $"'{key}'")}, NULL, {blocked}, {mail}, '{reset ?? new DateTime(2000, 6, 1):yyyy-MM-dd}', {p});
            INSERT INTO t_stairs VALUES ({p}, {p});
            INSERT INTO t_apartments VALUES ({p}1, {p}, 'A{p}1', 'Rossi', NULL), ({p}2, {p}, 'A{p}2', NULL, 'Bianchi');
            INSERT INTO t_Concs VALUES ({9000 + p}, {p});");
    }

    /// <summary>
    /// Writes the concentrator's day file of yesterday with the rows (TYPE, ID, SN, telegram) and posts.
    /// </summary>
    public static Task<string> Upload(int p, params (string Type, int Id, int SN, string Telegram)[] rows)
    {
        var dir = Path.Combine(AppData, "Readings", (9000 + p).ToString());
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, $"{Y:yyyyMMdd}.csv"), rows.Select(r => $"{r.Type};{r.Id};{r.SN};{Y:yyyy-MM-dd} 06:00:00;{r.Telegram}")
            .Prepend("TYPE;ID;SN;CURRENT READING DATE;CURRENT READING"));
        return Post(9000 + p);
    }

    /// <summary>
    /// A format A telegram without CRCs, short header; encrypted in mode 5 when a key is given.
    /// </summary>
    public static string Tel(int sn, int type, int version, string? key, params string[] records)
    {
        var body = Convert.FromHexString(string.Concat(records));
        var head = new byte[] { 0xEE, 0x4D }.Concat(Convert.FromHexString(sn.ToString("D8")).Reverse()).Concat(new[] { (byte)version, (byte)type }).ToArray();
        int config = 0;
        if (key != null)
        {
            body = new byte[] { 0x2F, 0x2F }.Concat(body).ToArray();
            body = body.Concat(Enumerable.Repeat((byte)0x2F, (16 - body.Length % 16) % 16)).ToArray();
            using var aes = Aes.Create();
            aes.Key = Convert.FromHexString(key);
            body = aes.EncryptCbc(body, head.Concat(Enumerable.Repeat((byte)0x2A, 8)).ToArray(), PaddingMode.None);
            config = 0x0500 | body.Length / 16 << 4;
        }
        var frame = new byte[] { 0x44 }.Concat(head).Concat(new byte[] { 0x7A, 0x2A, 0, (byte)config, (byte)(config >> 8) }).Concat(body).ToArray();
        return Convert.ToHexString(new[] { (byte)frame.Length }.Concat(frame).ToArray());
    }

    /// <summary>Date, type G.</summary>
    public static string G(DateTime d) => Convert.ToHexString(new[] { (byte)(d.Day | (d.Year - 2000) % 8 << 5), (byte)(d.Month | (d.Year - 2000) / 8 << 4) });

    /// <summary>Date and time, type F.</summary>
    public static string F(DateTime d) => Convert.ToHexString(new[] { (byte)d.Minute, (byte)d.Hour }) + G(d);

    /// <summary>Little-endian integer of n bytes.</summary>
    public static string Le(long v, int n) => Convert.ToHexString(BitConverter.GetBytes(v), 0, n);
}
