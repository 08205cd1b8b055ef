// Stand-in for SAP Business One's DI API (SAPbobsCOM): the enumerations ZenlaNor names.
namespace SAPbobsCOM
{
    public enum BoObjectTypes
    {
        oItems = 4,
        oCreditNotes = 14,
        oOrders = 17,
        oQuotations = 23,
        BoRecordset = 300
    }

    public enum BoDataServerTypes
    {
        dst_MSSQL,
        dst_MSSQL2005,
        dst_MSSQL2008,
        dst_MSSQL2012,
        dst_MSSQL2014,
        dst_MSSQL2016,
        dst_MSSQL2017,
        dst_MSSQL2019,
        dst_HANADB
    }

    public enum BoYesNoEnum
    {
        tNO = 0,
        tYES = 1
    }
}
