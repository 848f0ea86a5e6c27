/*
 * Reads and writes SagePay transaction rows in a Kentico custom table, and builds the per-site
 * gateway settings from Kentico settings keys. Each transaction is added as a new row and never
 * updated in place. Lookups therefore take either the newest matching row by ItemCreatedWhen or
 * the first match on VendorTxCode and TransactionSource. InsertTransaction stores Token and
 * VPSTxId without surrounding braces, and the token lookup trims braces from its input the same
 * way so the values compare equal. A stored-card token is retired when RemoveToken adds a row with
 * a null token, which GetToken then finds as the newest row and reports as no token.
 */
using System.Collections.Specialized;
using System.Linq;
using CMS.Ecommerce;
using CMS.Helpers;
using CMS.SiteProvider;
using GarneVia.SagePay;
using SagePayPaymentGateway;
using CMS.DataEngine;
using System.Data;
using System;
using System.Collections.Generic;
using SagePayPaymentGateway.FormHandling;
using CMS.CustomTables;
using System.Text;
using System.Linq.Expressions;
using System.Xml.Serialization;

namespace GarneVia.SagePay
{
    /// <summary>
    /// Static helpers over one transaction table; the only shared state is the table itself.
    /// </summary>
    public static class DataAccess
    {
        /// <summary>
        /// Code name of the custom table used by every CustomTableItemProvider and CustomTableItem
        /// call; CheckForExistingTransaction names its table separately and does not use this
        /// constant.
        /// </summary>
        private const string TransactionTable = "customtable.SagePayTransactions";

        /// <summary>
        /// Builds a fresh settings object for the current site and request on each call, mixing
        /// site settings keys, request values, the cart's currency and fixed values.
        /// </summary>
        public static SagePaySettings GetSagePaySettingsKeys(ShoppingCartInfo ShoppingCart)
        {
            var settings = new SagePaySettings();

            settings.VendorName = SettingsKeyInfoProvider.GetValue("GarneViaSagePayVendorName", SiteContext.CurrentSiteID);
            // Leading slashes and tildes are stripped before one slash is added, so
            // "~/notify.aspx", "/notify.aspx" and "notify.aspx" all become "/notify.aspx".
            settings.NotificationPage = "/" + SettingsKeyInfoProvider.GetValue("GarneViaSagePayNotifyUrl", SiteContext.CurrentSiteID).TrimStart('/', '~');
            // The boolean live-mode key is turned into the string the gateway settings expect:
            // true gives "LIVE", false gives "TEST".
            settings.ConnectTo = SettingsKeyInfoProvider.GetBoolValue("GarneViaSagePayLiveMode", SiteContext.CurrentSiteID) ? "LIVE" : "TEST";
            settings.TokenMode = SettingsKeyInfoProvider.GetBoolValue("GarneViaSagePayUseTokenMode", SiteContext.CurrentSiteID);
            settings.PaymentConfirmationPage = "/" + SettingsKeyInfoProvider.GetValue("GarneViaSagePayOrderConfirmationUrl", SiteContext.CurrentSiteID).TrimStart('/', '~');
            // Numeric copy of TokenMode, 1 when token mode is on and 0 otherwise, so the two
            // always agree.
            settings.StoreToken = settings.TokenMode ? 1 : 0;
            settings.Currency = ShoppingCart.Currency.CurrencyCode;

            var uriBuilder = new UriBuilder(RequestContext.CurrentDomain);
            uriBuilder.Scheme = RequestContext.CurrentScheme;
            // A port of -1 leaves the port out of the built URI, so the public address is just the
            // request scheme plus the current domain.
            uriBuilder.Port = -1;

            // UriBuilder output ends with a slash after the host, which is trimmed here so later
            // code can append paths that start with "/".
            settings.YourSiteFQDN = uriBuilder.ToString().TrimEnd('/');
            settings.YourSiteInternalFQDN = RequestContext.CurrentDomain.TrimEnd('/');
            settings.YourSiteInternalID = SiteContext.CurrentSiteID.ToString();
            // These flags and the token profile are fixed values here and are not read from
            // settings keys.
            settings.Apply3DSecure = 0;
            settings.ApplyAVSCV2 = 0;
            settings.AllowGiftAid = 0;
            settings.SagePayMode = true;
            settings.SagePayTokenProfile = "LOW";
            // Inverted: the setting says whether to use the proxy, while the property says whether
            // to bypass it.
            settings.ByPassSagePayProxyPage = !SettingsKeyInfoProvider.GetBoolValue("GarneViaSagePayUseProxy", SiteContext.CurrentSiteID);
            settings.SagePayProxyPage = SettingsKeyInfoProvider.GetValue("GarneViaSagePayProxyPageUrl", SiteContext.CurrentSiteID);

            // Read without a site ID, so this is the global database version key.
            var version = SettingsKeyInfoProvider.GetValue("CMSDBVersion");
            // Keeps only the text before the first dot; a value with no dot is kept whole.
            settings.KenticoMajorVersion = version.Split('.')[0];

            return settings;
        }

