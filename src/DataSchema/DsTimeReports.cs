using System.Data;

namespace OnTime.DataSchema
{
    public class DsTimeReports : DataSet
    {
        public DsTimeReports()
        {
            //One table, its columns come from the database when it is filled
            Tables.Add("TimeReports");
        }
        public DataTable TimeReports
        {
            get { return Tables["TimeReports"]; }
        }
    }
}
