/*
 * Holds one order's id fields and derives from them which document type to upload, its id and its
 * PDF file name. An id above zero marks that document as present. FA outranks PA, which outranks
 * WZ, wherever more than one could apply.
 */
using System;
using Newtonsoft.Json;

namespace SyroRex
{
    public class SQLLiteOrder
    {
        public int subiektID;
        public int masstrasdeID;
        public int subiektPA_ID;
        public int subiektFA_ID;
        public int subiektWZ_ID;

        public bool uploadAsPA()
        {
            if (subiektPA_ID > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an empty string when no document id is positive, for example when all three are
        /// zero.
        /// </summary>
        public String getUploadType()
        {
            if(this.uploadAsFA())
            {
                return "FA";
            }

            if(this.uploadAsPA())
            {
                return "PA";
            }

            if(this.uploadAsWZ())
            {
                return "WZ";
            }

            return "";

        }
        public bool uploadAsWZ()
        {
            if (subiektWZ_ID > 0)
            {
                return true;
            }
            return false;
        }

        public bool uploadAsFA()
        {
            if (subiektFA_ID > 0)
            {
                return true;
            }
            return false;
        }

        public override string ToString()
        {
            return "mtID: " + masstrasdeID + " | uploadType:" + this.getUploadType() + " | faID:" + subiektFA_ID + " |  paID:" + subiektPA_ID + " | file:  wzID:" + subiektWZ_ID + " | file: " + getPdfFilename_PA_FA();
        }

        public int getSubiekt_WZ_ID()
        {
            return subiektWZ_ID;
        }

        /// <summary>
        /// Returns 0 when neither FA nor PA is present, even if a WZ id is set.
        /// </summary>
        public int getSubiekt_PA_FA_ID()
        {
            if(this.uploadAsFA())
            {
                return subiektFA_ID;
            }

            if (this.uploadAsPA())
            {
                return subiektPA_ID;
            }

            return 0;
        }


        /// <summary>
        /// Built without checking subiektWZ_ID, so an order without a WZ still gets a name,
        /// containing "sgwz-0" when that id is zero.
        /// </summary>
        public string getPdfFilename_WZ()
        {
            return "WZ_mt-" + this.masstrasdeID + "_sgwz-" + this.subiektWZ_ID + "_sgzk-" + subiektID + ".pdf";
        }

        /// <summary>
        /// For masstrasdeID 12, subiektFA_ID 5 and subiektID 7 this gives
        /// "FA_mt-12_sgfa-5_sgzk-7.pdf"; with neither FA nor PA it returns an empty string.
        /// </summary>
        public string getPdfFilename_PA_FA()
        {
            if (this.uploadAsFA())
            {
                return "FA_mt-" + this.masstrasdeID + "_sgfa-" + this.subiektFA_ID + "_sgzk-" + subiektID + ".pdf";
            }

            if (this.uploadAsPA())
            {
                return "PA_mt-" + this.masstrasdeID + "_sgpa-" + this.subiektPA_ID + "_sgzk-" + subiektID + ".pdf";
            }
            return "";
        }

    }

    
}
