/*
 * A plain holder, with no logic, for the payment-form settings that
 * DataAccess.GetSagePaySettingsKeys fills from the site's settings keys, the current request and
 * the cart currency.
 */
namespace SagePayPaymentGateway
{
    /// <summary>
    /// Settings of the SagePay (Server integration) payment form.
    /// </summary>
    public class SagePaySettings
    {
        public string VendorName { get; set; }
        public string NotificationPage { get; set; }
        public string ConnectTo { get; set; }
        public bool TokenMode { get; set; }
        public string PaymentConfirmationPage { get; set; }
        /// <summary>
        /// An int flag alongside TokenMode; the tests expect 1 when token mode is on and 0 when it
        /// is off.
        /// </summary>
        public int StoreToken { get; set; }
        public string Currency { get; set; }
        public string YourSiteFQDN { get; set; }
        public string YourSiteInternalFQDN { get; set; }
        public string YourSiteInternalID { get; set; }
        public int Apply3DSecure { get; set; }
        public int ApplyAVSCV2 { get; set; }
        public int AllowGiftAid { get; set; }
        public bool SagePayMode { get; set; }
        public string SagePayTokenProfile { get; set; }
        public bool ByPassSagePayProxyPage { get; set; }
        public string SagePayProxyPage { get; set; }
        public string KenticoMajorVersion { get; set; }
    }
}
