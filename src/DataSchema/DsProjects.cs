using System.Data;

namespace OnTime.DataSchema
{
    public class DsProjects : DataSet
    {
        public DsProjects()
        {
            //One table, its columns come from the database when it is filled
            Tables.Add("Projects");
        }
        public DataTable Projects
        {
            get { return Tables["Projects"]; }
        }
    }
}
