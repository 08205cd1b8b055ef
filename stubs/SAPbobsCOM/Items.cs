// Stand-in for SAP Business One's DI API (SAPbobsCOM): an item's stock, read from OITM and, by
// warehouse, from OITW.
using System;
using System.Data;

namespace SAPbobsCOM
{
    public class Items
    {
        private Company company;

        internal Items(Company company)
        {
            this.company = company;
            WhsInfo = new ItemWarehouseInfo();
        }

        public double QuantityOnStock { get; private set; }
        public ItemWarehouseInfo WhsInfo { get; private set; }

        /// <summary>
        /// Only OnHand and the per-warehouse stock are loaded, where the DI API's GetByKey fills
        /// the whole item.
        /// </summary>
        public bool GetByKey(string itemCode)
        {
            var item = company.Query("SELECT OnHand FROM OITM WHERE ItemCode = @p0", itemCode);
            if (item.Rows.Count == 0)
            {
                return false;
            }
            QuantityOnStock = Convert.ToDouble(item.Rows[0][0]);
            WhsInfo.warehouses = company.Query("SELECT WhsCode, OnHand FROM OITW WHERE ItemCode = @p0", itemCode);
            return true;
        }
    }

    public class ItemWarehouseInfo
    {
        internal DataTable warehouses = new DataTable();
        private int line;

        public int Count
        {
            get { return warehouses.Rows.Count; }
        }

        public string WarehouseCode
        {
            get { return (string)warehouses.Rows[line]["WhsCode"]; }
        }

        public double InStock
        {
            get { return Convert.ToDouble(warehouses.Rows[line]["OnHand"]); }
        }

        public void SetCurrentLine(int lineNum)
        {
            line = lineNum;
        }
    }
}
