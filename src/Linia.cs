/*
 * Mutable order line holding SKU, name, net and gross prices, VAT value, quantity and a transport
 * flag; importZK fills one for each child of an order's "data" element.
 */
using System.Data.SQLite;

namespace SyroRex
{
    class Linia
    {
        string sku;
        string nazwa;
        /// <summary>
        /// Prices are decimal and are parsed in importZK with the invariant culture.
        /// </summary>
        decimal cenaNetto;
        decimal cenaBrutto;
        /// <summary>
        /// Integer read from the "vat_id" node.
        /// </summary>
        int vat;
        float ilosc;
        /// <summary>
        /// True when the line's "tr" node holds 1.
        /// </summary>
        bool transport;


        /// <summary>
        /// importZK uses this constructor and then sets every property.
        /// </summary>
        public Linia() { }
        /// <summary>
        /// Leaves cenaBrutto at 0 and transport false.
        /// </summary>
        public Linia(string sku, string nazwa,decimal cenaNetto, int vat, float ilosc) {
            this.sku = sku;
            this.nazwa = nazwa;
            this.cenaNetto = cenaNetto;
            this.vat = vat;
            this.ilosc = ilosc;
        }
        public string Sku
        {
            get
            {
                return sku;
            }

            set
            {
                sku = value;
            }
        }
        public string Nazwa
        {
            get
            {
                return nazwa;
            }

            set
            {
                nazwa = value;
            }
        }
        public decimal CenaNetto
        {
            get
            {
                return cenaNetto;
            }

            set
            {
                cenaNetto = value;
            }
        }

        public decimal CenaBrutto
        {
            get
            {
                return cenaBrutto;
            }

            set
            {
                cenaBrutto = value;
            }
        }

        public int Vat
        {
            get
            {
                return vat;
            }

            set
            {
                vat = value;
            }
        }
        public float Ilosc
        {
            get
            {
                return ilosc;
            }

            set
            {
                ilosc = value;
            }
        }
        public bool Transport
        {
            get
            {
                return transport;
            }

            set
            {
                transport = value;
            }
        }
    }
}
