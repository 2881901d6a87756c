/*
 * Exports warehouse, VAT-rate, product and stock data into one timestamped XML file. It also
 * declares the order, numbering, PDF and connection operations that each concrete client must
 * supply. zapiszDaneDoPliku opens one XmlWriter with a File root and passes it in turn to
 * pobierzMagazyny, pobierzStawkiVat, pobierzProdukty and pobierzStanyMagazynowe, which subclasses
 * implement and which all write into that shared writer. The configuration decides which sections
 * are written, and FileInfo keeps the finished file's path.
 */
using System;
using log4net;
using System.Xml;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyroRex
{
    abstract class AbstractSubiektClient
    {
        private RemoteSyroRexConfigManager configManager;
        private System.IO.FileInfo fileInfo;
        /// <summary>
        /// Copied from the configuration's TransportSymbol once, in the constructor, and exposed
        /// through SkuTransport.
        /// </summary>
        private string skuTransport;
        private string subiektType;

        public abstract bool hasInstance();
        public AbstractSubiektClient(RemoteSyroRexConfigManager configManager, string subiektType)
        {
            this.subiektType = subiektType;
            this.configManager = configManager;
            this.skuTransport = configManager.SubiektConfig.TransportSymbol;
        }

        public abstract System.Collections.Generic.Dictionary<string, string> pobierzMagazyny(XmlWriter writer);

        /// <summary>
        /// Returns false without creating a file when ImportProd or ImportStock equals 0. Otherwise
        /// it writes the file and returns true, or throws a CustomException. Because 0 already
        /// exits here, the later checks against 1 matter only for other values: with ImportProd 1
        /// and ImportStock 2 the file gets warehouses, VAT rates and products but no stock section.
        /// </summary>
        public bool zapiszDaneDoPliku()
        {
            if (configManager.SubiektConfig.ImportProd.Equals(0) || configManager.SubiektConfig.ImportStock.Equals(0))
            {
                Program.log.Info("Import produktow lub stockow jest wylaczony, [importProd=" + configManager.SubiektConfig.ImportProd + "] [ImportStock=" + configManager.SubiektConfig.ImportStock + "]");
                return false;
            }
            try
            {
                // The name is year.month.day_hour.minute_ followed by FileName, with month, day,
                // hour and minute padded to two digits, so two runs in the same minute get the
                // same name.
                string fileName = DateTime.Now.Year + "." + DateTime.Now.Month.ToString("d2") + "." + DateTime.Now.Day.ToString("d2") + "_" + DateTime.Now.Hour.ToString("d2") + "." + DateTime.Now.Minute.ToString("d2") + "_" + FileName;

                Program.log.Info("Zapisywanie danych do pliku XML:" + fileName);
                // The path is relative to the current working directory, and the generated folder
                // must already exist for XmlWriter.Create to open the file.
                using (XmlWriter writer = XmlWriter.Create("generated\\" + fileName))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("File");

                    Program.log.Info("Pobieranie magazynów");
                    System.Collections.Generic.Dictionary<string, string> magazyny = pobierzMagazyny(writer);
                    foreach (var m in magazyny)
                    {
                        Program.log.Info("Znaleziono magazyn:" + m.Key + " o nazwie " + m.Value);
                    }


                    Program.log.Info("Pobieranie stawek VAT");
                    pobierzStawkiVat(writer);

                    if (configManager.SubiektConfig.ImportProd.Equals(1))
                    {
                        Program.log.Info("Pobieranie produktów");
                        pobierzProdukty(writer);
                    }
                    else
                    {
                        Program.log.Info("Pomijanie pobierania produktów - wylaczone po stronie MT");
                    }

                    if (configManager.SubiektConfig.ImportStock.Equals(1))
                    {

                        Program.log.Info("Pobieranie stanów magazynowych");
                        pobierzStanyMagazynowe(writer);
                    }
                    else
                    {
                        Program.log.Info("Pomijanie pobierania stanów magazynowych - wylaczone po stronie MT");
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                // Set only after the using block has disposed and flushed the writer, so it points
                // at a complete file; after an exception it keeps its previous value.
                this.FileInfo = new System.IO.FileInfo(System.IO.Path.Combine("generated", fileName));
                Program.log.Info("Path:" + this.FileInfo.FullName);
                return true;
            }
            catch (CustomException e)
            {
                // A CustomException is rethrown unchanged so its code survives; any other
                // exception is wrapped with a message starting with CREATING_ZK_ERROR (2011) and a
                // pipe.
                Program.log.Error("Błąd przy zapisywaniu danych do pliku " + e.Message);
                throw;

            }
            catch (Exception e)
            {
                Program.log.Error("Błąd przy zapisywaniu danych do pliku");
                Program.log.Error(e.ToString());

                throw new CustomException(ResponseCodes.CREATING_ZK_ERROR.ToString() + "|Błąd przy zapisywaniu danych do pliku", e);
            }
        }

        /// <summary>
        /// Reads the same field as the FileInfo property; it is null until zapiszDaneDoPliku has
        /// succeeded once.
        /// </summary>
        public System.IO.FileInfo getXmlFile()
        {
            return this.fileInfo;
        }

        public System.IO.FileInfo FileInfo
        {
            get
            {
                return this.fileInfo;
            }
            set
            {
                this.fileInfo = value;
            }

        }
        public abstract void pobierzStawkiVat(XmlWriter writer);

        public RemoteSyroRexConfigManager ConfigManager
        {
            get { return this.configManager; }
        }

        public abstract void pobierzProdukty(XmlWriter writer);

        public abstract void pobierzStanyMagazynowe(XmlWriter writer);

        private string fileName = "magazyny.xml";

        public string FileName
        {
            get { return this.fileName; }
        }

        public string SkuTransport
        {
            get { return this.skuTransport; }
        }
        public abstract void pobierzCechy(XmlWriter writer);

        public abstract void felga__process_RozbijPozycjeDoPZ_SGT_Z_MT(int subiekt_pz_id, JToken mt_document);



        public abstract bool createZamowienie(ZamowienieSyroRex zamowienie);
        public abstract void synchronizujNumeracje();
        public abstract void clientGenerujPDF_FA_PA(int limit);

        public abstract void clientGenerujPDF_WZ(int limit);

        public abstract void closeConnectionSfera();


    }
}
