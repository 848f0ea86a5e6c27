/*
 * A plain record, with no logic, of one SagePay transaction row; DataAccess writes it with
 * InsertTransaction and reads it back with GetTransaction and CheckForExistingTransaction.
 */
namespace SagePayPaymentGateway.FormHandling
{
    /// <summary>
    /// One SagePay transaction as recorded in the transactions table.
    /// </summary>
    public class SagePayTransaction
    {
        public string VendorTxCode { get; set; }
        public string TxType { get; set; }
        /// <summary>
        /// The tests expect this id, like Token, to be stored without its surrounding braces.
        /// </summary>
        public string VPSTxId { get; set; }
        public string SecurityKey { get; set; }
        public int TxAuthNo { get; set; }
        public string AVSCV2 { get; set; }
        public string AddressResult { get; set; }
        public string PostCodeResult { get; set; }
        public string CV2Result { get; set; }
        public int GiftAid { get; set; }
        public string ThreeDSecureStatus { get; set; }
        public string CAVV { get; set; }
        public string RelatedVendorTxCode { get; set; }
        public string Status { get; set; }
        public string AddressStatus { get; set; }
        public string PayerStatus { get; set; }
        public string CardType { get; set; }
        public string Last4Digits { get; set; }
        public string Token { get; set; }
        public int CustomerID { get; set; }
        public int OrderID { get; set; }
        public int SiteID { get; set; }
        public string SiteName { get; set; }
        public string SagePayResponse { get; set; }
        public string CustomerBillingName { get; set; }
        /// <summary>
        /// Tells apart the rows for one VendorTxCode; the values used are REGISTRATION,
        /// NOTIFICATION and NOTIFICATION-TOKEN, and GetTransaction looks a row up by code and
        /// source.
        /// </summary>
        public string TransactionSource { get; set; }
        public string StatusDetail { get; set; }
    }
}
