// Stand-in for the meter maker's SEWMBUS library (wireless M-Bus decoding): only the members that
// WelmeMexController calls, written from EN 13757-3/-4 and OMS. Telegrams are hex strings of
// format A frames with the CRC bytes removed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using CSeCommons;

namespace SEWMBUS
{
  /// <summary>
  /// One data record: storage number, tariff, VIF (0xFDxx for the extension table) and value.
  /// </summary>
  internal class CRecord
  {
    public int Storage, Tariff, Vif;
    public long Value;
  }

  /// <summary>
  /// The header and the data records of a telegram, decrypted (mode 5) when a key is given.
  /// </summary>
  internal class CWMBusFrame
  {
    private static readonly int[] DataLength = { 0, 1, 2, 3, 4, 4, 6, 8, 0, 1, 2, 3, 4, 0, 6, 0 };

    public int Manufacturer, Version, DeviceType, Status;
    public List<CRecord> Records = new List<CRecord>();

    public CWMBusFrame(string telegram, string key)
    {
      byte[] b = Hex(telegram);
      Manufacturer = b[2] | b[3] << 8;
      Version = b[8];
      DeviceType = b[9];
      int pos = 11, mode = 0, blocks = 0;
      if (b[10] == 0x7A)
      {
        Status = b[12];
        int config = b[13] | b[14] << 8;
        mode = (config >> 8) & 0x1F;
        blocks = (config >> 4) & 0x0F;
        pos = 15;
      }
      if (mode == 5 && !string.IsNullOrEmpty(key))
      {
        byte[] iv = new byte[16];
        Array.Copy(b, 2, iv, 0, 8);
        for (int i = 8; i < 16; i++)
          iv[i] = b[11];
        using (Aes aes = Aes.Create())
        {
          aes.Mode = CipherMode.CBC;
          aes.Padding = PaddingMode.None;
          byte[] clear = aes.CreateDecryptor(Hex(key), iv).TransformFinalBlock(b, pos, 16 * blocks);
          Array.Copy(clear, 0, b, pos, clear.Length);
        }
        if (b[pos] != 0x2F || b[pos + 1] != 0x2F)
          return; // wrong key: nothing can be read
      }
      while (pos < b.Length)
      {
        int dif = b[pos++];
        if (dif == 0x2F)
          continue;
        if (dif == 0x0F || dif == 0x1F)
          break;
        CRecord r = new CRecord { Storage = (dif >> 6) & 1 };
        for (int ext = dif, n = 0; (ext & 0x80) != 0; n++)
        {
          ext = b[pos++];
          r.Storage |= (ext & 0x0F) << (1 + 4 * n);
          r.Tariff |= ((ext >> 4) & 3) << (2 * n);
        }
        int vif = b[pos++];
        r.Vif = vif & 0x7F;
        if (vif == 0xFD)
        {
          vif = b[pos++];
          r.Vif = 0xFD00 | (vif & 0x7F);
        }
        while ((vif & 0x80) != 0)
          vif = b[pos++];
        int type = dif & 0x0F, length = type == 0x0D ? b[pos++] : DataLength[type];
        bool bcd = type >= 9 && type != 0x0D;
        long weight = 1;
        for (int i = 0; i < length; i++, weight *= bcd ? 100 : 256)
          r.Value += (bcd ? (b[pos + i] >> 4) * 10 + (b[pos + i] & 0x0F) : b[pos + i]) * weight;
        pos += length;
        Records.Add(r);
      }
    }

