/*
 * Reads and writes one user's time reports for one day, and runs direct queries and commands for
 * the report screens. The filtered SELECT feeds both load and save, while the join queries return
 * untyped sets and the insert and delete go straight to ExecuteSQL.
 */
using OnTime.DataSchema;
using System;
using System.Data;
using System.Data.SqlClient;

namespace OnTime.DataAccessLayer
{
    public class TimeReports : BaseDataObject
    {
        /// <summary>
        /// ReportDate is compared by equality, so reportDate must carry the same time part as the
        /// stored values. The user is matched through the Assignments subquery.
        /// </summary>
        private static SqlCommand GetCommand(int userID, DateTime reportDate)
        {
            SqlCommand cmd = DataAccess.CreateCommand("SELECT * FROM TimeReports WHERE ReportDate=@ReportDate AND AssignmentID IN (SELECT AssignmentID FROM Assignments WHERE ProjectUserID=@ProjectUserID)");
            DataAccess.AddParameter(cmd, "@ProjectUserID", userID);
            DataAccess.AddParameter(cmd, "@ReportDate", reportDate);
            return cmd;
        }
        public static DsTimeReports LoadTimeReports(int userID, DateTime reportDate)
        {
            //Create empty schema
            DsTimeReports ds = new DsTimeReports();
            //Load data
            DataAccess.LoadData(GetCommand(userID, reportDate), ds.TimeReports);
            //return
            return ds;
        }
        public static void SaveTimeReports(DsTimeReports ds, int userID, DateTime reportDate)
        {
            DataAccess.SaveData(GetCommand(userID,reportDate), ds.TimeReports);
        }



        /// <summary>
        /// Returns a plain DataSet whose single table gets the adapter's default name, with one row
        /// per assignment of the user.
        /// </summary>
        public static DataSet LoadActivitiesAssignedToUser(int userID)
        {
            SqlCommand cmd = DataAccess.CreateCommand("SELECT AssignmentID, ActivityName FROM Activities a JOIN Assignments s ON a.ActivityID = s.ActivityID WHERE ProjectUserID=@ProjectUserID");
            DataAccess.AddParameter(cmd, "@ProjectUserID", userID);
            return DataAccess.LoadData(cmd);
        }
        /// <summary>
        /// Joins activities, assignments and reports to give the name, amount and notes for each
        /// report row of that user and day.
        /// </summary>
        public static DataSet LoadDailyReportedActivities(int userID, DateTime reportDate)
        {
            SqlCommand cmd = DataAccess.CreateCommand("SELECT TimeReportID, ActivityName, ReportedTimeAmount, Notes FROM Activities a JOIN Assignments s ON a.ActivityID = s.ActivityID JOIN TimeReports t ON s.AssignmentID = t.AssignmentID WHERE ReportDate=@ReportDate AND ProjectUserID=@ProjectUserID");
            DataAccess.AddParameter(cmd, "@ProjectUserID", userID);
            DataAccess.AddParameter(cmd, "@ReportDate", reportDate); 
            return DataAccess.LoadData(cmd);
        }
        public static void InsertTimeReport(int assignmentID, DateTime reportDate, decimal amount, string notes)
        {
            SqlCommand cmd = DataAccess.CreateCommand("INSERT INTO TimeReports (AssignmentID, ReportDate, ReportedTimeAmount, Notes) VALUES (@AssignmentID, @ReportDate, @Amount, @Notes)");
            DataAccess.AddParameter(cmd, "@AssignmentID", assignmentID);
            DataAccess.AddParameter(cmd, "@ReportDate", reportDate);
            DataAccess.AddParameter(cmd, "@Amount", amount);
            // A null note becomes DBNull with an explicit DbType, since type inference rejects
            // both null and DBNull.
            DataAccess.AddParameter(cmd, "@Notes", (object)notes ?? DBNull.Value, DbType.String);
            DataAccess.ExecuteSQL(cmd);
        }
        public static void DeleteTimeReport(int timeReportID)
        {
            SqlCommand cmd = DataAccess.CreateCommand("DELETE FROM TimeReports WHERE TimeReportID=@TimeReportID");
            DataAccess.AddParameter(cmd, "@TimeReportID", timeReportID);
            // The affected-row count is ignored, so deleting an ID that does not exist passes
            // without error.
            DataAccess.ExecuteSQL(cmd);
        }
    }
}
