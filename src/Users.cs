/*
 * Loads and saves every ProjectUsers row through the shared SELECT pattern, and checks a name and
 * password pair against that table.
 */
using OnTime.DataSchema;
using System;
using System.Data.SqlClient;

namespace OnTime.DataAccessLayer
{
    public class Users : BaseDataObject
    {
        public static DsUsers LoadUsers()
        {
            //Create empty schema
            DsUsers ds = new DsUsers();
            //Load data
            string sql = "SELECT * FROM ProjectUsers";
            DataAccess.LoadData(sql, ds.ProjectUsers);
            //return
            return ds;
        }
        public static void SaveUsers(DsUsers ds)
        {
            string sql = "SELECT * FROM ProjectUsers";
            DataAccess.SaveData(sql, ds.ProjectUsers);
        }


        /// <summary>
        /// Returns the matching ProjectUserID, or -1 when no row matches or the column is NULL. If
        /// several rows match, ExecuteScalar takes the first, and a null userName or password fails
        /// in type inference before the query runs.
        /// </summary>
        public static int AuthenticateUser(string userName, string password)
        {
            SqlCommand cmd = DataAccess.CreateCommand("SELECT ProjectUserID FROM ProjectUsers WHERE ProjectUserName=@UserName AND ProjectUserPassword=@Password");
            DataAccess.AddParameter(cmd, "@UserName", userName);
            DataAccess.AddParameter(cmd, "@Password", password);
            object obj = DataAccess.LoadValue(cmd);
            if (obj == null || obj == DBNull.Value)
                return -1;
            else
                return Convert.ToInt32(obj);
        }
    }
}
