/*
 * Loads every Projects row into a typed set and writes its pending changes back, both through the
 * same unfiltered SELECT, so the command builder derives the writes from the loaded shape.
 */
using OnTime.DataSchema;
using System.Data.SqlClient;

namespace OnTime.DataAccessLayer
{
    public class Projects : BaseDataObject
    {
        public static DsProjects LoadProjects()
        {
            //Create empty schema
            DsProjects ds = new DsProjects();
            //Load data
            string sql = "SELECT * FROM Projects";
            DataAccess.LoadData(sql, ds.Projects);
            //return
            return ds;
        }
        public static void SaveProjects(DsProjects ds)
        {
            string sql = "SELECT * FROM Projects";
            DataAccess.SaveData(sql, ds.Projects);
        }
    }
}