        /// <summary>
        /// Returns a card description and last four digits for a stored token, or null when no
        /// successful token notification row exists for it.
        /// </summary>
        public static NameValueCollection GetPaymentCardDetailsForTokenTransaction(string Token)
        {
            NameValueCollection card = null;

            // Takes only the newest row whose source is NOTIFICATION-TOKEN and whose status is OK.
            // Braces are trimmed from the token because InsertTransaction stores tokens without
            // them. Token must not be null, or Trim throws.
            var transactionItem = CustomTableItemProvider.GetItems(TransactionTable, string.Format("[Token]='{0}' AND [TransactionSource] = 'NOTIFICATION-TOKEN' AND [Status] = 'OK'", Common.SQLSafe(Token.Trim('{', '}'))), "[ItemCreatedWhen] desc", 1).FirstObject;

            if (transactionItem != null)
            {
                var transactionCard = transactionItem.GetStringValue("CardType", "");

                string cardDescription = string.Empty;

                // Maps the stored card type code to a display name. Codes are matched exactly, so
                // a lower-case or unlisted code falls through to "Unknown".
                switch (transactionCard) {
                     case "VISA":
                        cardDescription = "Visa Credit";
                        break;
                    case "MC":
                        cardDescription = "MasterCard Credit";
                        break;
                    case "DELTA":
                        cardDescription = "Visa Debit / Delta";
                        break;
                    case "MAESTRO":
                        cardDescription = "UK Maestro";
                        break;
                    case "UKE":
                        cardDescription = "Visa Electron";
                        break;
                    case "AMEX":
                        cardDescription = "American Express";
                        break;
                    case "DC":
                        cardDescription = "Diner’s Club";
                        break;
                    case "JCB":
                        cardDescription = "JCB";
                        break;
                    case "LASER":
                        cardDescription = "Laser (LASER)";
                        break;
                    default:
                        cardDescription = "Unknown";
                        break;
                }

                // The collection is created only when a row is found, so callers must treat null
                // as meaning no usable stored card.
                card = new NameValueCollection();
                card.Add("CardType", cardDescription);
                card.Add("Last4Digits", transactionItem.GetStringValue("Last4Digits", ""));
            }

            return card;
        }

        /// <summary>
        /// Resolves the Kentico order linked to a transaction; returns null only when no row has
        /// this VendorTxCode. A row with no OrderID passes 0 to the order provider.
        /// </summary>
        public static OrderInfo GetOrderInfo(string VendorTxCode)
        {
            // Takes the first row with this code whatever its source, so with several rows per
            // code the one returned is not chosen by date.
            var transaction = CustomTableItemProvider.GetItems(TransactionTable, string.Format("[VendorTxCode]='{0}'", Common.SQLSafe(VendorTxCode))).FirstObject;

            if (transaction != null)
            {
                return OrderInfoProvider.GetOrderInfo(transaction.GetIntegerValue("OrderID", 0));
            }

            return null;
        }

