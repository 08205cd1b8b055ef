// Stand-in for SAP Business One's DI API (SAPbobsCOM): a query's rows, and the fields of a row.
using System;
using System.Data;

namespace SAPbobsCOM
{
    public class Recordset
    {
        private Company company;
        private DataTable table = new DataTable();
        private int row;

        internal Recordset(Company company)
        {
            this.company = company;
            Fields = new Fields(() => table.Columns.Count, index =>
            {
                var column = index is int ? table.Columns[(int)index] : table.Columns[(string)index];
                return new Field(column.ColumnName, () => EoF ? null : table.Rows[row][column], null);
            });
        }

        public Fields Fields { get; private set; }

        public bool EoF
        {
            get { return row >= table.Rows.Count; }
        }

        public void DoQuery(string queryStr)
        {
            table = company.Query(queryStr);
            row = 0;
        }

        /// <summary>
        /// Only forward reading is offered; the DI API recordset also has RecordCount, MoveFirst,
        /// MovePrevious and BoF.
        /// </summary>
        public void MoveNext()
        {
            row++;
        }
    }

    public class Fields
    {
        private Func<int> count;
        private Func<object, Field> item;

        internal Fields(Func<int> count, Func<object, Field> item)
        {
            this.count = count;
            this.item = item;
        }

        public int Count
        {
            get { return count(); }
        }

        public Field Item(object index)
        {
            return item(index);
        }
    }

    public class Field
    {
        private Func<object> getValue;
        private Action<object> setValue;

        internal Field(string name, Func<object> getValue, Action<object> setValue)
        {
            Name = name;
            this.getValue = getValue;
            this.setValue = setValue;
        }

        public string Name { get; private set; }

        public object Value
        {
            get { return getValue(); }
            set { setValue(value); }
        }
    }
}
