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
        dst_MSSQL = 1,
        dst_MSSQL2005 = 4,
        dst_MSSQL2008 = 6,
        dst_MSSQL2012 = 7,
        dst_MSSQL2014 = 8,
        dst_HANADB = 9,
        dst_MSSQL2016 = 10,
        dst_MSSQL2017 = 11,
        dst_MSSQL2019 = 15
    }

    public enum BoYesNoEnum
    {
        tNO = 0,
        tYES = 1
    }
}
