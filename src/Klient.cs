/*
 * Mutable record for a buyer: identifier, full and short names, tax number, address parts, two
 * country fields, e-mail and two flags. Until set, strings are null, flags false and Id 0.
 * importZK first sets every string to "", then fills the fields from the order's "klient" XML.
 */
using System.Data.SQLite;

namespace SyroRex
{
    class Klient
    {
        /// <summary>
        /// Parsed from "idk". importZK drops the order when this stays at or below 0, which is the
        /// case when the "klient" element is empty.
        /// </summary>
        int id;
        string nazwa;
        string nip;
        /// <summary>
        /// Set true by importZK only when the "fa" node holds 1.
        /// </summary>
        bool faktura;
        /// <summary>
        /// Set true by importZK only when the "isc" node holds 1.
        /// </summary>
        bool firma;
        string ulica;
        string nrdomu;
        string miejscowosc;
        string kodPocztowy;
        /// <summary>
        /// Filled from the "nazwa_s" node.
        /// </summary>
        string nazwaSkrocona;
        string wojewodztwo;
        /// <summary>
        /// Filled from "kraj2", while kraj below comes from the separate "kraj" node.
        /// </summary>
        string krajSkrot;
        string kraj;
        string email;

        public string Email { get => email; set => email = value; }

        public int Id
        {
            get
            {
                return id;
            }

            set
            {
                id = value;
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
        public string Nip
        {
            get
            {
                return nip;
            }

            set
            {
                nip = value;
            }
        }
        public string Ulica
        {
            get
            {
                return ulica;
            }

            set
            {
                ulica = value;
            }
        }
        public string Nrdomu
        {
            get
            {
                return nrdomu;
            }

            set
            {
                nrdomu = value;
            }
        }
        public string Miejscowosc
        {
            get
            {
                return miejscowosc;
            }

            set
            {
                miejscowosc = value;
            }
        }
        public string KodPocztowy
        {
            get
            {
                return kodPocztowy;
            }

            set
            {
                kodPocztowy = value;
            }
        }
        public bool Faktura
        {
            get
            {
                return faktura;
            }

            set
            {
                faktura = value;
            }
        }
        public bool Firma
        {
            get
            {
                return firma;
            }

            set
            {
                firma = value;
            }
        }

        public string NazwaSkrocona
        {
            get
            {
                return nazwaSkrocona;
            }

            set
            {
                nazwaSkrocona = value;
            }
        }
        public string Wojewodztwo
        {
            get
            {
                return wojewodztwo;
            }

            set
            {
                wojewodztwo = value;
            }
        }
        public string KrajSkrot
        {
            get
            {
                return krajSkrot;
            }

            set
            {
                krajSkrot = value;
            }
        }
        public string Kraj
        {
            get
            {
                return kraj;
            }

            set
            {
                kraj = value;
            }
        }
    }
}
