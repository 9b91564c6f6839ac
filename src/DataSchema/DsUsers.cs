using System.Data;

namespace OnTime.DataSchema
{
    public class DsUsers : DataSet
    {
        public DsUsers()
        {
            //One table, its columns come from the database when it is filled
            Tables.Add("ProjectUsers");
        }
        public DataTable ProjectUsers
        {
            get { return Tables["ProjectUsers"]; }
        }
    }
}
