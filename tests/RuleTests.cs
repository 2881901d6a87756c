/*
 * Narrower tests of single rules, branches and failure paths, each run in this process on the
 * state Harness resets. They cover order import with a missing product, a stale customer and
 * unusual XML, a client type without an integrator, failed uploads, a turned-off export, the CRC
 * variant, the document job on another domain or with a refused key, and the cache's order and
 * document states. Several tests change a setting on the live objects between steps, such as the
 * client config or the ini's apiKey, to send the same job down another branch.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using SyroRex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void OrderImport_LeavesOutAnOrderWhoseProductIsMissingWhenCreatingIsOff_AndLooksUpAStaleCustomerAgain()
        {
            var tray = Harness.Start();
            // Maps customer 501 to Subiekt id 999, a stale entry that the import must replace by
            // looking the customer up again; afterwards it is mapped to 1.
            Program.dataBaseSqlLite.insertKlientToDatabase(501, 999);
            tray.createSubiektClient();
            // Set on the client created just before it, so the job below runs with product
            // creation off.
            tray.SubiektClient.ConfigManager.SubiektConfig.CreateProductsIfDontExist = 0;
            tray.startSynchronizationOrders();
            tray.destroySubiektClient();

            Assert.True(Program.dataBaseSqlLite.existZamowienie(1765620000));
            // The second order, whose product NAK-100 doesn't exist, is left out: it isn't cached,
            // and the product isn't created.
            Assert.False(Program.dataBaseSqlLite.existZamowienie(1765623600));
            Assert.Empty(Harness.Subiekt("SELECT tw_Id FROM tw__Towar WHERE tw_Symbol = 'NAK-100'"));
            Assert.Equal("1", Harness.Cache("select subiektID from Klienci where syrorexID = 501"));
            Assert.Equal(1, Harness.Subiekt("SELECT dok_OdbiorcaId FROM dok__Dokument WHERE dok_Typ = 16").Single()[0]);
        }

        [Fact]
        public void OrderImport_ReadsAnOrderWithoutPaymentAndWithEmptyFlags_AndADotQuantityUnderADecimalComma()
        {
            var tray = Harness.Start();
            string xml = Path.Combine(Harness.Dir, "orders-test.xml");
            // Order 1765700000 has no payment element, empty cm, fa and isc elements, and a
            // quantity written with a dot.
            File.WriteAllText(xml, "<root><naglowek><mag_symbol>Magazyn główny</mag_symbol></naglowek><zamowienia><zamowienie><docid>1765700000</docid><api>sklep</api><apisite>2</apisite>" +
                "<apisite2>PL</apisite2><cur>PLN</cur><c_brut>12.30</c_brut><cm/><snd>0</snd><klient><idk>503</idk><fa/><isc/></klient>" +
                "<data><item><sku>FEL-001</sku><p_name>Felga</p_name><c_net>10.00</c_net><c_brut>12.30</c_brut><vat_id>23</vat_id><szt>1.5</szt><tr>0</tr></item></data></zamowienie></zamowienia></root>");
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under pl-PL the decimal separator is a comma, so reading 1.5 here as 1.5 means the
            // quantity is not parsed with the thread's culture.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pl-PL");
            try
            {
                // importZK takes a URI, here a file URI to the XML written above, and must return
                // exactly one order.
                var order = (ZamowienieSyroRex)tray.SyroRexClient.importZK(new Uri(xml).AbsoluteUri).Cast<object>().Single();
                Assert.Null(order.Payment);
                Assert.False(order.Klient.Faktura || order.Klient.Firma);
                Assert.Equal(1.5f, ((Linia)order.LinesArray[0]).Ilosc);
            }
            finally
            {
                // Restores the thread's culture so later tests on this thread parse as before.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SubiektClient_OfATypeWithoutIntegrator_EndsTheJobWithCreatingClientError()
        {
            var tray = Harness.Start();
            // With module subiektnexo the ini reloads and the remote configuration still loads,
            // but the stock job then can't create a Subiekt client.
            File.WriteAllText(Program.pathINI, Harness.Ini(Harness.Http, Harness.Key, Harness.ApiKey).Replace("module=subiektgt", "module=subiektnexo"));
            tray.readIni();
            Assert.True(tray.readRemoteConfiguration());

            var e = Assert.Throws<CustomException>(() => tray.startSynchronizationStock());
            // The message starts with the CREATING_CLIENT_ERROR code followed by '|'.
            Assert.StartsWith(ResponseCodes.CREATING_CLIENT_ERROR + "|", e.Message);
        }

        [Fact]
        public void PdfUpload_AFailedUploadIsNotMarked_AndIsSentOnTheNextRun()
        {
            var tray = Harness.WithPdfsGenerated();

            // The apiKey is changed in memory only. With a key the stub refuses, the uploads fail
            // and no order is marked.
            tray.iniFile.apiKey = "zly-klucz";
            tray.startUploadMediaDocuments();
            Assert.Equal("0", Harness.Cache("select count(*) from Zamowienia where pdf_FA_PA_uploaded = 1"));
            tray.iniFile.apiKey = Harness.ApiKey;
            // With the right key back, the same orders are sent again and both are marked.
            tray.startUploadMediaDocuments();
            Assert.Equal("2", Harness.Cache("select count(*) from Zamowienia where pdf_FA_PA_uploaded = 1"));
        }

        [Fact]
        public void StockExport_SendsNothingWhenProductsAreOff()
        {
            var tray = Harness.Start();
            tray.createSubiektClient();
            // With ImportProd off, the stock job below must post nothing and store no file hash.
            tray.SubiektClient.ConfigManager.SubiektConfig.ImportProd = 0;
            tray.destroySubiektClient();
            int before = Harness.Received("postbacks.jsonl").Length;

            tray.startSynchronizationStock();

            Assert.Equal(before, Harness.Received("postbacks.jsonl").Length);
            Assert.Null(Program.dataBaseSqlLite.getKeyValueString("last_file_hash"));
        }

        [Fact]
        public void Crc32_IsTheZipVariant()
        {
            // CBF43926 is the standard CRC-32 check value, as used by zip, for the ASCII digits 1
            // to 9, given as eight upper-case hex digits.
            Assert.Equal("CBF43926", Crc32.ComputeToString(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void DocumentSync_OnAnotherDomainOnlyCaches_AndARefusedApiKeyCachesNothing()
        {
            // On the Http domain the job caches the three documents but leaves Subiekt as it was:
            // FEL-001 in document 1 keeps quantity 5, where the Https run sets 6.
            var tray = Harness.Start(Harness.Http);
            tray.startSynchronizationDocuments();
            Assert.Equal("3", Harness.Cache("select count(*) from DocumentsSyroRexCache"));
            Assert.Equal(5m, Harness.Subiekt("SELECT ob_IloscMag FROM dok_Pozycja WHERE ob_DokMagId = 1 AND ob_TowId = 1").Single()[0]);

            // A fresh Start with a refused API key empties the cache. The job then caches nothing
            // and still clears its running flag.
            tray = Harness.Start(Harness.Http, apiKey: "zly-klucz");
            tray.startSynchronizationDocuments();
            Assert.Equal("0", Harness.Cache("select count(*) from DocumentsSyroRexCache"));
            Assert.False(tray.synchronizationDocumentsIsRunning);
        }

        [Fact]
        public void Cache_OrderMovesThroughItsStates_AndIsThenListedByNone()
        {
            var db = Harness.FreshCache();
            // Lists, in a fixed order, the names of the queries that currently return the order;
            // each step below moves it on.
            Func<string> states = () => string.Join(",", new[] {
                db.findSubiektZamowieniaBezDokumentu_FA_PA(10).Any() ? "bezFaPa" : null, db.findSubiektDokSprzedazyBezDokumentu_WZ(10).Any() ? "bezWz" : null,
                db.getSyroRexOrdersToGeneratePDF_FA_PA(10).Any() ? "pdfFaPa" : null, db.getSyroRexOrdersToUpload_PDF_FA_PA().Any() ? "wyslijFaPa" : null,
                db.getSyroRexOrdersToGeneratePDF_WZ(10).Any() ? "pdfWz" : null, db.getSyroRexOrdersToUpload_WZ().Any() ? "wyslijWz" : null }.Where(s => s != null));
            // Order 11, with Subiekt ZK 501 and no sale document yet.
            db.insertZamowienieToDatabase(11, 501);
            Assert.Equal(new[] { 501 }, db.findSubiektZamowieniaBezDokumentu_FA_PA(10));
            Assert.Equal("bezFaPa", states());
            // A PA makes the order ready for its FA/PA PDF and lists it as a sale document without
            // a WZ.
            db.setSubiektPaData(501, 7, "PA 7/2026");
            Assert.Equal("bezWz,pdfFaPa", states());
            db.setSubiektWzData(501, 8, "WZ 8/2026");
            // With the WZ set, it leaves both lists of missing documents and waits for both PDFs.
            Assert.Equal("pdfFaPa,pdfWz", states());
            var order = db.getSyroRexOrdersToGeneratePDF_FA_PA(10).Single();
            // Each name has the type, then mt- with the order id, then the document id, then sgzk-
            // with the ZK id: PA_mt-11_sgpa-7_sgzk-501.
            Assert.Equal("PA_mt-11_sgpa-7_sgzk-501.pdf|WZ_mt-11_sgwz-8_sgzk-501.pdf", order.getPdfFilename_PA_FA() + "|" + order.getPdfFilename_WZ());
            db.setPDF_generated_FA_PA(order);
            db.setPDF_generated_WZ(order);
            Assert.Equal("wyslijFaPa,wyslijWz", states());
            db.setPDF_Uploaded_FA_PA(order);
            db.setPDF_Uploaded_WZ(order);
            // Once both PDFs are uploaded, no query lists the order.
            Assert.Equal("", states());

            db.insertZamowienieToDatabase(12, 502);
            db.insertZamowienieToDatabase(13, 503);
            // The argument caps the rows: orders 12 and 13 both lack an FA/PA, but a limit of 1
            // returns only one.
            Assert.Single(db.findSubiektZamowieniaBezDokumentu_FA_PA(1));
        }

        [Fact]
        public void Cache_DocumentSavedTwiceStaysOneRowWithTheNewerValues_AndKeepsItsSubiektIds()
        {
            var db = Harness.FreshCache();
            // Json.NET's parser accepts the unquoted keys and single-quoted strings used here.
            db.SaveOrUpdateDocumentsInDatabase(JArray.Parse("[{document_id: 5, doc_type: 'WZ', erp_remote_id: '40', document_tags: [], lines: []}]"));
            Assert.Equal("40", (string)db.findInDocumentCache_WZ_to_create_and_upload_fa_pa(40).Single()["erp_remote_id"]);
            // Links the document with erp_remote_id 40 to Subiekt PA 41.
            db.setSubiektPaDataInCache(40, 41, "PA 41/2026");
            // Saving the same document_id again updates the row and keeps its PA link; the null
            // array that follows is accepted and leaves the row as it is.
            db.SaveOrUpdateDocumentsInDatabase(JArray.Parse("[{document_id: 5, doc_type: 'WZ', erp_remote_id: '40', document_tags: ['wms'], lines: [{sku: 'A'}]}]"));
            db.SaveOrUpdateDocumentsInDatabase(null);

            var document = db.GetLast100Documents("WZ").Single();
            Assert.Equal("[\"wms\"]|[{\"sku\":\"A\"}]|41", document["document_tags"] + "|" + document["lines_json"] + "|" + document["subiektPA_ID"]);
            // With a PA linked, the document no longer waits for an FA/PA and is listed for upload
            // instead.
            Assert.Empty(db.findInDocumentCache_WZ_to_create_and_upload_fa_pa(40));
            Assert.Single(db.getDocumentsToUpload_PDF_FA_PA_FOR_WZ());
        }

        [Fact]
        public void IniFile_InSandboxModeSendsTheSandboxKey()
        {
            Harness.FreshCache();
            string path = Path.Combine(Harness.Dir, "sandbox.ini");
            File.WriteAllText(path, "[Data]\naccount_id=1001\nkey=produkcja\nkey_sandbox=piaskownica\nmodule=subiektgt\nsmode=sandbox\ndomain=http://127.0.0.1:8480\n");
            // smode=sandbox makes the config URL carry key_sandbox's value as key.
            Assert.Contains("&key=piaskownica&", new IniFile(path).getConfigURL());
        }
    }
}
