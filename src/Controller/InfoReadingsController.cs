/*
 * Web API GET endpoint that counts how many readings were recorded yesterday by heaters attached
 * to the concentrator with serial number sn, and returns the count as text. A new connection is
 * opened on each request, using the connection string that CDBSql builds, and it is disposed when
 * the using block ends.
 */
using WeldaRio.DBSqlUtils;
using System;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace WeldaRio.Controller
{
    public class InfoReadingsController : ApiController
    {
        public string Get(string sn)
        {
            int readings = 0;

            using (System.Data.SqlClient.SqlConnection cn = new System.Data.SqlClient.SqlConnection(CDBSql.Construct_SQL_SERVER_ConnectionString()))
            {
                cn.Open();

                // This is midnight at the start of yesterday, local time, and the query compares
                // ReadingDate to it with equality.
                DateTime yesterday = DateTime.Today.AddDays(-1);

                // A reading counts only when both its device id and its serial number match a
                // heater row, and that heater's ConcSN names concentrator sn.
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("SELECT count (t_HcaReadings.DeviceID) " +
                    "FROM t_HcaReadings inner join t_heaters on (t_HcaReadings.DeviceID = t_heaters.id_Heater and t_HcaReadings.DeviceSN = t_heaters.SN) " +
                    "inner join t_Concs on t_heaters.ConcSN = t_Concs.SN WHERE t_HcaReadings.ReadingDate = @yesterday AND t_Concs.SN = @sn", cn);
                cmd.Parameters.AddWithValue("@yesterday", yesterday);
                // A null sn is sent as DBNull, so the SN equality matches no row and the count is
                // 0.
                cmd.Parameters.AddWithValue("@sn", (object)sn ?? System.DBNull.Value);

                var resQry = cmd.ExecuteScalar();

                if (resQry != System.DBNull.Value)
                    readings = (int)resQry;

                cn.Close();
            }

            // For example, a count of 5 returns "Readings:  5", with two spaces.
            return "Readings:  " + readings.ToString();
        }
    }
}
