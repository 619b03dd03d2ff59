/*
 * Generic record pairing a table name and unique id with typed data.
 */
namespace DalreMex
{
    public class DynamicObject<T>
    {
        public string tablename { get; set; }

        public string uniqueid { get; set; }

        public T data { get; set; }
    }
}
