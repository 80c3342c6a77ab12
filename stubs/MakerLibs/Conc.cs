// Stand-in for the meter maker's Conc library. Instead of fetching by FTP what the concentrators
// uploaded, it reads the day files <ReadingsFolder setting>/<concentrator SN>/<yyyyMMdd>.csv.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Conc
{
  public class CReadings : IDisposable
  {
    /// <summary>
    /// One table per day (columns of the files' header line), rows of the given devices' serial
    /// numbers only, or of all devices when devices is null.
    /// </summary>
    public SortedList<DateTime, DataTable> GetReadingsPerDay(List<string> concs, List<string> devices, ref string ftpOutStr)
    {
      SortedList<DateTime, DataTable> days = new SortedList<DateTime, DataTable>();
      string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ReadingsFolder"]);
      foreach (string conc in concs)
      {
        string dir = Path.Combine(folder, conc);
        if (!Directory.Exists(dir))
          continue;
        foreach (string file in Directory.GetFiles(dir, "*.csv"))
        {
          DateTime day;
          if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            continue;
          string[] lines = File.ReadAllLines(file);
          if (!days.ContainsKey(day))
          {
            DataTable table = new DataTable();
            foreach (string column in lines[0].Split(';'))
              table.Columns.Add(column.Trim());
            days.Add(day, table);
          }
          foreach (string line in lines.Skip(1).Where(l => l.Trim() != ""))
          {
            string[] fields = line.Split(';');
            if (devices == null || devices.Contains(fields[2]))
              days[day].Rows.Add(fields);
          }
          ftpOutStr += Path.GetFileName(file) + " ";
        }
      }
      return days;
    }

    public void Dispose()
    {
    }
  }
}
