/*
 * Downloads a JSON configuration from the ini file's config URL and splits it into global,
 * SyroRex, FTP and Subiekt settings objects exposed by getters. All the work runs in the
 * constructor: download, then parse, with download and parse failures shown as a tray balloon or
 * written to the log instead of escaping to the caller. The static parsed flag records whether
 * that load succeeded. The URL getters combine ini values with the parsed SyroRex paths, so they
 * need it to be true.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

using System.Net;

namespace SyroRex
{
    internal class RemoteSyroRexConfigManager
    {
        /// <summary>
        /// Assigned one by one during parsing, so a failure midway leaves the earlier objects set
        /// and the later ones null.
        /// </summary>
        private SyroRexConfig syroRexConfig;
        private FtpConfig ftpConfig;
        private SubiektConfig subiektConfig;
        private GlobalConfig globalConfig;

        private IniFile iniFile;
        private Array errorsArray ;

        /// <summary>
        /// Static so it can be checked without this instance; each construction resets it to false
        /// first, so any failed load leaves it false.
        /// </summary>
        public static bool parsed = false;
        private System.Collections.Generic.Dictionary<int, string> errors;

        public RemoteSyroRexConfigManager(IniFile iniFile, TrayApp trayApp)
        {
            this.iniFile = iniFile;
            parsed = false;
            // Called outside the try block, so an exception from getConfigURL escapes the
            // constructor.
            string destinationUrl = iniFile.getConfigURL();
            Console.WriteLine("Pobieranie konfiguracji z : " + iniFile.getConfigURL()) ;
            Console.WriteLine("Konto : " + iniFile.Account_id);
            Console.WriteLine("Domain : " + iniFile.Domain);
            Console.WriteLine("Modul : " + iniFile.Module);
            Console.WriteLine("Sandbox : " + iniFile.Smode);
            using (WebClient wc = new WebClient())
            {
                try {
                    var json = wc.DownloadString(destinationUrl);
                    // parseConfigJSON returns false for a server error message and otherwise
                    // throws CustomException on failure; that exception lands in the general catch
                    // below, so it is only logged and parsed stays false.
                    parsed = this.parseConfigJSON(json, trayApp);
                    Console.WriteLine("Pobrano konfiguracje : " + parsed);
                    
                }
                catch (System.Net.WebException e)
                {
                    // A WebException here comes from the download, since parseConfigJSON wraps its
                    // own failures in CustomException; the user gets a five-second balloon as well
                    // as the log entry.
                    trayApp.showBalloonTip(5000, "Problem z połączeniem", e.Message, System.Windows.Forms.ToolTipIcon.Error);
                    Program.log.Error("Problem z połączeniem " + e.Message);
                } 
                catch (Exception e)
                {
                    Program.log.Error("Nie można pobrac danych zdalnych z adresu " + destinationUrl + " , blad = " + e.Message);
                   
                }
            }
            
        }

        public String getPostbackUrlSuccess
        {
            get
            {
                // SyroRexConfig is null until a parse succeeds, so reading this earlier throws
                // NullReferenceException; the same holds for the two getters below.
                return this.IniFile.Domain+this.SyroRexConfig.PostbackUrlSuccess;
            }
        }
        public String getPostbackUrlFailure
        {
            get
            {
                return this.IniFile.Domain + this.SyroRexConfig.PostbackUrlFailure;
            }
        }

        public String getOrdersUrl
        {
            get
            {
                // Appends ini values as query parameters; with Orders_url "/orders", smode "1" and
                // account "5" the result is the domain, then "/orders?smode=1&account=5&module=",
                // followed by the module, "&key=" and the key.
                return this.IniFile.Domain + this.SyroRexConfig.Orders_url+"?smode="+this.IniFile.Smode+ "&account=" + this.IniFile.Account_id+ "&module="+this.IniFile.Module+ "&key="+this.IniFile.Key;
            }
        }

        /// <summary>
        /// Reads the sections in a fixed order: error message, global version, error codes,
        /// syrorex, ftp, then Subiekt. Returns true only after all of them were read; any failure
        /// throws instead of returning false.
        /// </summary>
        private bool parseConfigJSON(String source, TrayApp trayApp)
        {
            // Shadows the static field of the same name; the constructor stores the returned value
            // into it.
            bool parsed = false;
            try
            {
                var json = JObject.Parse(source);
                var msg = json["message"];
                // A "message" object means the server sent an error instead of a configuration:
                // its type and text go to a ten-second balloon and false is returned without
                // throwing or touching any config object.
                if(msg!=null)
                {
                    var statusType = (String)msg["statusType"];
                    var errorType = (String)msg["errorType"];
                    var errorMessage = (String)msg["errorMessage"];
                    trayApp.showBalloonTip(10000, "Błąd "+errorType, errorMessage, System.Windows.Forms.ToolTipIcon.Error);
                    return false;
                }
                // A missing global section or version key throws here, so such a response fails
                // before any config object is built.
                int major = (int)json["global"]["app.version.major"];
                this.errors = new System.Collections.Generic.Dictionary<int, string>();
                // Each element of "error_codes" is used as both key and text; Add throws on a
                // duplicate code, which aborts parsing.
                var jsonArray = ((JArray)json["error_codes"]).ToArray();
                for (int i=0; i < jsonArray.Length; i=i+1)
                {
                    this.errors.Add((int)jsonArray[i], (String)jsonArray[i]);
                }

                globalConfig = new GlobalConfig(major);

                //syrorex
                var syrorexJson = json["syrorex"];
                // String conversions of absent keys give null rather than throwing, so missing
                // string fields pass on as null, but a missing section throws as soon as it is
                // indexed.
                var syrorex_account_id = (String)syrorexJson["account_id"];
                var syrorex_posback_url_succes = (String)syrorexJson["postback_url_success"];
                var syrorex_posback_url_failure = (String)syrorexJson["postback_url_failure"];
                var syrorex_orders_url = (String)syrorexJson["orders_url"];
                syroRexConfig = new SyroRexConfig(syrorex_account_id, syrorex_posback_url_succes,
                                                      syrorex_posback_url_failure, syrorex_orders_url);

                //ftp
                var ftpJson = json["ftp"];
                var ftp_host = (String)ftpJson["host"];
                var ftp_user = (String)ftpJson["username"];
                var ftp_password = (String)ftpJson["password"];
                var ftp_passive = (String)ftpJson["passive"];
                var ftp_upload_path = (String)ftpJson["upload_path"];
                ftpConfig = new FtpConfig(ftp_host, ftp_user, ftp_password, ftp_passive, ftp_upload_path);

                //Subiekt
                JToken subiektJson =null;
                // Case-sensitive match: only "subiektnexo" reads the nexo section; any other
                // module value, null included, reads "subiektgt".
                if (iniFile.Module == "subiektnexo")
                {
                    subiektJson = json["subiektnexo"];
                }
                else
                {
                    subiektJson = json["subiektgt"];
                }




                var subiekt_type = (String)subiektJson["subiekt_type"];
                var subiekt_host = (String)subiektJson["host"];
                var subiekt_database = (String)subiektJson["database"];
                var subiekt_user = (String)subiektJson["username"];
                var subiekt_password = (String)subiektJson["password"];

                // Each int field is required: an absent or non-numeric value throws and the whole
                // parse fails.
                var subiekt_main_refresh_rate_minutes = (int)subiektJson["main_refresh_rate_minutes"];
                var subiekt_import_stock = (int)subiektJson["import_stock"];
                var subiekt_import_stock_refresh_time_minutes = (int)subiektJson["import_stock_refresh_time_minutes"];
                var subiekt_import_products_refresh_time_minutes = (int)subiektJson["import_products_refresh_time_minutes"];
                var subiekt_import_products = (int)subiektJson["import_products"];
                var subiekt_import_products_mode = (String)subiektJson["import_products_mode"];
                var subiekt_export_zam = (int)subiektJson["export_zam"];
                var subiekt_export_zam_createproducts_if_not_exist = (int)subiektJson["export_zam_createproducts_if_not_exist"];
                var subiekt_export_zam_status = (String)subiektJson["export_zam_status"];
                var subiekt_export_zam_default_transport_symbol = (String)subiektJson["export_zam_default_transport_symbol"];
                var subiekt_mag_default = (String)subiektJson["mag_default"];
                var subiekt_export_zam_price_brutto = (int)subiektJson["export_zam_price_brutto"];

                var subiekt_export_zam_refresh_time_minutes = (int)subiektJson["export_zam_refresh_time_minutes"];

                var subiekt_import_zam_bill_of_sale = (int)subiektJson["import_zam_bill_of_sale"];
                var subiekt_import_zam_wz = (int)subiektJson["import_zam_wz"];

                // Removes all spaces and lowercases mag_default, so "MAG 1" becomes "mag1"; a
                // missing value is null and throws here.
                subiekt_mag_default = subiekt_mag_default.Replace(" ", "");
                subiekt_mag_default = subiekt_mag_default.ToLower();

                // Arguments are matched by position and several neighbouring ones are ints, so a
                // swapped pair still compiles.
                subiektConfig = new SubiektConfig(
                    subiekt_host,
                    subiekt_database,
                    subiekt_user,
                    subiekt_password,
                    null,
                    subiekt_import_stock,
                    subiekt_import_stock_refresh_time_minutes,
                    subiekt_export_zam,
                    subiekt_import_products,
                    subiekt_export_zam_createproducts_if_not_exist,
                    subiekt_export_zam_status,
                    subiekt_type,
                    subiekt_main_refresh_rate_minutes,
                    subiekt_mag_default,
                    subiekt_export_zam_default_transport_symbol,
                    subiekt_import_products_refresh_time_minutes,
                    subiekt_export_zam_price_brutto,
                    subiekt_import_products_mode,
                    subiekt_export_zam_refresh_time_minutes,
                    subiekt_import_zam_bill_of_sale,
                    subiekt_import_zam_wz
                );

                parsed = true;


            }
            catch (CustomException e)
            {
                // Already coded, so it is logged and rethrown unchanged rather than wrapped again.
                Program.log.Error("Nie można odczytać zdalnego pliku JSON " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Nie można odczytać zdalnego pliku JSON " + e.Message);
                // Any other failure becomes a CustomException whose message joins the
                // READING_CONFIG_ERROR code and text with a pipe, with the original kept as the
                // inner exception.
                throw new CustomException(ResponseCodes.READING_CONFIG_ERROR+ "|Nie można odczytać zdalnego pliku JSON ", e);
            }

            return parsed;
        }

        public GlobalConfig GlobalConfig
        {
            get
            {
                return this.globalConfig;
            }
        }

        public SyroRexConfig SyroRexConfig
        {
            get
            {
                return this.syroRexConfig;
            }
        }

        public FtpConfig FtpConfig
        {
            get
            {
                return this.ftpConfig;
            }
        }

        public SubiektConfig SubiektConfig
        {
            get
            {
                return this.subiektConfig;
            }
        }

        public IniFile IniFile
        {
            get
            {
                return this.iniFile;
            }
        }
    }
}
