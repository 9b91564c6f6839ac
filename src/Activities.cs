/*
 * Reads and writes one project's Activities rows through DataAccess, using the same filtered
 * SELECT for both, so the saved table matches the loaded one.
 */
using OnTime.DataSchema;
using System.Data.SqlClient;

namespace OnTime.DataAccessLayer
{
    public class Activities : BaseDataObject
    {
        private static SqlCommand GetCommand(int projectID)
        {
            SqlCommand cmd = DataAccess.CreateCommand("SELECT * FROM Activities WHERE ProjectID=@ProjectID");
            DataAccess.AddParameter(cmd, "@ProjectID", projectID);
            return cmd;
        }
        public static DsActivities LoadActivities(int projectID)
        {
            //Create empty schema
            DsActivities ds = new DsActivities();
            //Load data
            DataAccess.LoadData(GetCommand(projectID), ds.Activities);
            //return
            return ds;
        }
        /// <summary>
        /// projectID only shapes the SELECT that the command builder works from, and every changed
        /// row in ds.Activities is written.
        /// </summary>
        public static void SaveActivities(DsActivities ds, int projectID)
        {
            DataAccess.SaveData(GetCommand(projectID), ds.Activities);
        }
    }
}
