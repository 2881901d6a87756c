/*
 * Holds the remote account id, the success and failure postback URLs and the orders URL given at
 * construction; only the orders URL can be changed afterwards.
 */
using System.Data.SQLite;


namespace SyroRex
{
    internal class SyroRexConfig
    {
        string account_id;
        string postback_url_success;
        string postback_url_failure;
        string orders_url;

        public SyroRexConfig(string account_id, string postback_url_success, string postback_url_failure, string ordersUrl)
        {
            this.account_id = account_id;
            this.postback_url_success = postback_url_success;
            this.postback_url_failure = postback_url_failure;
            this.orders_url = ordersUrl;
        }
        /// <summary>
        /// sendPostbackSuccess sends this value as client[account].
        /// </summary>
        public string AccountId => account_id;

        public string PostbackUrlSuccess => postback_url_success;
        public string PostbackUrlFailure => postback_url_failure;
        public string Orders_url { get => orders_url; set => orders_url = value; }
    }
}
