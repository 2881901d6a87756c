/*
 * Private fields are exposed through get/set properties with no checks. Date is the exception: it
 * has only a getter and is filled by UnixTimeStampToDateTime, which turns a seconds-since-epoch
 * value into local time.
 */
using System;
using System.Collections;

namespace SyroRex
{
    /// <summary>
    /// Plain data holder for one order downloaded from SyroRex. Klient and LinesArray stay null
    /// until they are assigned.
    /// </summary>
    class ZamowienieSyroRex
    {
        string magName;
        /// <summary>
        /// Read through ZamId. TrayApp uses it to skip orders already present in its local
        /// database.
        /// </summary>
        int zam_id;
        DateTime date;
        string channel;
        int apiSite;
        string apiSideCountry;
        string buyerUsername;
        string waluta;
        /// <summary>
        /// decimal stores base-10 amounts exactly, so values such as 0.10 pick up no binary
        /// rounding.
        /// </summary>
        decimal priceBrutto;
        string text;
        string payment;
        bool sandbox;
        Klient klient = null;
        string statusDokumentu;
        string title;
        string subtitle;
        ArrayList linesArray = null;

        /// <summary>
        /// Adds the seconds to midnight 1 Jan 1970 UTC and converts the result to the machine's
        /// local time. For example, 86400 gives 2 Jan 1970 00:00 UTC shown in the local zone. This
        /// is the only way to set Date.
        /// </summary>
        public void UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            date = dtDateTime;
        }

        /// <summary>
        /// The key TrayApp passes to existZamowienie when deciding whether to create a ZK.
        /// </summary>
        public int ZamId
        {
            get
            {
                return this.zam_id;
            }
            set
            {
                this.zam_id = value;
            }
        }

        public string StatusDokumentu
        {
            get
            {
                return this.statusDokumentu;
            }
            set
            {
                this.statusDokumentu = value;
            }
        }

        public string MagName
        {
            get
            {
                return this.magName;
            }
            set
            {
                this.magName = value;
            }
        }

        public Klient Klient
        {
            get
            {
                return this.klient;
            }
            set
            {
                this.klient = value;
            }
        }

        /// <summary>
        /// Untyped ArrayList, so readers must cast each element.
        /// </summary>
        public ArrayList LinesArray
        {
            get
            {
                return this.linesArray;
            }
            set
            {
                this.linesArray = value;
            }
        }

        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                this.title = value;
            }
        }

        public string SubTitle
        {
            get
            {
                return this.subtitle;
            }
            set
            {
                this.subtitle = value;
            }
        }

        public string Waluta
        {
            get
            {
                return this.waluta;
            }
            set
            {
                this.waluta = value;
            }
        }

        /// <summary>
        /// Read-only, and it stays default(DateTime), 1 Jan 0001, until UnixTimeStampToDateTime is
        /// called.
        /// </summary>
        public DateTime Date
        {
            get
            {
                return this.date;
            }
        }

        public string Channel
        {
            get
            {
                return this.channel;
            }
            set
            {
                this.channel = value;
            }
        }

        public int ApiSite
        {
            get
            {
                return this.apiSite;
            }
            set
            {
                this.apiSite = value;
            }
        }

        public string ApiSideCountry
        {
            get
            {
                return this.apiSideCountry;
            }
            set
            {
                this.apiSideCountry = value;
            }
        }

        public string BuyerUsername
        {
            get
            {
                return this.buyerUsername;
            }
            set
            {
                this.buyerUsername = value;
            }
        }

        public decimal PriceBrutto
        {
            get
            {
                return this.priceBrutto;
            }
            set
            {
                this.priceBrutto = value;
            }
        }

        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;
            }
        }

        public string Payment
        {
            get
            {
                return this.payment;
            }
            set
            {
                this.payment = value;
            }
        }

        public bool Sandbox
        {
            get
            {
                return this.sandbox;
            }
            set
            {
                this.sandbox = value;
            }
        }

    }
}
