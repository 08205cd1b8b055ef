namespace ZenlaNor.Classes
{
    /// <summary>
    /// The result of posting one document to SAP Business One, written as JSON beside the file.
    /// </summary>
    public class DocumentResult
    {
        public bool erpStatusForSubmittedDocument;
        public string messageReceivedFromERP;
        public string allocatedDocumentNumber;
        public string telrenixDocumentType;
        public string telrenixDocumentNumber;
        public string erpServerTimeStamp;
        public string responseErrorCode;
        public string responseErrorMessage;
        public string erpUser;
        public string customer;
    }
}
