using System.Data;

namespace OnTime.DataSchema
{
    public class DsActivities : DataSet
    {
        public DsActivities()
        {
            //One table, its columns come from the database when it is filled
            Tables.Add("Activities");
        }
        public DataTable Activities
        {
            get { return Tables["Activities"]; }
        }
    }
}
