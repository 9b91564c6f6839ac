/*
 * Reads and writes one activity's Assignments rows through DataAccess, using the same filtered
 * SELECT for both, so the saved table matches the loaded one.
 */
using OnTime.DataSchema;
using System.Data.SqlClient;

namespace OnTime.DataAccessLayer
{
    public class Assignments : BaseDataObject
    {
        private static SqlCommand GetCommand(int activityID)
        {
            SqlCommand cmd = DataAccess.CreateCommand("SELECT * FROM Assignments WHERE ActivityID=@ActivityID");
            DataAccess.AddParameter(cmd, "@ActivityID", activityID);
            return cmd;
        }
        public static DsAssignments LoadAssignments(int activityID)
        {
            //Create empty schema
            DsAssignments ds = new DsAssignments();
            //Load data
            DataAccess.LoadData(GetCommand(activityID), ds.Assignments);
            //return
            return ds;
        }
        /// <summary>
        /// Only rows with pending changes in ds.Assignments are written, and activityID just shapes
        /// the SELECT that the builder derives its commands from.
        /// </summary>
        public static void SaveAssignments(DsAssignments ds, int activityID)
        {
            DataAccess.SaveData(GetCommand(activityID), ds.Assignments);
        }
    }
}
