/*
 * Empty base class that the table data classes derive from, holding no state or behavior.
 */
namespace OnTime.DataAccessLayer
{
    public class BaseDataObject
    {
        public BaseDataObject() { }
    }
}
