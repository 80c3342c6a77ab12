// Stand-in for the meter maker's CSeCommons library: the allocator measure types that SEWMBUS fills.
namespace CSeCommons
{
  /// <summary>
  /// Error flags of a telegram, and its date and time record (type F) as hex, empty when it has none.
  /// </summary>
  public class CFailure
  {
    public int ErrorCode;
    public string stTime = "";
  }

  public class CHcaOmsWMbus
  {
    public enum READING_TYPE
    {
      READING_TYPE_DAILY_FREEZE_READING,
      READING_TYPE_METER_READING_DAY_OF_FREEZE,
      READING_TYPE_OPTIONAL_FREEZE_READING
    }

    public class CHCAMeasures
    {
      public int UR;
      public READING_TYPE ReadingType;
      public CFailure Failure;
    }
  }
}
