/*
 * Talks to the remote service over HTTP. importZK downloads an XML list of orders and turns each
 * order into a ZamowienieSyroRex with its buyer and lines. The two postback methods report a
 * file's outcome through query-string parameters added to configured base URLs. Every URL, account
 * value and key comes from the shared RemoteSyroRexConfigManager, and hideKey masks the key before
 * request URLs are written to the log.
 */
using System;
using System.Collections;
using System.Net;
using System.IO;
using System.Data.SQLite;
using System.Globalization;
using System.Xml;

namespace SyroRex
{
    class SyroRexClient
    {
        /// <summary>
        /// Supplies the INI values, remote config and postback base URLs.
        /// </summary>
        RemoteSyroRexConfigManager configManager;

        public SyroRexClient(RemoteSyroRexConfigManager configManager)
        {
            this.configManager = configManager;
        }

        /// <summary>
        /// Replaces every occurrence of the active key, as chosen by IniFile.Key for sandbox or
        /// live, with "***". Example: "...&amp;client[key]=abc123&amp;..." becomes
        /// "...&amp;client[key]=***&amp;...". A null or empty key, or null text, returns the text
        /// unchanged.
        /// </summary>
        private string hideKey(string text)
        {
            string key = configManager.IniFile.Key;
            if (string.IsNullOrEmpty(key) || text == null)
                return text;
            return text.Replace(key, "***");
        }

        /// <summary>
        /// The parameters begin with "&amp;", so getPostbackUrlSuccess must already contain a
        /// query. hash is sent as given under crc32, and key, smode and module are not encoded.
        /// </summary>
        public void sendPostbackSuccess(FileInfo fileInfo, string hash)
        {
            // Uses AccountId from SyroRexConfig, while the failure postback uses Account_id from
            // the INI file. The file name is URL-encoded.
            String strGet = "&client[account]=" + configManager.SyroRexConfig.AccountId +"&client[key]=" + configManager.IniFile.Key +"&client[smode]=" + configManager.IniFile.Smode + "&client[module]=" + configManager.IniFile.Module + "&client_extraparams[filename]=" + Uri.EscapeDataString(fileInfo.Name) + "&client_extraparams[crc32]=" + hash +"&client_response[statusType]=success&client_errors[errorType]=" + ResponseCodes.NO_ERROR;
            WebRequest request = WebRequest.Create(configManager.getPostbackUrlSuccess + strGet);
            // 600000 ms is ten minutes; the failure postback keeps the default timeout.
            request.Timeout = 600000;
            // A failed request makes GetResponse throw WebException, which is not caught here, so
            // the log lines below run only after a reply has arrived.
            WebResponse result = request.GetResponse();
            Console.WriteLine(result.ToString());
            Program.log.Info("PINGBACK SUCCESS: " + hideKey(configManager.getPostbackUrlSuccess + strGet));
            // The whole reply body is read and logged.
            using (StreamReader sr = new StreamReader(result.GetResponseStream()))
            {
                Program.log.Info("Response: " + sr.ReadToEnd());
            }
        }

        /// <summary>
        /// errorType is always UNKNOWN_ERROR. message must not be null, because
        /// Uri.EscapeDataString throws on null.
        /// </summary>
        public void sendPostbackFailure(FileInfo fileInfo,string message)
        {
            // The file name and message are URL-encoded, so "&" or "#" in them can't cut the query
            // short.
            String strGet = "&client[account]=" + configManager.IniFile.Account_id  + "&client[key]=" + configManager.IniFile.Key + "&client[smode]=" + configManager.IniFile.Smode + "&client[module]=" + configManager.IniFile.Module + "&client_extraparams[filename]=" + Uri.EscapeDataString(fileInfo.Name) + "&client_response[statusType]=failure&client_errors[errorType]=" + ResponseCodes.UNKNOWN_ERROR + "&client_errors[errorMessage]=" + Uri.EscapeDataString(message);
            WebRequest request = WebRequest.Create(configManager.getPostbackUrlFailure + strGet);
            WebResponse result = request.GetResponse();
            // The key is masked in the logged URL.
            Program.log.Info("PINGBACK FAIL: " + hideKey(configManager.getPostbackUrlFailure + strGet));
            using (StreamReader sr = new StreamReader(result.GetResponseStream()))
            {
                Program.log.Info("Response: " + sr.ReadToEnd());
            }
        }