        /// <summary>
        /// Copies every field of the transaction into a new table row and inserts it; returns true
        /// on success and false if the insert throws.
        /// </summary>
        public static bool InsertTransaction(SagePayTransaction SagePayTransaction)
        {
            CustomTableItem transaction = CustomTableItem.New(TransactionTable);

            transaction.SetValue("VendorTxCode", SagePayTransaction.VendorTxCode);
            transaction.SetValue("TxType", SagePayTransaction.TxType);
            // Braces are trimmed only from a non-empty value; null or empty is stored unchanged,
            // so Trim is never called on null.
            transaction.SetValue("VPSTxId", string.IsNullOrEmpty(SagePayTransaction.VPSTxId) ? SagePayTransaction.VPSTxId : SagePayTransaction.VPSTxId.Trim('{', '}'));
            transaction.SetValue("SecurityKey", SagePayTransaction.SecurityKey);
            transaction.SetValue("TxAuthNo", SagePayTransaction.TxAuthNo);
            transaction.SetValue("AVSCV2", SagePayTransaction.AVSCV2);
            transaction.SetValue("AddressResult", SagePayTransaction.AddressResult);
            transaction.SetValue("PostCodeResult", SagePayTransaction.PostCodeResult);
            transaction.SetValue("CV2Result", SagePayTransaction.CV2Result);
            transaction.SetValue("GiftAid", SagePayTransaction.GiftAid);
            transaction.SetValue("ThreeDSecureStatus", SagePayTransaction.ThreeDSecureStatus);
            transaction.SetValue("CAVV", SagePayTransaction.CAVV);
            transaction.SetValue("RelatedVendorTxCode", SagePayTransaction.RelatedVendorTxCode);
            transaction.SetValue("Status", SagePayTransaction.Status);
            transaction.SetValue("AddressStatus", SagePayTransaction.AddressStatus);
            transaction.SetValue("PayerStatus", SagePayTransaction.PayerStatus);
            transaction.SetValue("CardType", SagePayTransaction.CardType);
            transaction.SetValue("Last4Digits", SagePayTransaction.Last4Digits);
            // Tokens are stored without braces so the lookups that trim their input match them
            // exactly.
            transaction.SetValue("Token", string.IsNullOrEmpty(SagePayTransaction.Token) ? SagePayTransaction.Token : SagePayTransaction.Token.Trim('{', '}'));
            transaction.SetValue("CustomerID", SagePayTransaction.CustomerID);
            transaction.SetValue("OrderID", SagePayTransaction.OrderID);
            transaction.SetValue("SiteID", SagePayTransaction.SiteID);
            transaction.SetValue("SiteName", SagePayTransaction.SiteName);
            transaction.SetValue("SagePayResponse", SagePayTransaction.SagePayResponse);
            transaction.SetValue("CustomerBillingName", SagePayTransaction.CustomerBillingName);
            transaction.SetValue("TransactionSource", SagePayTransaction.TransactionSource);
            transaction.SetValue("StatusDetail", SagePayTransaction.StatusDetail);

            try
            {
                transaction.Insert();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the OrderID of the first row with this VendorTxCode, or 0 when there is no such
        /// row or its OrderID is empty.
        /// </summary>
        public static int GetTransactionOrderID(string VendorTxCode)
        {
            var transaction = CustomTableItemProvider.GetItems(TransactionTable, string.Format("[VendorTxCode]='{0}'", Common.SQLSafe(VendorTxCode))).FirstObject;

            if (transaction != null)
            {
                return transaction.GetIntegerValue("OrderID", 0);
            }

            return 0;
        }
        /// <summary>
        /// Returns the customer's current stored token for a site in upper-case hyphenated GUID
        /// form, or null when the newest matching row holds no valid GUID.
        /// </summary>
        public static string GetToken(int SiteID, int CustomerID, string Status)
        {
            string token = null;
            // The LIKE pattern matches both NOTIFICATION-TOKEN and EXPIRE-TOKEN rows, and only the
            // newest is read. After RemoveToken with the same Status, that newest row is the
            // expiry row.
            var tokenTransaction = CustomTableItemProvider.GetItems(TransactionTable, string.Format("[SiteID]={0} AND [CustomerID]={1} AND Status='{2}' AND [TransactionSource] LIKE '%-TOKEN'", SiteID, CustomerID, Common.SQLSafe(Status)), "[ItemCreatedWhen] desc", 1).FirstObject;

            Guid tmpToken;

            // A null or non-GUID token fails TryParse and leaves token null; this is how an expiry
            // row, whose token is null, hides earlier tokens.
            if (tokenTransaction != null && Guid.TryParse(ValidationHelper.GetString(tokenTransaction.GetValue("Token"), string.Empty), out tmpToken))
            {
                // Format "D" drops braces and keeps hyphens, then the text is upper-cased, so a
                // stored "{ab12...}" or "ab12..." comes back as "AB12...".
                token = tmpToken.ToString("D").ToUpper();
            }

            return token;
        }
        /// <summary>
        /// Retires the customer's token by adding a marker row instead of deleting anything, so
        /// earlier token rows stay in the table. Returns false if the insert throws.
        /// </summary>
        public static bool RemoveToken(int SiteID, int CustomerID, string Status)
        {
            CustomTableItem transaction = CustomTableItem.New(TransactionTable);

            // Fixed marker code; this row has no order and no real SagePay transaction.
            transaction.SetValue("VendorTxCode", "EXPIRE-PREVIOUS-TOKEN");
            // The null token makes GetToken's TryParse fail when this is the newest row for the
            // customer and status.
            transaction.SetValue("Token", null);
            transaction.SetValue("CustomerID", CustomerID);
            transaction.SetValue("SiteID", SiteID);
            transaction.SetValue("Status", Status);
            // Ends in "-TOKEN" so GetToken's LIKE filter selects this row.
            transaction.SetValue("TransactionSource", "EXPIRE-TOKEN");

            try
            {
                transaction.Insert();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the first row matching both VendorTxCode and TransactionSource into a new
        /// transaction object, or returns null when none matches.
        /// </summary>
        public static SagePayTransaction GetTransaction(string VendorTxCode, string TransactionSource)
        {
            SagePayTransaction result = null;
            var transaction = CustomTableItemProvider.GetItems(TransactionTable, string.Format("[VendorTxCode]='{0}' AND [TransactionSource]='{1}'", Common.SQLSafe(VendorTxCode), Common.SQLSafe(TransactionSource))).FirstObject;
            if (transaction != null)
            {
                result = new SagePayTransaction();
                // Empty columns come back as empty strings or 0, never null, because each getter
                // is given a default.
                result.VendorTxCode = transaction.GetStringValue("VendorTxCode", string.Empty);
                result.TxType = transaction.GetStringValue("TxType", string.Empty);
                result.VPSTxId = transaction.GetStringValue("VPSTxId", string.Empty);
                result.SecurityKey = transaction.GetStringValue("SecurityKey", string.Empty);
                result.TxAuthNo = transaction.GetIntegerValue("TxAuthNo", 0);
                result.AVSCV2 = transaction.GetStringValue("AVSCV2", string.Empty);
                result.AddressResult = transaction.GetStringValue("AddressResult", string.Empty);
                result.PostCodeResult = transaction.GetStringValue("PostCodeResult", string.Empty);
                result.CV2Result = transaction.GetStringValue("CV2Result", string.Empty);
                result.GiftAid = transaction.GetIntegerValue("GiftAid", 0);
                result.ThreeDSecureStatus = transaction.GetStringValue("ThreeDSecureStatus", string.Empty);
                result.CAVV = transaction.GetStringValue("CAVV", string.Empty);
                result.RelatedVendorTxCode = transaction.GetStringValue("RelatedVendorTxCode", string.Empty);
                result.Status = transaction.GetStringValue("Status", string.Empty);
                result.AddressStatus = transaction.GetStringValue("AddressStatus", string.Empty);
                result.PayerStatus = transaction.GetStringValue("PayerStatus", string.Empty);
                result.CardType = transaction.GetStringValue("CardType", string.Empty);
                result.Last4Digits = transaction.GetStringValue("Last4Digits", string.Empty);
                result.Token = transaction.GetStringValue("Token", string.Empty);
                result.CustomerID = transaction.GetIntegerValue("CustomerID", 0);
                result.OrderID = transaction.GetIntegerValue("OrderID", 0);
                result.SiteID = transaction.GetIntegerValue("SiteID", 0);
                result.SiteName = transaction.GetStringValue("SiteName", string.Empty);
                result.SagePayResponse = transaction.GetStringValue("SagePayResponse", string.Empty);
                result.CustomerBillingName = transaction.GetStringValue("CustomerBillingName", string.Empty);
                result.TransactionSource = transaction.GetStringValue("TransactionSource", string.Empty);
                result.StatusDetail = transaction.GetStringValue("StatusDetail", string.Empty);
            }


            return result;
        }

        /// <summary>
        /// Returns a successful REGISTRATION row for the order whose VendorTxCode has no ABORT row,
        /// or null if none exists.
        /// </summary>
        public static SagePayTransaction CheckForExistingTransaction(int orderId)
        {
            SagePayTransaction result = null;

            /// Check db isn't already registered transaction so that we don't overwrite
            var dbExistingTransaction = new DataQuery()
            .From(new QuerySource(new QuerySourceTable("customtable_SagePayTransactions", "spt")))
            .Where(new WhereCondition("OrderId", QueryOperator.Equals, orderId)
                     .And(new WhereCondition("TransactionSource", QueryOperator.Equals, "REGISTRATION"))
                     .And(new WhereCondition("Status", QueryOperator.Equals, "OK"))
                     .WhereNotExists(new DataQuery()
                                    .From(new QuerySource(new QuerySourceTable("customtable_SagePayTransactions", "spt2")))
                                    .Where(new WhereCondition("spt.VendorTxCode = spt2.VendorTxCode"))
                                    .And(new WhereCondition("Status", QueryOperator.Equals, "ABORT"))
                                    .Columns("orderId")))
            .TopN(1).Execute();

            // The query returns one table; an empty table means every OK registration for the
            // order was later aborted, or there was none.
            if (dbExistingTransaction.Tables[0].Rows.Count > 0)
            {
                var row = dbExistingTransaction.Tables[0].Rows[0];

                result = new SagePayTransaction();
                // Database nulls become empty strings, matching the defaults GetTransaction uses,
                // so callers see the same shape from both methods.
                result.VendorTxCode = row.Field<string>("VendorTxCode") ?? string.Empty;
                result.TxType = row.Field<string>("TxType") ?? string.Empty;
                result.VPSTxId = row.Field<string>("VPSTxId") ?? string.Empty;
                result.SecurityKey = row.Field<string>("SecurityKey") ?? string.Empty;
                // Nullable integer columns become 0 when null through GetValueOrDefault.
                result.TxAuthNo = row.Field<int?>("TxAuthNo").GetValueOrDefault();
                result.AVSCV2 = row.Field<string>("AVSCV2") ?? string.Empty;
                result.AddressResult = row.Field<string>("AddressResult") ?? string.Empty;
                result.PostCodeResult = row.Field<string>("PostCodeResult") ?? string.Empty;
                result.CV2Result = row.Field<string>("CV2Result") ?? string.Empty;
                result.GiftAid = row.Field<int?>("GiftAid").GetValueOrDefault();
                result.ThreeDSecureStatus = row.Field<string>("ThreeDSecureStatus") ?? string.Empty;
                result.CAVV = row.Field<string>("CAVV") ?? string.Empty;
                result.RelatedVendorTxCode = row.Field<string>("RelatedVendorTxCode") ?? string.Empty;
                result.Status = row.Field<string>("Status") ?? string.Empty;
                result.AddressStatus = row.Field<string>("AddressStatus") ?? string.Empty;
                result.PayerStatus = row.Field<string>("PayerStatus") ?? string.Empty;
                result.CardType = row.Field<string>("CardType") ?? string.Empty;
                result.Last4Digits = row.Field<string>("Last4Digits") ?? string.Empty;
                result.Token = row.Field<string>("Token") ?? string.Empty;
                result.CustomerID = row.Field<int?>("CustomerID").GetValueOrDefault();
                result.OrderID = row.Field<int?>("OrderID").GetValueOrDefault();
                result.SiteID = row.Field<int?>("SiteID").GetValueOrDefault();
                result.SiteName = row.Field<string>("SiteName") ?? string.Empty;
                result.SagePayResponse = row.Field<string>("SagePayResponse") ?? string.Empty;
                result.CustomerBillingName = row.Field<string>("CustomerBillingName") ?? string.Empty;
                result.TransactionSource = row.Field<string>("TransactionSource") ?? string.Empty;
                result.StatusDetail = row.Field<string>("StatusDetail") ?? string.Empty;
            }

            return result;
        }
        
    }
}
