// Stand-in for SAP Business One's DI API (SAPbobsCOM): sales orders, quotations and credit notes,
// each written on Add into its header and line tables of the company database, one column for each
// property that was set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace SAPbobsCOM
{
    public abstract class DocumentValues
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();

        protected T Get<T>([CallerMemberName] string name = null)
        {
            return values.ContainsKey(name) ? (T)values[name] : default(T);
        }

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            values[name] = value is Enum ? Convert.ToInt32(value) : value;
        }

        internal XElement Row()
        {
            return new XElement("row", values.Select(v => new XElement(v.Key, v.Value)));
        }
    }

    public class Documents : DocumentValues
    {
        private Company company;
        private BoObjectTypes objectType;
        private string headerTable;
        private string lineTable;

        internal Documents(Company company, BoObjectTypes objectType)
        {
            this.company = company;
            this.objectType = objectType;
            headerTable = objectType == BoObjectTypes.oOrders ? "ORDR" : objectType == BoObjectTypes.oQuotations ? "OQUT" : "ORIN";
            lineTable = objectType == BoObjectTypes.oOrders ? "RDR1" : objectType == BoObjectTypes.oQuotations ? "QUT1" : "RIN1";
            Lines = new Document_Lines();
            UserFields = new UserFields(values);
        }

        public Document_Lines Lines { get; private set; }
        public UserFields UserFields { get; private set; }

        public string CardCode { get { return Get<string>(); } set { Set(value); } }
        public string ShipToCode { get { return Get<string>(); } set { Set(value); } }
        public DateTime DocDate { get { return Get<DateTime>(); } set { Set(value); } }
        public DateTime DocDueDate { get { return Get<DateTime>(); } set { Set(value); } }
        public int SalesPersonCode { get { return Get<int>(); } set { Set(value); } }
        public int DocumentsOwner { get { return Get<int>(); } set { Set(value); } }
        public string DocCurrency { get { return Get<string>(); } set { Set(value); } }
        public int TransportationCode { get { return Get<int>(); } set { Set(value); } }
        public BoYesNoEnum Confirmed { get { return (BoYesNoEnum)Get<int>(); } set { Set(value); } }
        public string Reference1 { get { return Get<string>(); } set { Set(value); } }
        public double DiscountPercent { get { return Get<double>(); } set { Set(value); } }
        public string Comments { get { return Get<string>(); } set { Set(value); } }
        public string NumAtCard { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// The XML holds only the properties that were set, with enum values as numbers, where the
        /// DI API's GetAsXML holds every field of the object.
        /// </summary>
        public string GetAsXML()
        {
            var admInfo = new XElement("AdmInfo", new XElement("Object", (int)objectType));
            var lines = new XElement(lineTable, Lines.All().Select(line => line.Row()));
            return new XElement("BOM", new XElement("BO", admInfo, new XElement(headerTable, Row()), lines)).ToString();
        }

        /// <summary>
        /// Writes the document with the next DocEntry and DocNum. Returns 0, or -1 with the reason
        /// as the company's last error, and then nothing of the document stays.
        /// </summary>
        public int Add()
        {
            var next = company.Query("SELECT COALESCE(MAX(DocEntry), 0) + 1, COALESCE(MAX(DocNum), 0) + 1 FROM " + headerTable).Rows[0];
            var docEntry = Convert.ToInt32(next[0]);
            try
            {
                // A set CardCode is the only check; the rows go in as given, without the
                // validation, totals, stock updates or numbering series that the DI API applies.
                if (CardCode == null)
                {
                    throw new InvalidOperationException("No customer (CardCode) set on the document");
                }
                var header = new Dictionary<string, object>(values);
                header["DocEntry"] = docEntry;
                header["DocNum"] = Convert.ToInt32(next[1]);
                Insert(headerTable, header);
                var lineNum = 0;
                foreach (var line in Lines.All())
                {
                    var row = new Dictionary<string, object>(line.values);
                    row["DocEntry"] = docEntry;
                    row["LineNum"] = lineNum++;
                    Insert(lineTable, row);
                }
            }
            catch (Exception e)
            {
                company.Execute("DELETE FROM " + lineTable + " WHERE DocEntry = @p0", docEntry);
                company.Execute("DELETE FROM " + headerTable + " WHERE DocEntry = @p0", docEntry);
                return company.SetLastError(-1, e.Message);
            }
            company.newObjectKey = docEntry.ToString();
            return company.SetLastError(0, "");
        }

        private void Insert(string table, Dictionary<string, object> row)
        {
            var parameters = string.Join(", ", row.Keys.Select((name, i) => "@p" + i));
            company.Execute("INSERT INTO " + table + " (" + string.Join(", ", row.Keys) + ") VALUES (" + parameters + ")", row.Values.ToArray());
        }
    }

    public class Document_Lines : DocumentValues
    {
        private List<Document_Lines> added = new List<Document_Lines>();

        public string ItemCode { get { return Get<string>(); } set { Set(value); } }
        public BoYesNoEnum BackOrder { get { return (BoYesNoEnum)Get<int>(); } set { Set(value); } }
        public double Quantity { get { return Get<double>(); } set { Set(value); } }
        public double UnitPrice { get { return Get<double>(); } set { Set(value); } }
        public double Price { get { return Get<double>(); } set { Set(value); } }
        public double DiscountPercent { get { return Get<double>(); } set { Set(value); } }
        public string WarehouseCode { get { return Get<string>(); } set { Set(value); } }
        public string ShipToCode { get { return Get<string>(); } set { Set(value); } }
        public string CostingCode { get { return Get<string>(); } set { Set(value); } }
        public string CostingCode2 { get { return Get<string>(); } set { Set(value); } }
        public string CostingCode3 { get { return Get<string>(); } set { Set(value); } }
        public string CostingCode4 { get { return Get<string>(); } set { Set(value); } }
        public string CostingCode5 { get { return Get<string>(); } set { Set(value); } }
        public string Currency { get { return Get<string>(); } set { Set(value); } }
        public int BaseEntry { get { return Get<int>(); } set { Set(value); } }
        public int BaseLine { get { return Get<int>(); } set { Set(value); } }
        public int BaseType { get { return Get<int>(); } set { Set(value); } }

        /// <summary>
        /// Keeps the current line and starts the next.
        /// </summary>
        public void Add()
        {
            added.Add(new Document_Lines { values = values });
            values = new Dictionary<string, object>();
        }

        internal IEnumerable<Document_Lines> All()
        {
            return values.Count == 0 ? added : added.Concat(new[] { this });
        }
    }

    public class UserFields
    {
        internal UserFields(Dictionary<string, object> values)
        {
            // Item takes only a field name here, since a position throws InvalidCastException;
            // Count counts only the U_ values already set, reading an unset one throws
            // KeyNotFoundException, and setting any name adds it, where in the DI API Fields holds
            // every user field defined for the table.
            Fields = new Fields(() => values.Keys.Count(name => name.StartsWith("U_")), name => new Field((string)name, () => values[(string)name], value => values[(string)name] = value));
        }

        public Fields Fields { get; private set; }
    }
}
