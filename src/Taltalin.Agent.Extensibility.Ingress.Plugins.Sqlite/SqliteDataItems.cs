namespace Taltalin.Agent.Extensibility.Ingress.Plugins.Sqlite
{
    /// <summary>
    /// One column of a read row: its name, its value (null for SQL NULL) and the SQLite type name.
    /// </summary>
    public class SqliteDataItems
    {
        public string Name { get; set; }

        public object Value { get; set; }

        public string DataType { get; set; }
    }
}
