// Stand-in for the ADO (ADODB) COM library of Windows: a Recordset that runs the given SQL unchanged
// on the MariaDB database of the Subiekt GT stand-in (InsERT.cs) and buffers its rows.
using System;
using System.Collections.Generic;
using MySqlConnector;

namespace ADODB
{
    public enum ObjectStateEnum
    {
        adStateClosed = 0,
        adStateOpen = 1
    }

    public class Connection
    {
        internal MySqlConnection db;

        internal Connection(MySqlConnection db)
        {
            this.db = db;
        }
    }

    public class Field
    {
        public string Name { get; internal set; }
        public object Value { get; internal set; }
    }

    public class Fields
    {
        private readonly string[] names;
        private readonly object[] values;

        internal Fields(string[] names, object[] values)
        {
            this.names = names;
            this.values = values;
        }

        public int Count => names.Length;

        /// <summary>
        /// By position or by column name; names are compared without regard to case, as in ADO.
        /// </summary>
        public Field this[object index]
        {
            get
            {
                int i = index is string name ? Array.FindIndex(names, n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) : Convert.ToInt32(index);
                if (i < 0 || i >= names.Length)
                    throw new IndexOutOfRangeException("Brak kolumny " + index);
                return new Field { Name = names[i], Value = values[i] };
            }
        }
    }

    public class Recordset
    {
        private string[] names;
        private List<object[]> rows;
        private int position;

        public int State { get; private set; } = (int)ObjectStateEnum.adStateClosed;

        /// <summary>
        /// Takes only the source and the connection, unlike ADO's Recordset.Open, which also
        /// accepts optional cursor type, lock type and options. Here all rows are read into memory
        /// at once.
        /// </summary>
        public void Open(object Source, object ActiveConnection)
        {
            using (var command = new MySqlCommand((string)Source, ((Connection)ActiveConnection).db))
            using (var reader = command.ExecuteReader())
            {
                names = new string[reader.FieldCount];
                for (int i = 0; i < names.Length; i++)
                    names[i] = reader.GetName(i);
                rows = new List<object[]>();
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    rows.Add(values);
                }
            }
            position = 0;
            State = (int)ObjectStateEnum.adStateOpen;
        }

        public bool EOF => position >= rows.Count;

        public Fields Fields => new Fields(names, rows[position]);

        public void MoveNext()
        {
            position++;
        }

        public void Close()
        {
            rows = null;
            State = (int)ObjectStateEnum.adStateClosed;
        }
    }
}