    private static byte[] Hex(string hex)
    {
      byte[] b = new byte[hex.Length / 2];
      for (int i = 0; i < b.Length; i++)
        b[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
      return b;
    }

    /// <summary>
    /// Date of type G (day, month, year in 2 bytes), null when it holds none.
    /// </summary>
    public static DateTime? DateOfTypeG(long v)
    {
      int day = (int)(v & 0x1F), month = (int)((v >> 8) & 0x0F), year = (int)(((v >> 5) & 7) | ((v >> 9) & 0x78));
      if (day == 0 || month == 0 || month > 12 || day > DateTime.DaysInMonth(2000 + year, month))
        return null;
      return new DateTime(2000 + year, month, day);
    }

    /// <summary>
    /// Date and time of type F (minute, hour, then a type G date), null when it holds none.
    /// </summary>
    public static DateTime? DateOfTypeF(long v)
    {
      DateTime? date = DateOfTypeG(v >> 16);
      return date?.AddHours((v >> 8) & 0x1F).AddMinutes(v & 0x3F);
    }

    /// <summary>
    /// The date of the storage number's values (VIF 6C record of the same storage number).
    /// </summary>
    public DateTime? DateOf(int storage)
    {
      CRecord r = Records.Find(x => x.Vif == 0x6C && x.Storage == storage);
      return r == null ? null : DateOfTypeG(r.Value);
    }

    public CFailure ReadFailure()
    {
      CRecord flags = Records.Find(x => x.Vif == 0xFD17), time = Records.Find(x => x.Vif == 0x6D);
      return new CFailure { ErrorCode = flags == null ? 0 : (int)flags.Value, stTime = time == null ? "" : time.Value.ToString("X8") };
    }

    public static double Scale(long value, int exponent)
    {
      return exponent >= 0 ? value * Math.Pow(10, exponent) : value / Math.Pow(10, -exponent);
    }
  }

  /// <summary>
  /// A heat cost allocator's telegram (OMS).
  /// </summary>
  public class CHcaOmsWMbus : IDisposable
  {
    private readonly CWMBusFrame frame;
    private readonly DateTime readingDate;

    /// <summary>
    /// An OMS telegram carries no installation date.
    /// </summary>
    public DateTime InstallationDate = DateTime.MinValue;

    public CHcaOmsWMbus(string telegram, string key, DateTime readingDate)
    {
      frame = new CWMBusFrame(telegram, key);
      this.readingDate = readingDate;
    }

    /// <summary>
    /// One measure per allocator value, keyed by its day: storage 0 on the reading's day, the others
    /// on the date of their storage number.
    /// </summary>
    public void ReadMeasures(ref SortedList<DateTime, CSeCommons.CHcaOmsWMbus.CHCAMeasures> measures)
    {
      CFailure failure = frame.ReadFailure();
      foreach (CRecord r in frame.Records)
      {
        DateTime? day = r.Storage == 0 ? readingDate.Date : frame.DateOf(r.Storage);
        if (r.Vif != 0x6E || day == null)
          continue;
        measures[day.Value] = new CSeCommons.CHcaOmsWMbus.CHCAMeasures
        {
          UR = (int)r.Value,
          Failure = failure,
          ReadingType = r.Storage == 0 ? CSeCommons.CHcaOmsWMbus.READING_TYPE.READING_TYPE_DAILY_FREEZE_READING
            : r.Storage == 1 ? CSeCommons.CHcaOmsWMbus.READING_TYPE.READING_TYPE_METER_READING_DAY_OF_FREEZE
            : CSeCommons.CHcaOmsWMbus.READING_TYPE.READING_TYPE_OPTIONAL_FREEZE_READING
        };
      }
    }

    public void Dispose()
    {
    }
  }

  /// <summary>
  /// A heat meter's or another counter's telegram.
  /// </summary>
  public class CMBusPacket
  {
    public enum DEVICE_TYPE_IDENTIFICATION
    {
      DEVICE_TYPE_HEAT_METERING_OUTLET = 0x04
    }

    public enum SS_RR_S3_TELEGRAM_TYPOLOGY
    {
      TELEGRAM_TYPOLOGY_IMMEDIATE,
      TELEGRAM_TYPOLOGY_ANNUAL
    }

    public enum READ_MEASURE_RESULT
    {
      READ_MEASURE_RESULT_OK,
      READ_MEASURE_RESULT_NO_MEASURES
    }

    public class CMaddalenaSS2Measures
    {
      public double HeatEnergy, ColdEnergy;
    }

    private const int MANUFACTURER_MAD = ('M' - 64) << 10 | ('A' - 64) << 5 | ('D' - 64);

    private readonly CWMBusFrame frame;
    private readonly DateTime packetDate;

