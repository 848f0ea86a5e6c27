namespace SagePayPaymentGateway
{
    /// <summary>
    /// Helpers shared by the SagePay integration.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Doubles each single quote, so that the value sits safely between '...' in a SQL text.
        /// </summary>
        public static string SQLSafe(string value)
        {
            // For example, it's becomes it''s; a null value throws NullReferenceException.
            return value.Replace("'", "''");
        }
    }
}