        /// <summary>
        /// Returns ZamowienieSyroRex objects. An empty body gives an empty list. Any parse error
        /// turns into a CustomException with CREATING_ZK_ERROR, and no partial list is returned.
        /// </summary>
        public ArrayList importZK(string url)
        {
            // Orders accumulate here and are returned only after the whole document has been read.
            ArrayList orders = new ArrayList();
            Program.log.Info("wczytywanie zamówień zdalnych ");
            Console.WriteLine(url);
            ZamowienieSyroRex zk = null;
            XmlDocument xmlDoc = new XmlDocument();
            string response = null;
            // A failure while downloading happens before the try block, so it propagates as it is,
            // without the CREATING_ZK_ERROR wrapping.
            using (WebClient client = new WebClient())
            {
                response = client.DownloadString(url);
            }
            // Only an exactly empty body returns early. A whitespace-only body goes on to LoadXml,
            // which rejects it.
            if (response.Equals(""))
            {
                Program.log.Info("Nie ma zamówień zdalnych do wczytania");
                return orders;
            }
            try
            {

                xmlDoc.LoadXml(response);
                // Expected layout: a root element holding a "naglowek" header with mag_symbol, and
                // a "zamowienia" element whose children are the orders. A bare name in
                // SelectSingleNode matches direct children only.
                XmlNode naglowek = xmlDoc.DocumentElement.SelectSingleNode("naglowek");
                XmlNodeList nodeZamowienia = xmlDoc.DocumentElement.SelectSingleNode("zamowienia").ChildNodes;
                foreach (System.Xml.XmlNode zamNode in nodeZamowienia)
                {
                    zk = new ZamowienieSyroRex();
                    // Each order starts with the header's warehouse symbol, and the block below
                    // replaces it with the order's own mag_symbol/name when that is non-empty.
                    // Example: header "MAG1" with an order name "MAG2" gives "MAG2", and an empty
                    // name keeps "MAG1".
                    zk.MagName = naglowek.SelectSingleNode("mag_symbol").FirstChild.Value.ToString();

                    zk.ZamId = int.Parse(zamNode.SelectSingleNode("docid").FirstChild.Value);

                    string magName = null;
                    if (zamNode.SelectSingleNode("mag_symbol") != null && zamNode.SelectSingleNode("mag_symbol").HasChildNodes)
                    {
                        XmlNode nameNode = zamNode.SelectSingleNode("mag_symbol").SelectSingleNode("name");
                        XmlNode nameValueNode = null;
                        if (nameNode != null)
                        {
                            nameValueNode = nameNode.FirstChild;
                            if (nameValueNode != null)
                            {
                                magName = nameValueNode.Value;
                            }
                        }
                        if (magName != null && magName.Length > 0)
                            zk.MagName = magName;

                    }

                    // The same docid text that gave ZamId is parsed again as a double and passed
                    // to UnixTimeStampToDateTime.
                    zk.UnixTimeStampToDateTime(Double.Parse(zamNode.SelectSingleNode("docid").FirstChild.Value));
                    // api, apisite and apisite2 are required. A missing node causes a
                    // NullReferenceException, which the catch below wraps as CREATING_ZK_ERROR.
                    zk.Channel = zamNode.SelectSingleNode("api").FirstChild.Value.ToString();


                    zk.ApiSite = int.Parse(zamNode.SelectSingleNode("apisite").FirstChild.Value);
                    zk.ApiSideCountry = zamNode.SelectSingleNode("apisite2").FirstChild.Value;

                    // Optional text nodes such as user, title and subtitle fall back to "" when
                    // missing or empty.
                    if (zamNode.SelectSingleNode("user") != null && zamNode.SelectSingleNode("user").HasChildNodes)
                    {
                        zk.BuyerUsername = zamNode.SelectSingleNode("user").FirstChild.Value.ToString();
                    }
                    else
                    {
                        zk.BuyerUsername = "";
                    }
                    zk.Title = "";
                    if (zamNode.SelectSingleNode("title") != null && zamNode.SelectSingleNode("title").HasChildNodes)
                    {
                        zk.Title = zamNode.SelectSingleNode("title").FirstChild.Value.ToString();

                    }
                    if (zamNode.SelectSingleNode("subtitle") != null && zamNode.SelectSingleNode("subtitle").HasChildNodes)
                    {
                        zk.SubTitle = zamNode.SelectSingleNode("subtitle").FirstChild.Value.ToString();
                    }
                    else
                    {
                        zk.SubTitle = "";
                    }



                    zk.Waluta = zamNode.SelectSingleNode("cur").FirstChild.Value.ToString();
                    // Invariant parsing means "123.45" reads with a dot as the separator whatever
                    // the system culture is.
                    zk.PriceBrutto = decimal.Parse(zamNode.SelectSingleNode("c_brut").FirstChild.Value.ToString(), NumberFormatInfo.InvariantInfo);


                    // The "cm" node must be present, but it may be empty.
                    if (zamNode.SelectSingleNode("cm").HasChildNodes)
                    {
                        zk.Text = zamNode.SelectSingleNode("cm").FirstChild.Value.ToString();
                    }
                    else
                    {
                        zk.Text = "";
                    }
                    // "pt" is optional; without it Payment stays null.
                    if (zamNode.SelectSingleNode("pt") != null && zamNode.SelectSingleNode("pt").HasChildNodes)
                    {
                        zk.Payment = zamNode.SelectSingleNode("pt").FirstChild.Value.ToString();
                    }

                    // Only 1 marks a sandbox order; any other integer gives false.
                    int isSand = int.Parse(zamNode.SelectSingleNode("snd").FirstChild.Value.ToString());
                    zk.Sandbox = isSand == 1;

                    // The "klient" element is required. Each string is preset to "", so missing
                    // child nodes leave empty strings instead of null.
                    XmlNode kontrahentNode = zamNode.SelectSingleNode("klient");
                    Klient kontrahent = new Klient();
                    kontrahent.Nazwa = "";
                    kontrahent.Nip = "";
                    kontrahent.NazwaSkrocona = "";
                    kontrahent.Faktura = false;
                    kontrahent.Firma = false;
                    kontrahent.Nrdomu = "";
                    kontrahent.Ulica = "";
                    kontrahent.Miejscowosc = "";
                    kontrahent.Wojewodztwo = "";
                    kontrahent.KodPocztowy = "";
                    kontrahent.KrajSkrot = "";
                    kontrahent.Kraj = "";
                    kontrahent.Email = "";

                    // An empty klient element leaves Id at 0, and the order is then skipped below.
                    if (kontrahentNode.HasChildNodes)
                    {
                        // Once klient has children, "idk" must be present and numeric.
                        kontrahent.Id = int.Parse(kontrahentNode.SelectSingleNode("idk").FirstChild.Value.ToString());

                        if (kontrahentNode.SelectSingleNode("nazwa") != null && kontrahentNode.SelectSingleNode("nazwa").HasChildNodes)
                        {
                            kontrahent.Nazwa = kontrahentNode.SelectSingleNode("nazwa").FirstChild.Value.ToString();
                        }
                        if (kontrahentNode.SelectSingleNode("nip") != null && kontrahentNode.SelectSingleNode("nip").HasChildNodes)
                        {
                            kontrahent.Nip = kontrahentNode.SelectSingleNode("nip").FirstChild.Value.ToString();
                        }

                        if (kontrahentNode.SelectSingleNode("nazwa_s") != null && kontrahentNode.SelectSingleNode("nazwa_s").HasChildNodes)
                        {
                            kontrahent.NazwaSkrocona = kontrahentNode.SelectSingleNode("nazwa_s").FirstChild.Value.ToString();
                        }

                        // An empty "fa" or "isc" node leaves the flag false.
                        if (kontrahentNode.SelectSingleNode("fa") != null && kontrahentNode.SelectSingleNode("fa").HasChildNodes && int.Parse(kontrahentNode.SelectSingleNode("fa").FirstChild.Value.ToString()) == 1)
                        {
                            kontrahent.Faktura = true;
                        }
                        if (kontrahentNode.SelectSingleNode("isc") != null && kontrahentNode.SelectSingleNode("isc").HasChildNodes && int.Parse(kontrahentNode.SelectSingleNode("isc").FirstChild.Value.ToString()) == 1)
                        {
                            kontrahent.Firma = true;
                        }
                        if (kontrahentNode.SelectSingleNode("nrdomu") != null && kontrahentNode.SelectSingleNode("nrdomu").HasChildNodes)
                        {
                            kontrahent.Nrdomu = kontrahentNode.SelectSingleNode("nrdomu").FirstChild.Value.ToString();
                        }

                        if (kontrahentNode.SelectSingleNode("ulica") != null && kontrahentNode.SelectSingleNode("ulica").HasChildNodes)
                        {
                            kontrahent.Ulica = kontrahentNode.SelectSingleNode("ulica").FirstChild.Value.ToString();
                        }
                        if (kontrahentNode.SelectSingleNode("miasto") != null && kontrahentNode.SelectSingleNode("miasto").HasChildNodes)
                        {
                            kontrahent.Miejscowosc = kontrahentNode.SelectSingleNode("miasto").FirstChild.Value.ToString();
                        }
                        if (kontrahentNode.SelectSingleNode("woj") != null && kontrahentNode.SelectSingleNode("woj").HasChildNodes)
                        {
                            kontrahent.Wojewodztwo = kontrahentNode.SelectSingleNode("woj").FirstChild.Value.ToString();
                        }
                        if (kontrahentNode.SelectSingleNode("kod") != null && kontrahentNode.SelectSingleNode("kod").HasChildNodes)
                        {
                            kontrahent.KodPocztowy = kontrahentNode.SelectSingleNode("kod").FirstChild.Value.ToString();
                        }

                        if (kontrahentNode.SelectSingleNode("kraj2") != null && kontrahentNode.SelectSingleNode("kraj2").HasChildNodes)
                        {
                            kontrahent.KrajSkrot = kontrahentNode.SelectSingleNode("kraj2").FirstChild.Value.ToString();
                        }
                        if (kontrahentNode.SelectSingleNode("kraj") != null && kontrahentNode.SelectSingleNode("kraj").HasChildNodes)
                        {
                            kontrahent.Kraj = kontrahentNode.SelectSingleNode("kraj").FirstChild.Value.ToString();
                        }


                        if (kontrahentNode.SelectSingleNode("email") != null && kontrahentNode.SelectSingleNode("email").HasChildNodes)
                        {
                            kontrahent.Email = kontrahentNode.SelectSingleNode("email").FirstChild.Value.ToString();
                        }

                    }
                    // The indexer returns the first child element named "data", or null if there
                    // is none.
                    XmlNode lines = zamNode["data"];

                // An order with no lines element or no positive buyer Id is only logged, and the
                // remaining orders in the document are still imported.
                if (lines == null || kontrahent.Id <= 0 )
                { //gdy nieposiada produktow lub kontrahenta
                    Program.log.Error("Brak pozycji na zamowieniu " + zk.ZamId + " lub brak informacji o adresie kontrahenta");
                }
                else{
                    // The buyer and line list are attached only to orders that are kept.
                    zk.Klient = kontrahent;
                    zk.LinesArray = new ArrayList();
                    foreach (XmlNode liniaNode in lines.ChildNodes)
                    {
                        Linia linia = new Linia();

                        // "sku" and "p_name" must be present but may be empty. c_net, c_brut,
                        // vat_id, szt and tr are required, and a bad value in any of them aborts
                        // the whole import.
                        if (liniaNode.SelectSingleNode("sku").HasChildNodes)
                        {
                            linia.Sku = liniaNode["sku"].FirstChild.Value.ToString();
                        }
                        else
                        {
                            linia.Sku = "";
                        }

                        if (liniaNode.SelectSingleNode("p_name").HasChildNodes)
                        {
                            linia.Nazwa = liniaNode.SelectSingleNode("p_name").FirstChild.Value.ToString();
                        }
                        else
                        {
                            linia.Nazwa = "";
                        }

                        linia.CenaNetto = decimal.Parse(liniaNode["c_net"].FirstChild.Value.ToString(), NumberFormatInfo.InvariantInfo);
                        linia.CenaBrutto = decimal.Parse(liniaNode["c_brut"].FirstChild.Value.ToString(), NumberFormatInfo.InvariantInfo);
                        linia.Vat = int.Parse(liniaNode["vat_id"].FirstChild.Value.ToString());

                            // Invariant culture, like the prices, so "1.5" reads the same on a
                            // system that uses a decimal comma.
                            float quantity = float.Parse(liniaNode["szt"].FirstChild.Value.ToString(), NumberFormatInfo.InvariantInfo);

                            linia.Ilosc = quantity;
                        // Only 1 marks a transport line.
                        linia.Transport = int.Parse(liniaNode["tr"].FirstChild.Value.ToString()) == 1;
                        zk.LinesArray.Add(linia);

                    }
                    // An order is added only after all of its lines have been parsed.
                    orders.Add(zk);
                }
            }
            }
            catch (CustomException ex)
            {
                // An exception that is already a CustomException passes through unchanged.
                Program.log.Error("Blad pobierania informacji o zamowieniu " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Program.log.Error("Blad pobierania informacji o zamowieniu");
                Program.log.Error(ex.ToString());
                // The message is the response code, "|", then the text, with the original
                // exception kept as the inner exception.
                throw new CustomException(ResponseCodes.CREATING_ZK_ERROR.ToString() + "|" + "Blad pobierania informacji o zamowieniu", ex);
            }
            return orders;

        }


    }

}
