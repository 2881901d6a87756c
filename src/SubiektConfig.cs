/*
 * Holds the Subiekt connection settings and sync flags that the rest of the client reads, all set
 * in one constructor call. Most values are fixed after construction. ExportZam, ImportProd,
 * CreateProductsIfDontExist, ZamStatus, getProductsImportMode and the two PDF flags have setters,
 * so code holding the same instance can switch them, and later reads see the change. Users compare
 * the integer flags with 0 and 1; in AbstractSubiektClient, ImportProd or ImportStock at 0 stops
 * the XML export.
 */
using System;
using System.Collections;
using System.Timers;
using IniParser;
using IniParser.Model;
using log4net;
using Microsoft.Win32;
using RestSharp;

namespace SyroRex
{
    class SubiektConfig
    {
        private string host;
        private string database;
        private string username;
        private string password;
        private ArrayList pola;
        private int importStock;
        private int refreshTimeStock;
        private int exportZam;
        private int importProd;
        private int createProductsIfDontExist;
        private string zamStatus;
        private string subiektType;
        private int mainRefreshTime;
        private string magDefault;
        private string transportSymbol;
        private int refreshTimeMinutesProd;
        private int exportZamPriceBrutto;
        private String importProductsMode;
        private int ordersRefreshInterval;

        private int export_pdf_fa_pa;
        private int import_zam_wz;

        /// <summary>
        /// Reads and writes the field that the constructor fills from its import_zam_fa_pa
        /// parameter.
        /// </summary>
        public int export_pdf_pafa
        {
          get { return  this.export_pdf_fa_pa;}
          set { export_pdf_fa_pa=value;}
        }
        /// <summary>
        /// Backed by the import_zam_wz field, which the constructor fills from the parameter of the
        /// same name.
        /// </summary>
        public int export_pdf_wz
        {
          get { return this.import_zam_wz;}
          set { import_zam_wz=value;}
        }

        /// <summary>
        /// Copies every argument into its field without checks; null strings and the ArrayList are
        /// kept as given.
        /// </summary>
        public SubiektConfig(string host, string database, string username, string password, ArrayList pola, int importStock, int refreshTimeStock, int exportZam, int importProd, int createProductsIfDontExist, string zamStatus, string subiektType, int mainRefreshTime, string magDefault, string transportSymbol, int refreshTimeMinutesProd, int exportZamPriceBrutto, string importProductsMode, int ordersRefreshInterval,int import_zam_fa_pa,int import_zam_wz)
        {
            this.subiektType = subiektType;
            this.host = host;
            this.database = database;
            this.username = username;
            this.password = password;
            this.pola = pola;
            this.importStock = importStock;
            this.refreshTimeStock = refreshTimeStock;
            this.exportZam = exportZam;
            this.importProd = importProd;
            this.createProductsIfDontExist = createProductsIfDontExist;
            this.zamStatus = zamStatus;
            this.mainRefreshTime = mainRefreshTime;
            this.magDefault = magDefault;
            this.transportSymbol = transportSymbol;
            this.refreshTimeMinutesProd = refreshTimeMinutesProd;
            this.exportZamPriceBrutto = exportZamPriceBrutto;
            this.importProductsMode = importProductsMode;
            this.ordersRefreshInterval = ordersRefreshInterval;
            this.export_pdf_fa_pa=import_zam_fa_pa;
            this.import_zam_wz=import_zam_wz;

        }
        /// <summary>
        /// Returns the interval exactly as given to the constructor, with no unit conversion.
        /// </summary>
        public int getOrdersRefreshInterval {
            get
            {
                return this.ordersRefreshInterval;
            }
        }

        public string getProductsImportMode {
            get
            {
                return this.importProductsMode;
            }

            set
            {
                this.importProductsMode = value;

            }
        }
            
        /// <summary>
        /// Host, Database, Username and Password are returned as stored and can't be changed after
        /// construction.
        /// </summary>
        public string Host
        {
            get
            {
                return this.host;
            }
        }
        public string MagDefault
        {
            get
            {
                return this.magDefault;
            }
        }
        public string SubiektType
        {
            get
            {
                return this.subiektType;
            }
        }
        public int ExportZamPriceBrutto
        {
            get
            {
                return this.exportZamPriceBrutto;
            }
        }
        public string Username
        {
            get
            {
                return this.username;
            }
        }
        public string Password
        {
            get
            {
                return this.password;
            }
        }
        /// <summary>
        /// Returns the stored list itself, so changes made through this property alter the
        /// configuration's own list.
        /// </summary>
        public ArrayList Pola
        {
            get
            {
                return this.pola;
            }
        }
        /// <summary>
        /// AbstractSubiektClient treats 0 as disabled and 1 as writing the stock section.
        /// </summary>
        public int ImportStock
        {
            get
            {
                return this.importStock;
            }
        }
        /// <summary>
        /// Returns the same field as RefreshTimeStock.
        /// </summary>
        public int RefreshTime
        {
            get
            {
                return this.refreshTimeStock;
            }
        }

        public int RefreshTimeStock
        {
            get
            {
                return this.refreshTimeStock;
            }
        }

        public int RefreshTimeMinutesProd
        {
            get
            {
                return this.refreshTimeMinutesProd;
            }
        }

        public string Database
        {
            get
            {
                return this.database;
            }
        }

        /// <summary>
        /// AbstractSubiektClient's constructor copies this once into its SkuTransport.
        /// </summary>
        public string TransportSymbol
        {
            get
            {
                return this.transportSymbol;
            }
        }

        public int ExportZam
        {
            get
            {
                return this.exportZam;
            }
            set
            {
                this.exportZam = value;
            }
        }
        /// <summary>
        /// Each zapiszDaneDoPliku call reads this again through the config manager; 0 makes the
        /// call return false without writing a file.
        /// </summary>
        public int ImportProd
        {
            get
            {
                return this.importProd;
            }
            set
            {
                this.importProd = value;
            }
        }

        /// <summary>
        /// Has a setter like ImportProd, so its value can change after the constructor has set it.
        /// </summary>
        public int CreateProductsIfDontExist
        {
            get
            {
                return this.createProductsIfDontExist;
            }
            set
            {
                this.createProductsIfDontExist = value;
            }
        }
        public string ZamStatus
        {
            get
            {
                return this.zamStatus;
            }
            set
            {
                this.zamStatus = value;
            }
        }
    }
}
