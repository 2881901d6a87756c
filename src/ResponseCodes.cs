/*
 * Numeric status codes from 2000 to 2017, one for each kind of failure, with NO_ERROR as 2000.
 * AbstractSubiektClient puts CREATING_ZK_ERROR and a pipe in front of the message of the
 * exceptions it wraps.
 */
namespace SyroRex
{
    /// <summary>
    /// The fields are static but not readonly, so any code can change a value at run time.
    /// </summary>
    public static class ResponseCodes
    {
        public static int NO_ERROR = 2000;
        public static int UNKNOWN_ERROR = 2001;
        public static int CREATING_INI_FILE_ERROR = 2002;
        public static int READING_INI_FILE_ERROR = 2003;
        public static int READING_CONFIG_ERROR = 2004;
        public static int SUBIEKT_LOGIN_ERROR = 2005;
        public static int IMPORTING_WAREHOUSES_ERROR = 2006;
        public static int IMPORTING_PRODUCTS_ERROR = 2007;
        public static int IMPORTING_STOCKS_ERROR = 2008;
        public static int SENDING_PINGBACK_ERROR = 2009;
        public static int IMPORTING_ZK_ERROR = 2010;
        public static int CREATING_ZK_ERROR = 2011;
        public static int SUBIEKT_DATABASE_ERROR = 2012;
        public static int CREATING_CLIENT_ERROR = 2013;
        public static int WAREHOUSE_DONT_EXISTS = 2014;
        public static int DLL_ERROR = 2015;
        public static int SQLLITE_ERROR = 2016;
        public static int CREATING_PRODUCT_ERROR = 2017;


    }
}