    public DEVICE_TYPE_IDENTIFICATION MediumField;
    public int Status, GenerationField, SS_RR_S3_Type;
    public SS_RR_S3_TELEGRAM_TYPOLOGY SS_RR_S3_TelegramTypology;
    public CFailure Error_Field;

    public CMBusPacket(string telegram, string key, DateTime packetDate)
    {
      frame = new CWMBusFrame(telegram, key);
      this.packetDate = packetDate;
      MediumField = (DEVICE_TYPE_IDENTIFICATION)frame.DeviceType;
      Status = frame.Status;
      GenerationField = frame.Version;
      SS_RR_S3_Type = frame.Manufacturer == MANUFACTURER_MAD ? 1 : 0;
      SS_RR_S3_TelegramTypology = frame.Records.Exists(r => r.Storage == 1) ? SS_RR_S3_TELEGRAM_TYPOLOGY.TELEGRAM_TYPOLOGY_ANNUAL : SS_RR_S3_TELEGRAM_TYPOLOGY.TELEGRAM_TYPOLOGY_IMMEDIATE;
      Error_Field = frame.ReadFailure();
    }

    /// <summary>
    /// Energy in kWh per storage number (storage 0 on date's day): tariff 0 heat, tariff 1 cold.
    /// </summary>
    public READ_MEASURE_RESULT ReadMeasures(ref SortedList<DateTime, CMaddalenaSS2Measures> measures, DateTime date)
    {
      int before = measures.Count;
      foreach (CRecord r in frame.Records)
      {
        DateTime? day = r.Storage == 0 ? date.Date : frame.DateOf(r.Storage);
        if (r.Vif > 0x07 || r.Tariff > 1 || day == null)
          continue;
        if (!measures.ContainsKey(day.Value))
          measures.Add(day.Value, new CMaddalenaSS2Measures());
        if (r.Tariff == 0)
          measures[day.Value].HeatEnergy = CWMBusFrame.Scale(r.Value, r.Vif - 6);
        else
          measures[day.Value].ColdEnergy = CWMBusFrame.Scale(r.Value, r.Vif - 6);
      }
      return measures.Count > before ? READ_MEASURE_RESULT.READ_MEASURE_RESULT_OK : READ_MEASURE_RESULT.READ_MEASURE_RESULT_NO_MEASURES;
    }

    /// <summary>
    /// Volumes in m3: those of the storage numbers above 0 by their dates when bHistory is set, and
    /// storage 0 on the packet's day for generation 3 and later.
    /// </summary>
    public READ_MEASURE_RESULT ReadMeasures(ref SortedList<DateTime, double> measures, bool bHistory, ref string stResult)
    {
      int before = measures.Count;
      foreach (CRecord r in frame.Records)
      {
        DateTime? day = r.Storage == 0 ? (GenerationField >= 3 ? packetDate.Date : (DateTime?)null) : bHistory ? frame.DateOf(r.Storage) : null;
        if (r.Vif >= 0x10 && r.Vif <= 0x17 && day != null)
          measures[day.Value] = CWMBusFrame.Scale(r.Value, r.Vif - 0x16);
      }
      if (measures.Count > before)
        return READ_MEASURE_RESULT.READ_MEASURE_RESULT_OK;
      stResult = "No volume in the telegram";
      return READ_MEASURE_RESULT.READ_MEASURE_RESULT_NO_MEASURES;
    }
  }

  public static class CUtils
  {
    /// <summary>
    /// Sets dt to the date and time of a type F record given as hex; leaves it when there is none.
    /// </summary>
    public static void ConvertTMTCTimeStampToDate2(string stTime, ref DateTime dt)
    {
      if (!string.IsNullOrEmpty(stTime))
        dt = CWMBusFrame.DateOfTypeF(long.Parse(stTime, NumberStyles.HexNumber)) ?? dt;
    }

    /// <summary>
    /// The first day after reading that has resetDate's day and month.
    /// </summary>
    public static DateTime GetChangeSeasonAt(DateTime reading, DateTime resetDate)
    {
      DateTime change = resetDate.Date.AddYears(reading.Year - resetDate.Year);
      return change > reading.Date ? change : change.AddYears(1);
    }
  }
}
