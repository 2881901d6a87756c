/*
 * Reads integration settings from the [Data] section of an INI file in the constructor and exposes
 * them. getConfigURL builds the remote configuration request from these values. Optional keys fall
 * back to defaults: an empty domain, 0 for the two numeric settings, and "sa" and "" for the
 * super-admin login and password. apiKey and apiDomainSeller stay null when absent. Any read or
 * parse failure is logged and rethrown as a CustomException tagged READING_INI_FILE_ERROR.
 */
using System;
using IniParser;
using IniParser.Model;
using System.Reflection;

namespace SyroRex
{
    class IniFile
    {
        string account_id;
        string key;
        string sandboxKey;
        string sa_login = "sa";
        string sa_password = "";
        string domain;
        string smode;
        string module;
        public int gtUruchomDopasujEnum;
        public int gtUruchomEnum;

        public string apiKey;
        public string apiDomainSeller;

        public IniFile(string iniPath)
        {
            Program.log.Info("Wczytywanie INI..." + iniPath);
            var parser = new FileIniDataParser();
            try
            {
                IniData data = parser.ReadFile(iniPath);
                account_id = data["Data"]["account_id"];
                key = data["Data"]["key"];
                sandboxKey = data["Data"]["key_sandbox"];
                if (data["Data"]["domain"] == null) domain = "";
                else domain = data["Data"]["domain"];
                gtUruchomDopasujEnum = 0;
                // A null result is treated as an absent key and keeps the default 0. A non-numeric
                // value makes Int32.Parse throw, and the handler below wraps that exception.
                string wartosc = data.GetKey("Data.gtUruchomDopasujEnum");
                if (wartosc != null)
                    gtUruchomDopasujEnum = Int32.Parse(wartosc);

                gtUruchomEnum = 0;
                wartosc = data.GetKey("Data.gtUruchomEnum");
                if (wartosc != null)
                    gtUruchomEnum = Int32.Parse(wartosc);

                smode = data["Data"]["smode"];
                module = data["Data"]["module"];
                wartosc = data.GetKey("Data.apiKey");
                if (wartosc != null)
                {
                    this.apiKey = wartosc;
                }
                this.apiDomainSeller = data.GetKey("Data.apiDomainSeller");
                
                wartosc = data["Data"]["sa_login"];
                if (wartosc != null) 
                    sa_login = wartosc;
                else 
                    sa_login = "sa";
                 
                wartosc = data["Data"]["sa_password"];
                if (wartosc != null) 
                    sa_password = wartosc;
                else 
                    sa_password = "";
            }
            catch (CustomException ex)
            {
                Program.log.Error("Nie można odczytać pliku INI " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Program.log.Error("Nie można odczytać pliku INI" + ex.Message);
                // The message is the response code, "|", then the text, and the original exception
                // is kept as the inner exception.
                throw new CustomException(ResponseCodes.READING_INI_FILE_ERROR.ToString() + "|" + "Nie można odczytać pliku INI " + ex.Message, ex);
            }
        }
        public string getConfigURL(){
            string url = Domain + "/_integrator/config.php?smode=" + Smode + "&account=" + Account_id + "&module=" + Module + "&key=" + Key +"&clientVersionMajor="+Assembly.GetExecutingAssembly().GetName().Version.Major.ToString()+"&clientVersionMinor="+Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();
            Console.WriteLine(url);

            return url;
        }
        public string super_admin_login => sa_login;
        public string super_admin_password => sa_password;
        public string Domain => domain;
        public string Smode => smode;
        public string Module => module;
        /// <summary>
        /// Only the exact, case-sensitive smode "sandbox" selects key_sandbox; any other value,
        /// including null, selects key.
        /// </summary>
        public string Key {
            get
            {
                if (Smode == "sandbox")
                {
                    return sandboxKey;
                }
                return key;
            }
        }
        public string Account_id => account_id;
    }
}
