/*
 * Handles one POST per concentrator serial number: it loads that concentrator's plant settings,
 * decodes the latest day of device telegrams, and stores each reading through stored procedures
 * over one open SQL Server connection. Failures found while decoding are collected in
 * DeviceWithFailure entries. When the plant has notifications on, these are turned into an HTML
 * table and mailed to each admin user of the plant's company. After the readings, the same
 * connection runs the per-apartment daily, weekly and monthly consumption procedures, then the
 * average-consumption procedure. One reserved serial number instead restarts a local server
 * process. The only shared state is the global request counter and the singleton logger.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using Conc;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using WeldaRio.DBSqlUtils;
using WeldaRio.Utils;
using SEWMBUS;
using CSeCommons;

namespace WeldaRio.Controller
{
  public class WelmeMexController : ApiController
  {
    #region GénericMethode

    /// <summary>
    /// Returns a greeting followed by CGlobal.requestCounter, which Post increments on every
    /// ordinary concentrator request.
    /// </summary>
    public string Get()
    {
      return "Hello World my first web api: from PortalSE\n" + CGlobal.requestCounter.ToString();
    }

    /// <summary>
    /// Methode d'envoye de messaige d'erreur à l'administrateur
    /// </summary>
    /// <param name="id_Societa">l'Id de la socièté de l'impianat</param>
    /// <param name="nomeImpianto">La nom de l'impianat</param>
    /// <param name="deviceWithFailures">Une liste des devices avec leur code d'erreur</param>
    private void SendEmailMeterWithFailure(int id_Societa, string nomeImpianto, List<DeviceWithFailure> deviceWithFailures)
    {
      DataTable dtAdmins = null;
      // Nothing is sent if the admin query fails, or if CreateBodyEmail finds no matching devices.
      // The table body is built once and reused in every admin's message.
      if (!getAdminMails(id_Societa, ref dtAdmins))
        return;

      string BodyEmail = "";
      if (!CreateBodyEmail(deviceWithFailures,ref BodyEmail))
        return ;



      // One message per admin row, greeted by the Nome and Cognome columns. A failed send only
      // skips the console line, and the loop goes on to the next admin.
      foreach (DataRow admin in dtAdmins.Rows)
      {

        string Subject = "Letture con failure/segnalazioni";

        string BodyHtml = $"<html><body>Buongiorno {admin["Nome"].ToString()} {admin["Cognome"].ToString()},<br/>";
        string BodyHtmlIndirizzo = $"A seguito della lettura eseguita per l’impianto {nomeImpianto}, si riscontrano le seguenti anomalie:<br/><br/>";
        string footer = GetFooterEmail();

        // The order is greeting, plant sentence, failure table, footer. The footer closes the body
        // and html tags that BodyHtml opens.
        string message = $"{BodyHtml}{Environment.NewLine}{BodyHtmlIndirizzo}{Environment.NewLine}{Environment.NewLine}{BodyEmail}{Environment.NewLine}{Environment.NewLine}<br/>{footer}{Environment.NewLine}";
        if (SendMail(admin["Mail"].ToString(), Subject,message ))
          Console.WriteLine("send mail to "+ admin["Mail"].ToString());
      }
    }

    /// <summary>
    /// Sorts the failures into an HCA list (types "1.1.11"/"1.1.12") and a counter list ("1.2.9"),
    /// each as OR-joined id-and-serial conditions. Each list feeds its own query. Every returned
    /// row becomes a table row, and its error code is printed as two-digit uppercase hex, e.g. 26
    /// gives "1A". The result is true only if at least one query returned rows, and any exception
    /// gives false. BodyEmail is assigned only on the non-exception path.
    /// </summary>
    private bool CreateBodyEmail(List<DeviceWithFailure> deviceWithFailures, ref string BodyEmail)
    {
      bool bFoundHca = false;
      bool bFoundCounter = false;

      List<string> HCAWhere = new List<string>();
      List<string> CountersWhere = new List<string>();
      string sql = "";

      string tableSegnalazioni = @"<table cellpadding=""2"" cellspacing=""5""><tr><td align=""center""> Codice Appartamento </td><td align=""center""> Nome appartamento </td><td align=""center""> Locale </td><td align=""center""> SerialNumber </td><td align=""center""> Codice Segnalazione </td></tr> ";

      foreach (var deviceWithFailure in deviceWithFailures)
      {
        // Devices of any other family type go into neither list, so they never appear in the mail.
        if (deviceWithFailure.FamilyType == "1.1.11" || deviceWithFailure.FamilyType == "1.1.12")
        {
          HCAWhere.Add($"(id_Heater = {deviceWithFailure.Id_Heater} and SN = {deviceWithFailure.SN_HCA})");
        }
        else if (deviceWithFailure.FamilyType == "1.2.9")
        {
          CountersWhere.Add($"(h.id_Counter = {deviceWithFailure.Id_Heater} and h.PC_MBUS_SN = {deviceWithFailure.SN_HCA})");
        }
      }


      string HcaSelect =@"SELECT t_heaters.id_Heater as idHeater, t_heaters.SN as SnHCA, t_apartments.ApartmentCode as AppCode,t_apartments.User_Denomination as AppName,t_apartments.User_Last_Name as UserName, t_heaters.Room as Stanza FROM t_heaters join t_apartments on t_heaters.id_Apartment = t_apartments.ID WHERE ";
      sql = $"{HcaSelect} {string.Join(" or ", HCAWhere)}";
      DataTable dtLista = new DataTable();

      try
      {
        if (ExecuteQueryGetTable(sql, ref dtLista))
        {
          if (dtLista.Rows.Count > 0)
            bFoundHca = true;

          foreach (DataRow row in dtLista.Rows)
          {
            // The error code comes from the first input entry matching this heater's id and
            // serial, so a device listed several times shows only its first code. If nothing
            // matches, indexing [0] throws, and the catch below turns that into false.
            int ErrorCode = deviceWithFailures.Where(x => x.Id_Heater == int.Parse(row["idHeater"].ToString()) && x.SN_HCA == int.Parse(row["SnHCA"].ToString())).ToList()[0].ErrorCode;
            // The name column falls back to User_Last_Name when User_Denomination is empty.
            tableSegnalazioni += $"<tr><td align=\"center\">{row["AppCode"].ToString()}</td><td align=\"center\">{((string.IsNullOrEmpty(row["AppName"].ToString()) ? row["UserName"].ToString() : row["AppName"].ToString()))}</td><td align=\"center\">{row["Stanza"]}</td><td align=\"center\">{row["SnHCA"].ToString()}</td><td align=\"center\">{ErrorCode.ToString("X2")}</td></tr>";
          }
        }


        // The aliases h and a must stay in step with the "h." prefixes written into CountersWhere
        // above.
        string CounterSelect= "SELECT h.id_Counter as idCounter,h.PC_MBUS_SN as SnMBus, a.ApartmentCode as AppCode, a.User_Denomination as AppName, a.User_Last_Name as UserName,h.Room as Stanza FROM t_counters as h join t_apartments as a on h.id_Apartment = a.ID Where ";
        sql = $"{CounterSelect} {string.Join(" or ", CountersWhere)}";
        dtLista = new DataTable();
        // This runs even when the HCA query failed, so a mail can list only counters.
        if (ExecuteQueryGetTable(sql, ref dtLista))
        {
          if (dtLista.Rows.Count > 0)
            bFoundCounter = true;

          foreach (DataRow row in dtLista.Rows)
          {
            int ErrorCode= deviceWithFailures.Where(x => x.Id_Heater == int.Parse(row["idCounter"].ToString()) && x.SN_HCA == int.Parse(row["SnMBus"].ToString())).ToList()[0].ErrorCode;
            tableSegnalazioni += $"<tr><td align=\"center\">{row["AppCode"].ToString()}</td><td align=\"center\">{((string.IsNullOrEmpty(row["AppName"].ToString()) ? row["UserName"].ToString() : row["AppName"].ToString()))}</td><td align=\"center\">{row["Stanza"]}</td><td align=\"center\">{row["SnMBus"].ToString()}</td><td align=\"center\">{ErrorCode.ToString("X2")}</td></tr>";
          }
        }

        tableSegnalazioni += $"</table>";
        BodyEmail = tableSegnalazioni;

        


        // If both queries fail or return no rows, the result is false and
        // SendEmailMeterWithFailure sends nothing.
        return (bFoundHca || bFoundCounter);
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Signature block followed by the closing body and html tags, so it must be the last part of a
    /// message.
    /// </summary>
    private string GetFooterEmail()
    {
      string signature = "------------------------------------------------------------<br/>";
      string sig1 = "CONTOSO METERING S.r.l.<br/>";
      string sig2 = "Via Esempio 1, 00000 CITTA (XX) ITALIA<br/>";
      string sig3 = "Tel +39 000 0000000<br/>";
      string sig4 = "<a href=http://www.contoso.example>www.contoso.example/</a><br/>";
      string footer = "</body></html>";

      return $"{signature}{Environment.NewLine}{sig1}{Environment.NewLine}{sig2}{Environment.NewLine}{sig3}{Environment.NewLine}{Environment.NewLine}{sig4}{Environment.NewLine}{Environment.NewLine}{footer}";
    }

    /// <summary>
    /// Selects users that are not cancelled, have a non-empty Mail, have TipoUtente 1 and belong to
    /// the given company. The id is bound as a parameter. A query error gives false. An empty
    /// result gives true with no rows, so the caller's loop sends nothing.
    /// </summary>
    public bool getAdminMails(long lIdSoc, ref DataTable dtAdmins)
    {
      string sql = "";
      dtAdmins = new DataTable();

      SqlParameter[] sqlPrr = new SqlParameter[] { new SqlParameter("@IDSoc", lIdSoc) };

      sql = "SELECT ID, Mail, Nome, Cognome, id_societa FROM t_utenti WHERE (Annullato = 0) AND (Mail <> '') and TipoUtente=1 and id_societa = @IDSoc";

      if (!ExecuteQueryGetTable(sql, ref dtAdmins, sqlPrr))
        return false;

      return true;
    }

    /// <summary>
    /// Opens its own connection from CDBSql.stConn and fills tblRet, closing the connection on both
    /// success and failure. tblRet is replaced with an empty table first, so callers still get an
    /// empty table when the query throws. Because the connection is opened explicitly, Fill leaves
    /// it open, which is why closeConnetion is called afterwards.
    /// </summary>
    public bool ExecuteQueryGetTable(string stSelectCommand, ref DataTable tblRet, SqlParameter[] sqlParams = null)
    {
      SqlConnection cnn = new SqlConnection(CDBSql.stConn);
      tblRet = new DataTable();
      SqlDataAdapter sqlDA = new SqlDataAdapter(stSelectCommand, cnn);

      try
      {
        if (sqlParams != null)
          sqlDA.SelectCommand.Parameters.AddRange(sqlParams);
        if (sqlDA.SelectCommand.Connection.State != ConnectionState.Open)
          sqlDA.SelectCommand.Connection.Open();
        sqlDA.Fill(tblRet);
        closeConnetion(cnn);
        return true;
      }
      catch (Exception ex)
      {
        closeConnetion(cnn);
        return false;
      }
    }

    /// <summary>
    /// Sends an HTML message over SMTP on port 25 with explicit network credentials. The host comes
    /// from the SmtpServer app setting, or a built-in host name when that setting is missing. Any
    /// send exception gives false, and the finally block disposes the message and client in both
    /// cases.
    /// </summary>
    public bool SendMail(string stTo, string stSubject, string stBody)
    {
      MailMessage mmMsg = new MailMessage("portale@portal.example", stTo, stSubject, stBody);
      SmtpClient smtpClient = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpServer"] ?? "in-v3.mailjet.com");
      smtpClient.Port = 25;
      smtpClient.UseDefaultCredentials = false;
      NetworkCredential nc = new NetworkCredential("MAILJET_API_KEY_PLACEHOLDER","MAILJET_SECRET_KEY_PLACEHOLDER");
      smtpClient.Credentials = nc;
      mmMsg.IsBodyHtml = true;


      try
      {
        smtpClient.Send(mmMsg);
        return true;
      }
      catch (Exception ex)
      {
        return false;
      }
      finally
      {
        mmMsg.Dispose();
        smtpClient.Dispose();
      }
    }

    /// <summary>
    /// Closes only a connection that is not already closed and swallows any error from Close, so it
    /// can be called from catch blocks.
    /// </summary>
    private void closeConnetion(SqlConnection conn)
    {
      try
      {
        if (conn.State != ConnectionState.Closed)
          conn.Close();
      }
      catch (Exception ex)
      {
      }
    }


    #endregion



    /// <summary>
    /// Singleton logger, fetched in the constructor and used for every server log line.
    /// </summary>
    private WeldaRio.Utils.c_Logger log;
    private const string ftpConcUserName = "RgWebApi";
    private const string ftpConcPassword = "FTP_PASSWORD_PLACEHOLDER";
    /// <summary>
    /// Serial value that Post treats as a restart command for N1000RG_Server instead of a
    /// concentrator.
    /// </summary>
    private const int SE_server_deamon = 14000103;

    public WelmeMexController()
    {
      log = WeldaRio.Utils.c_Logger.GetInstance();
    }


    public enum PERIOD
    {
      DAILY,
      WEEKLY,
      MONTHLY
    }

    /// <summary>
    /// One entry per failure found. For "1.2.9" devices, Id_Heater holds the counter id and SN_HCA
    /// the counter serial, which is how CreateBodyEmail matches them.
    /// </summary>
    private class DeviceWithFailure
    {
      public string FamilyType { get; set; }
      public int SN_HCA { get; set; }
      public int Id_Heater { get; set; }
      public int ErrorCode { get; set; }
    }
    /// <summary>
    /// The reserved serial restarts the server process and returns at once. Any other serial is
    /// counted, processed by InsertDataIntoDB and logged. The reply is "[201]\r\n" in every case,
    /// whatever the insert outcome.
    /// </summary>
    public async Task<string> Post(int ConcSN)
    {
      if (ConcSN == SE_server_deamon)
      {
        if (Process.GetProcessesByName("N1000RG_Server").Length > 0)
        {
          log.serverLogMessage($"Nodo Server not responding...killing process ..." + ConcSN.ToString(), c_Logger.eLoggingLevel._0_Debug);
          // Only the first process found with that name is killed. WaitForExit blocks until it has
          // ended, so the restart does not overlap it.
          Process process = Process.GetProcessesByName("N1000RG_Server")[0];
          process.Kill();
          process.WaitForExit();
          log.serverLogMessage($"Waiting 1 sec before restart process ...", c_Logger.eLoggingLevel._0_Debug);
          Thread.Sleep(1000);
          log.serverLogMessage($"Restarting process ...", c_Logger.eLoggingLevel._0_Debug);
          Process.Start(@"C:\N1000RG_Server\N1000RG_Server.exe");
        }
        else
        {
          log.serverLogMessage($"Nodo Server Down...starting process ...", c_Logger.eLoggingLevel._0_Debug);
          Process.Start(@"C:\N1000RG_Server\N1000RG_Server.exe");
        }

        return "[201]\r\n";
      }
      log.serverLogMessage($"Received POST from Conc: " + ConcSN.ToString(), c_Logger.eLoggingLevel._0_Debug);
      // Interlocked keeps concurrent requests from losing increments of the shared counter.
      Interlocked.Increment(ref CGlobal.requestCounter);

      List<string> param = new List<string>();
      param.Add(ConcSN.ToString().Trim());

      bool bRes = await InsertDataIntoDB(param);

      // This "in course" line is printed after the insert has already finished.
      Console.WriteLine($"{DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")} > ******* 1 - Insert data into Data Base in course ...");
      if (bRes)
      {
        Console.WriteLine($"{DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")}> ******* 2 - Insert into Data Base Executed!.");
      }
      else
      {
        Console.WriteLine($"{DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")}> ******* 3 - Insert into Data Base Failed!.");
      }
      log.serverLogMessage($"Send response [201] to Conc: " + ConcSN.ToString(), c_Logger.eLoggingLevel._0_Debug);
      return "[201]\r\n";
    }





    /// <summary>
    /// Returns false when the plant is blocked or the concentrator matches no plant. Returns true
    /// when readings were processed or none were returned. Individual procedure failures are logged
    /// or ignored and do not change the result.
    /// </summary>
    private async Task<bool> InsertDataIntoDB(List<string> concs)
    {

      bool returnVal = false;
      SqlParameter[] param = null;
      SqlCommand cmdSql = null;
      SortedList<DateTime, DataTable> sltDtRes = null;
      string ftpOutStr = "";

      // Post always passes the string of an int, so this parse matches that caller.
      int ConcSN = int.Parse(concs[0]);
      using (SqlConnection cnn = new SqlConnection(CDBSql.Construct_SQL_SERVER_ConnectionString()))
      {
          cnn.Open();

          string hcaWmbusKey = "";
          string counterWmbusKey = "";
          DateTime resetDate = DateTime.MinValue;

          DateTime endSeasonDate = DateTime.MinValue;

          //////Cerco la key
          string sql0 = "SELECT t_impianti.ID as ID_PLANT, t_impianti.Denomination, t_impianti.HCA_WMBUS_KEY, t_impianti.COUNTER_WMBUS_KEY, t_impianti.Bloccato, t_impianti.EmailNotifications as EMAILNOTIFICA, t_impianti.HcaResetDate, t_impianti.id_Societa, t_apartments.ID as ID_APARTMENT FROM t_impianti join t_stairs on t_stairs.id_Impianto = t_impianti.ID join t_apartments on t_apartments.id_Stairs = t_stairs.ID join t_Concs on t_Concs.ID_Stairs = t_stairs.ID WHERE t_Concs.SN = @ConcSN";

          // The query yields one row per apartment on stairs linked to the concentrator, with the
          // plant columns repeated. Plant settings are read from row 0, and apartment ids from
          // every row.
          DataTable sltDtKeys = new DataTable();
          SqlDataAdapter sqlDa = new SqlDataAdapter(sql0, cnn);
          sqlDa.SelectCommand.Parameters.AddWithValue("@ConcSN", ConcSN.ToString());
          sqlDa.Fill(sltDtKeys);

          if (sltDtKeys.Rows.Count > 0)
          {
            // A blocked plant stops processing before any reading is fetched or stored.
            if ((bool)sltDtKeys.Rows[0]["Bloccato"])
            {
              return false;
            }

            // NULL keys and reset date leave the defaults declared above. resetDate then goes
            // through as DateTime.MinValue.
            if (sltDtKeys.Rows[0]["HCA_WMBUS_KEY"] != DBNull.Value)
              hcaWmbusKey = (string)sltDtKeys.Rows[0]["HCA_WMBUS_KEY"];

            if (sltDtKeys.Rows[0]["COUNTER_WMBUS_KEY"] != DBNull.Value)
              counterWmbusKey = (string)sltDtKeys.Rows[0]["COUNTER_WMBUS_KEY"];

            if (sltDtKeys.Rows[0]["HcaResetDate"] != DBNull.Value)
              resetDate = (DateTime)sltDtKeys.Rows[0]["HcaResetDate"];

           
            using (CReadings cread = new CReadings())
            {
              // Readings are keyed by date in a SortedList, so Last() below is the latest date's
              // table.
              sltDtRes = cread.GetReadingsPerDay(concs, null, ref ftpOutStr);
            }
            if (sltDtRes.Count > 0)
            {
              List<DeviceWithFailure> devicesWithFailure = new List<DeviceWithFailure>();

              // Each row is one device, and TYPE selects the decoding path. Rows of any other type
              // are skipped.
              foreach (DataRow dr in sltDtRes.Values.Last().Rows)
              {
                if (dr["TYPE"].ToString() == "1.1.11" || dr["TYPE"].ToString() == "1.1.12")
                {
                  SortedList<DateTime, CSeCommons.CHcaOmsWMbus.CHCAMeasures> readings = null;

                  object dateToClose = DBNull.Value;

                  DateTime dtRead;
                  // An unparsable reading date falls back to the current time.
                  if (!DateTime.TryParse(dr["CURRENT READING DATE"].ToString(), out dtRead))
                    dtRead = DateTime.Now;


                  // Computed only while still MinValue, so in practice from the first HCA row.
                  if (endSeasonDate == DateTime.MinValue)
                    endSeasonDate = SEWMBUS.CUtils.GetChangeSeasonAt(dtRead, resetDate);
                  // Decodes the telegram with the plant's HCA key and the read date. The
                  // installation date is kept as the cut-off for previous-value handling.
                  using (SEWMBUS.CHcaOmsWMbus hca = new SEWMBUS.CHcaOmsWMbus(dr["CURRENT READING"].ToString(), hcaWmbusKey, dtRead))
                  {
                    readings = new SortedList<DateTime, CSeCommons.CHcaOmsWMbus.CHCAMeasures>();
                    hca.ReadMeasures(ref readings);
                    dateToClose = hca.InstallationDate;
                  }

                  //NOTA (il valore degli HCA viene riportato a partire dal giorno di installazione 
                  //compresi tutti i giorni successifi). 


                  int heaterId = Int32.Parse(dr["ID"].ToString());
                  int heaterSN = Int32.Parse(dr["SN"].ToString());
                  foreach (var reading in readings)
                  {

                    //metrologico
                    if (reading.Value.ReadingType == CSeCommons.CHcaOmsWMbus.READING_TYPE.READING_TYPE_METER_READING_DAY_OF_FREEZE)
                    {
                      // Day-of-freeze readings only add a failure entry when their error code is
                      // positive. They are never stored.
                      if (reading.Value.Failure.ErrorCode > 0)
                      {
                        devicesWithFailure.Add(new DeviceWithFailure() { FamilyType = dr["TYPE"].ToString(), Id_Heater = heaterId, SN_HCA = heaterSN, ErrorCode = reading.Value.Failure.ErrorCode });

                      }
                      continue;
                    }

                    int nUR = reading.Value.UR;
                    int error = reading.Value.Failure.ErrorCode;
                    DateTime dtTime = DateTime.MinValue;
                    // A failure timestamp is converted only for a non-zero error. Otherwise
                    // FAILURE_DATE goes to the procedure as NULL.
                    if (error > 0)
                      SEWMBUS.CUtils.ConvertTMTCTimeStampToDate2(reading.Value.Failure.stTime, ref dtTime);
                    object dtTimeToDB = DBNull.Value; if (dtTime != DateTime.MinValue) dtTimeToDB = dtTime;
                    CSeCommons.CHcaOmsWMbus.CHCAMeasures prevReading = null;

                    int? prevReadingValue = 0;
                    bool bPrevReadingDB = false;

                    // Choosing the previous value: on or before the installation date it equals
                    // the current value, giving zero consumption. Otherwise the previous day's UR
                    // from this telegram is used. If that day is missing, a daily or optional
                    // freeze reading asks the procedure to fetch it from the database (leaving 0
                    // here), and any other type uses the current value. Example: with readings for
                    // the 10th and 11th, the 11th takes the 10th's UR, and the 10th takes the
                    // database lookup if it is a daily freeze.
                    if (reading.Key.CompareTo(dateToClose) <= 0)
                      prevReadingValue = nUR;
                    else if (!readings.TryGetValue(reading.Key.AddDays(-1), out prevReading))
                    {
                      if (reading.Value.ReadingType == CSeCommons.CHcaOmsWMbus.READING_TYPE.READING_TYPE_DAILY_FREEZE_READING || reading.Value.ReadingType == CSeCommons.CHcaOmsWMbus.READING_TYPE.READING_TYPE_OPTIONAL_FREEZE_READING)
                        bPrevReadingDB = true;
                      else
                        prevReadingValue = nUR;
                    }
                    else { prevReadingValue = prevReading.UR; }

                    param = new SqlParameter[]
                      {
                          new SqlParameter("@ID_HEATER",heaterId),
                          new SqlParameter("@HCA_SN",heaterSN),
                          new SqlParameter("@READING_DATE",reading.Key),
                          new SqlParameter("@READING_VALUE",nUR),
                          new SqlParameter("@FAILURE",error),
                          new SqlParameter("@FAILURE_DATE",dtTimeToDB),
                          new SqlParameter("@PREV_READING_VALUE",prevReadingValue),
                          new SqlParameter("@GET_PREV_VALUE_FROM_DB",bPrevReadingDB),
                          new SqlParameter("@RESET_DATE",resetDate)
                      };

                    // A new command per reading on the shared open connection. Exceptions are
                    // logged and the loop continues, so one bad reading does not stop the rest.
                    cmdSql = new SqlCommand();
                    cmdSql.Connection = cnn;
                    cmdSql.CommandText = "spInsertNewHcaReadings";
                    cmdSql.CommandType = CommandType.StoredProcedure;
                    cmdSql.Parameters.AddRange(param);
                    try
                    {
                      cmdSql.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                      string error1 = ex.ToString();
                      log.serverLogMessage("Exception in spInsertNewHcaReadings: " + ConcSN.ToString() + " " + error1, c_Logger.eLoggingLevel._0_Debug);
                      // es. errore di lunghezza della stringa ricevuta
                    }
                  }
                }
                else if (dr["TYPE"].ToString() == "1.2.9")
                {
                  DateTime dtTime = DateTime.MinValue;

                  int heaterId = Int32.Parse(dr["ID"].ToString());
                  int heaterSN = Int32.Parse(dr["SN"].ToString());


                  DateTime dtPacket;
                  if (!DateTime.TryParse(dr["CURRENT READING DATE"].ToString(), out dtPacket))
                    dtPacket = DateTime.Now;
                  // The counter key is trimmed at both ends before decoding.
                  CMBusPacket packet = new CMBusPacket(dr["CURRENT READING"].ToString(), counterWmbusKey.TrimStart().TrimEnd(), dtPacket);
                  int typology = 0;
                  // Heat-metering outlets get typology 3 or 4. With S3 type 0 this depends on the
                  // two low status bits, e.g. status 5 gives 5 & 3 = 1, hence 4. Otherwise it
                  // depends on the telegram typology, and it stays 0 if neither branch applies.
                  if (packet.MediumField == CMBusPacket.DEVICE_TYPE_IDENTIFICATION.DEVICE_TYPE_HEAT_METERING_OUTLET)
                  {
                    if (packet.SS_RR_S3_Type == 0)
                    {
                      if ((packet.Status & 3) == 0)
                        typology = 3; // HEAT   
                      else
                        typology = 4; // COLD
                    }
                    else if (packet.SS_RR_S3_TelegramTypology == CMBusPacket.SS_RR_S3_TELEGRAM_TYPOLOGY.TELEGRAM_TYPOLOGY_ANNUAL)
                      typology = 3; // HEAT   
                    else if (packet.SS_RR_S3_TelegramTypology == CMBusPacket.SS_RR_S3_TELEGRAM_TYPOLOGY.TELEGRAM_TYPOLOGY_IMMEDIATE)
                      typology = 4; // COLD
                    SortedList<DateTime, CMBusPacket.CMaddalenaSS2Measures> readings = new SortedList<DateTime, CMBusPacket.CMaddalenaSS2Measures>();
                    if (packet.ReadMeasures(ref readings, dtPacket) == CMBusPacket.READ_MEASURE_RESULT.READ_MEASURE_RESULT_OK)
                    {
                      // Reverse walks the readings from newest to oldest date.
                      foreach (var reading in readings.Reverse())
                      {
                        double nUR = 0;
                        // Typology 3 stores HeatEnergy. Both 4 and 0 store ColdEnergy, truncated
                        // to an integer by the cast.
                        if (typology == 3)
                          nUR = (int)reading.Value.HeatEnergy;
                        else
                          nUR = (int)reading.Value.ColdEnergy;
                        // The error field belongs to the whole packet, so every reading carries
                        // the same error and date. A failure entry is added once per reading, and
                        // the mail shows only the first.
                        int error = packet.Error_Field.ErrorCode;
                        object dtTimeToDB = DBNull.Value;
                        if (error > 0)
                        {
                          SEWMBUS.CUtils.ConvertTMTCTimeStampToDate2(packet.Error_Field.stTime, ref dtTime);
                          dtTimeToDB = dtTime;
                          devicesWithFailure.Add(new DeviceWithFailure() { FamilyType = dr["TYPE"].ToString(), Id_Heater = heaterId, SN_HCA = heaterSN, ErrorCode = error });

                        }

                        param = new SqlParameter[]
                          {
                          new SqlParameter("@DEVICE_ID",heaterId),
                          new SqlParameter("@DEVICE_SN", heaterSN),
                          new SqlParameter("@TYPOLOGY",typology),
                          new SqlParameter("@READING_DATE",reading.Key),
                          new SqlParameter("@READING_VALUE", nUR),
                          new SqlParameter("@FAILURE",error),
                          new SqlParameter("@FAILURE_DATE",dtTimeToDB),
                          };

                        cmdSql = new SqlCommand();
                        cmdSql.Connection = cnn;
                        cmdSql.CommandText = "spInsertNewCounterReadings";
                        cmdSql.CommandType = CommandType.StoredProcedure;
                        cmdSql.Parameters.AddRange(param);
                        try
                        {
                          cmdSql.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                          string error1 = ex.ToString();
                          log.serverLogMessage("Exception in spInsertNewCounterReadings: " + ConcSN.ToString() + " " + error1, c_Logger.eLoggingLevel._0_Debug);
                        }

                      }
                    }
                  }
                  else
                  {
                    // Every other medium is stored as typology 1 with plain measure values.
                    typology = 1;
                    SortedList<DateTime, double> readings = new SortedList<DateTime, double>();
                    string tmp = "";
                    if (packet.ReadMeasures(ref readings, true, ref tmp) == CMBusPacket.READ_MEASURE_RESULT.READ_MEASURE_RESULT_OK)
                    {
                      // For generations below 3, today's date is added with the latest value, so
                      // the current day has a stored reading.
                      if (packet.GenerationField < 3)
                      {
                        // consumo - aggiungo lettura giorno attuale
                        readings.Add(DateTime.Today, readings.Last().Value);
                      }

                      foreach (var reading in readings.Reverse())
                      {
                        double nUR = reading.Value;
                        int error = packet.Error_Field.ErrorCode;
                        object dtTimeToDB = DBNull.Value;
                        if (error > 0)
                        {
                          SEWMBUS.CUtils.ConvertTMTCTimeStampToDate2(packet.Error_Field.stTime, ref dtTime);
                          dtTimeToDB = dtTime;

                          devicesWithFailure.Add(new DeviceWithFailure() { FamilyType = dr["TYPE"].ToString(), Id_Heater = heaterId, SN_HCA = heaterSN, ErrorCode = error });
                        }

                        param = new SqlParameter[]
                          {
                          new SqlParameter("@DEVICE_ID",heaterId),
                          new SqlParameter("@DEVICE_SN", heaterSN),
                          new SqlParameter("@TYPOLOGY",typology),
                          new SqlParameter("@READING_DATE",reading.Key),
                          new SqlParameter("@READING_VALUE", nUR),
                          new SqlParameter("@FAILURE",error),
                          new SqlParameter("@FAILURE_DATE",dtTimeToDB),
                          };

                        cmdSql = new SqlCommand();
                        cmdSql.Connection = cnn;
                        cmdSql.CommandText = "spInsertNewCounterReadings";
                        cmdSql.CommandType = CommandType.StoredProcedure;
                        cmdSql.Parameters.AddRange(param);
                        try
                        {
                          cmdSql.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                          string error1 = ex.ToString();
                          log.serverLogMessage("Exception in spInsertNewCounterReadings: " + ConcSN.ToString() + " " + error1, c_Logger.eLoggingLevel._0_Debug);

                        }

                      }
                    }
                  }
                }
              }

              // The mail goes out only when the plant has notifications on and at least one
              // failure was collected, before the consumption procedures run.
              if ((bool)sltDtKeys.Rows[0]["EMAILNOTIFICA"] && (devicesWithFailure != null && devicesWithFailure.Count > 0) )
              {
                int id_Soc = (int)sltDtKeys.Rows[0]["id_Societa"];
                string NomeImpianto = (string)sltDtKeys.Rows[0]["Denomination"];
                SendEmailMeterWithFailure(id_Soc, NomeImpianto, devicesWithFailure);

              }

              // One command is reused for every apartment. Daily and weekly share the same
              // parameters: the seven days ending yesterday, e.g. today the 15th gives start 8th
              // and end 14th. Errors from these procedures are ignored.
              cmdSql = new SqlCommand();
              cmdSql.Connection = cnn;
              cmdSql.CommandType = CommandType.StoredProcedure;
              foreach (DataRow dr in sltDtKeys.Rows)
              {

                int apartmentId = (int)dr["ID_APARTMENT"];


                param = new SqlParameter[]
                {
                          new SqlParameter("@ID_APARTMENT",apartmentId),
                          new SqlParameter("@START_DATE",DateTime.Today.AddDays(-7)),
                          new SqlParameter("@END_DATE",DateTime.Today.AddDays(-1))
                };
                cmdSql.Parameters.AddRange(param);
                try
                {
                  cmdSql.CommandText = "[spInsertIntoDailyApartmentConsumption]";
                  cmdSql.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                  //gestione errore se esiste gia la tupla

                }
                try
                {
                  cmdSql.CommandText = "[spInsertIntoWeeklyApartmentConsumption]";
                  cmdSql.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                  //gestione errore se esiste gia la tupla
                }
                // Clearing is needed before the monthly call, because AddRange would otherwise add
                // a second set of same-named parameters.
                cmdSql.Parameters.Clear();
                try
                {
                  // The monthly procedure receives only the apartment and today's date as its
                  // target.
                  param = new SqlParameter[]
                     {
                          new SqlParameter("@ID_APARTMENT",apartmentId),
                          new SqlParameter("@TARGET_DATE",DateTime.Today)
                     };

                  cmdSql.Parameters.AddRange(param);
                  cmdSql.CommandText = "[spInsertIntoMonthlyApartmentConsumption]";
                  cmdSql.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                  //gestione errore se esiste gia la tupla
                }
                cmdSql.Parameters.Clear();
              }

              // The average procedure runs once per period per apartment, all with yesterday as
              // target, e.g. 4 apartments make 12 calls. The finally block clears parameters so a
              // failed call cannot leave them for the next one.
              int ImpiantoID = (int)sltDtKeys.Rows[0]["ID_PLANT"];
              DateTime targetDate = DateTime.Today.AddDays(-1);
              cmdSql = new SqlCommand();
              cmdSql.Connection = cnn;
              cmdSql.CommandText = "[spUpdateAverageConsumptionOfApartments]";
              cmdSql.CommandType = CommandType.StoredProcedure;

              foreach (PERIOD period in Enum.GetValues(typeof(PERIOD)))
              {

                foreach (DataRow dr in sltDtKeys.Rows)
                {
                  int apartmentId = (int)dr["ID_APARTMENT"];

                  param = new SqlParameter[]
                 {
                          new SqlParameter("@ID_IMP",ImpiantoID),
                          new SqlParameter("@ID_APARTMENT",apartmentId),
                          new SqlParameter("@TARGET_DATE",targetDate),
                          new SqlParameter("@PERIODIC",period.ToString())
                 };

                  cmdSql.Parameters.AddRange(param);
                  try
                  {
                    cmdSql.ExecuteNonQuery();
                  }
                  catch (Exception ex)
                  {

                  }
                  finally
                  {
                    cmdSql.Parameters.Clear();
                  }
                }


              }

              // Closed explicitly before returning. The using block also disposes the connection.
              cnn.Close();

              return true;
            }
            else
            {
              // No readings returned: the result is true, with nothing stored and no consumption
              // procedures run.
              returnVal = true;
            }
          }
          else
          {
            // The concentrator matches no plant, so the result stays false and only a log line
            // records it.
            log.serverLogMessage("Il concentratore: " + ConcSN.ToString() + ", appartiene ad un impianto NON pubblicato sul portale Web", c_Logger.eLoggingLevel._0_Debug);
            cnn.Close();
          }
      }


      // Reached only on the no-readings and unknown-concentrator paths.
      return returnVal;
    }
  }
}
