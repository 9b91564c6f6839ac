using System.Data;

namespace OnTime.DataSchema
{
    public class DsAssignments : DataSet
    {
        public DsAssignments()
        {
            //One table, its columns come from the database when it is filled
            Tables.Add("Assignments");
        }
        public DataTable Assignments
        {
            get { return Tables["Assignments"]; }
        }
    }
}
