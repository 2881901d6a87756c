/*
 * End-to-end tests, one per job. Some copy the built program into a fresh temp folder, run it as a
 * separate mono process and check its log, its files and the stubs. The rest call TrayApp job
 * methods in this process after Harness has reset the Subiekt database and the cache. Both kinds
 * talk to the same stubs, so counts in the stubs' record files are taken before a job, and only
 * the lines added after it are checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using SyroRex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test a job of ../shared/JOBS.md, through the program's own classes as Main joins them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Copies only the dll, exe and config files, so the copy starts with no ini, logs or sql
        /// folder and takes its first-run path.
        /// </summary>
        static string CopyProgram()
        {
            string dir = Path.Combine(Path.GetTempPath(), "syrorex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "generated"));
            foreach (var file in Directory.GetFiles(Harness.Dir).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            return dir;
        }

        /// <summary>
        /// Starts the copy with -s. Standard output is redirected and read into an empty handler,
        /// which keeps draining the pipe so it can't fill and stall the child. Standard error is
        /// collected only when a builder is passed.
        /// </summary>
        static Process Run(string dir, System.Text.StringBuilder errors = null)
        {
            var start = new ProcessStartInfo("mono", "SyroRex.exe -s") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = errors != null };
            var process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            if (errors != null)
            {
                process.ErrorDataReceived += (s, e) => errors.AppendLine(e.Data);
                process.BeginErrorReadLine();
            }
            return process;
        }

        /// <summary>
        /// Gives the text of the first log file, or an empty string when the logs folder is empty.
        /// GetFiles throws if the folder doesn't exist, so callers create it or call this only
        /// after a first run.
        /// </summary>
        static string Log(string dir) => Directory.GetFiles(Path.Combine(dir, "logs")).Select(File.ReadAllText).FirstOrDefault() ?? "";

        /// <summary>
        /// Polls every 100 ms, up to seconds times ten checks (60 gives 600 checks, about a
        /// minute). It then asserts the condition once more, so a timeout fails the test.
        /// </summary>
        static void WaitFor(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void Start_WritesIniOnFirstRun_ThenRunsJobLoop_AndASecondCopyEnds()
        {
            // Resets the Subiekt database that the copied program will work against.
            Harness.Start();
            string dir = CopyProgram();
            // The first run finds no ini and writes one, with the default module=subiektnexo,
            // along with the folders. It then exits because that ini can't load a remote
            // configuration.
            using (var first = Run(dir))
                Assert.True(first.WaitForExit(60000));
            foreach (var folder in new[] { "sql", "logs", "media" })
                Assert.True(Directory.Exists(Path.Combine(dir, folder)));
            string ini = Directory.GetFiles(dir, "*.ini").Single();
            Assert.Contains("module=subiektnexo", File.ReadAllText(ini));
            Assert.Contains("Remote configuration not loaded - exiting...", Log(dir));

            // Overwriting the written ini with the test one lets the next run load the remote
            // configuration; extra.sql placed in the sql folder must then run inside the job loop.
            File.WriteAllText(ini, Harness.Ini(Harness.Http, Harness.Key, Harness.ApiKey));
            File.WriteAllText(Path.Combine(dir, "sql", "extra.sql"), "SELECT tw_Symbol FROM tw__Towar");
            using (var program = Run(dir))
            {
                try
                {
                    WaitFor(() => Log(dir).Contains("Oczekiwanie na zdarzenie - system aktywny."), 60);
                    // A copy started while the first is running must find the single-instance name
                    // taken and end, writing the already-running message into the same log.
                    using (var second = Run(dir))
                        Assert.True(second.WaitForExit(60000));
                    Assert.Contains("Ten program jest już uruchomiony", Log(dir));
                    // The first copy must get through a full stock synchronization, extra query
                    // included, and still be running.
                    WaitFor(() => Log(dir).Contains("Zakończono synchronizację stanów magazynowych"), 60);
                    Assert.Contains("Zakonczono zapytanie SQLextra.sql", Log(dir));
                    Assert.False(program.HasExited);
                }
                finally
                {
                    // The job loop keeps the process alive, so it is killed whatever the outcome.
                    program.Kill();
                }
            }
        }

        [Fact]
        public void RemoteConfigRefusal_EndsTheProgram()
        {
            Harness.Start();
            string dir = CopyProgram();
            Directory.CreateDirectory(Path.Combine(dir, "sql"));
            using (var first = Run(dir))
                Assert.True(first.WaitForExit(60000));
            // Replaces the key with one the stub refuses.
            File.WriteAllText(Directory.GetFiles(dir, "*.ini").Single(), Harness.Ini(Harness.Http, "zly-klucz", Harness.ApiKey));
            // Deleting the first run's log means the assertions below read only the second run's
            // lines; Single also checks that the first run wrote exactly one log.
            File.Delete(Directory.GetFiles(Path.Combine(dir, "logs")).Single());
            using (var program = Run(dir))
                Assert.True(program.WaitForExit(60000));
            Assert.Contains("readRemoteConfiguration:False", Log(dir));
            Assert.Contains("Remote configuration not loaded - exiting...", Log(dir));
        }

        [Fact]
        public void OrderImport_CreatesOneZkPerNewOrder_AndSkipsStoredOrders()
        {
            var tray = Harness.Start();
            // Each job here creates the Subiekt client before it runs and destroys it afterwards.
            tray.createSubiektClient();
            tray.startSynchronizationOrders();
            tray.destroySubiektClient();

            var zk = Harness.Subiekt("SELECT dok_Id, dok_OdbiorcaId, dok_MagId, dok_Waluta, dok_Rezerwacja, dok_WartBrutto, dok_KwPrzelew, dok_KwGotowka, dok_Wystawil FROM dok__Dokument WHERE dok_Typ = 16 ORDER BY dok_Id");
            // Each row starts with dok_Id, which the comparisons below skip; the other columns
            // follow the SELECT order.
            Assert.Equal(2, zk.Count);
            // found by NIP; gross prices; transport as the service TRANSPORT; transfer payment
            Assert.Equal(new object[] { 1, 1, "PLN", 1, 1003.5m, 1003.5m, DBNull.Value, "syrorex.pl" }, zk[0].Skip(1));
            Assert.Equal(new object[] { "FEL-001", 2m, "TRANSPORT", 1m }, Harness.Subiekt($"SELECT tw_Symbol, ob_Ilosc FROM dok_Pozycja JOIN tw__Towar ON tw_Id = ob_TowId WHERE ob_DokHanId = {zk[0][0]} ORDER BY ob_Id").SelectMany(r => r));
            Assert.Equal(2, Harness.Subiekt("SELECT tw_Rodzaj FROM tw__Towar WHERE tw_Symbol = 'TRANSPORT'").Single()[0]);
            // new customer and new product; the long postcode goes in front of the town; cash payment
            Assert.Equal(new object[] { 2, 2, "EUR", 1, 123m, DBNull.Value, 123m, "syrorex.pl" }, zk[1].Skip(1));
            Assert.Equal(new object[] { "MT_502", "Jan Nowak", "D-10115 Berlin", "" }, Harness.Subiekt("SELECT kh_Symbol, adr_Nazwa, adr_Miejscowosc, adr_Kod FROM kh__Kontrahent JOIN adr__Ewid ON adr_IdObiektu = kh_Id WHERE kh_Id = 2").Single());
            Assert.Single(Harness.Subiekt("SELECT tw_Id FROM tw__Towar WHERE tw_Symbol = 'NAK-100'"));
            // The cache maps each order id to its ZK's dok_Id, and customer 501 to Subiekt
            // customer 1.
            Assert.Equal(zk[0][0].ToString(), Harness.Cache("select subiektID from Zamowienia where syrorexID = 1765620000"));
            Assert.Equal("1", Harness.Cache("select subiektID from Klienci where syrorexID = 501"));

            tray.createSubiektClient();
            // A second run over the same orders finds both already cached and skips them, so there
            // are still two ZK.
            tray.startSynchronizationOrders();
            tray.destroySubiektClient();
            Assert.Equal(2, Harness.Subiekt("SELECT dok_Id FROM dok__Dokument WHERE dok_Typ = 16").Count);
        }

        [Fact]
        public void NumberingSync_LinksFaPaAndTheirWzToTheOrders()
        {
            // Two orders, with FS+WZ and PA+WZ inserted straight into Subiekt.
            var tray = Harness.WithOrdersInvoiced();
            tray.createSubiektClient();
            tray.SubiektClient.synchronizujNumeracje();
            tray.destroySubiektClient();

            // The cache fields are joined with '|' in one SQLite query. An unlinked FA or PA reads
            // 0, so the first order shows FA and WZ with PA 0, and the second shows PA and WZ with
            // FA 0.
            Assert.Equal($"{Harness.DokId("FS 7/2026")}|FS 7/2026|0|{Harness.DokId("WZ 7/2026")}|WZ 7/2026",
                Harness.Cache("select subiektFA_ID || '|' || subiektFA_NrPelny || '|' || subiektPA_ID || '|' || subiektWZ_ID || '|' || subiektWZ_NrPelny from Zamowienia where syrorexID = 1765620000"));
            Assert.Equal($"0|{Harness.DokId("PA 7/2026")}|PA 7/2026|{Harness.DokId("WZ 8/2026")}",
                Harness.Cache("select subiektFA_ID || '|' || subiektPA_ID || '|' || subiektPA_NrPelny || '|' || subiektWZ_ID from Zamowienia where syrorexID = 1765623600"));
        }

        [Fact]
        public void PdfGeneration_WritesTheNamedPdfs_ForOrdersAndCachedWmsWz()
        {
            // Imports the orders, invoices them, caches the WZ documents and generates every PDF.
            Harness.WithPdfsGenerated();

            int zk1 = Harness.ZkOf(1765620000), zk2 = Harness.ZkOf(1765623600);
            string media = Path.Combine(Harness.Dir, "media");
            // Ordinal sorting lets the exact set be compared: one FA or PA and one WZ per order,
            // plus an FA for the cached document 9003, named with its Subiekt FA id 3 and WZ id 4.
            Assert.Equal(new[] { "FA_mt-1765620000_sgfa-" + Harness.DokId("FS 7/2026") + "_sgzk-" + zk1 + ".pdf", "FA_mt-9003_sgfa-3_sgwz-4.pdf",
                    "PA_mt-1765623600_sgpa-" + Harness.DokId("PA 7/2026") + "_sgzk-" + zk2 + ".pdf", "WZ_mt-1765620000_sgwz-" + Harness.DokId("WZ 7/2026") + "_sgzk-" + zk1 + ".pdf",
                    "WZ_mt-1765623600_sgwz-" + Harness.DokId("WZ 8/2026") + "_sgzk-" + zk2 + ".pdf" },
                Directory.GetFiles(media).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // The PDF is read as text; it must start with the PDF header and carry the document
            // number as a string literal, as well as a product symbol.
            string wmsPdf = File.ReadAllText(Path.Combine(media, "FA_mt-9003_sgfa-3_sgwz-4.pdf"));
            Assert.StartsWith("%PDF-", wmsPdf);
            Assert.Contains("(FS 1/2026)", wmsPdf);
            Assert.Contains("FEL-002", wmsPdf);
            // The cached document 9003 is linked to Subiekt FA 3, FS 1/2026.
            Assert.Equal("3|FS 1/2026", Harness.Cache("select subiektFA_ID || '|' || subiektFA_NrPelny from DocumentsSyroRexCache where document_id = 9003"));
            Assert.Equal("2", Harness.Cache("select count(*) from Zamowienia where pdf_FA_PA_generated = 1 and pdf_WZ_generated = 1"));
        }

        [Fact]
        public void PdfUpload_SendsEachPdfOnce_AndMarksItUploaded()
        {
            var tray = Harness.WithPdfsGenerated();
            // Earlier upload records are counted, so only the lines added by this test are
            // checked.
            int before = Harness.Received("uploads.jsonl").Length;

            tray.startUploadMediaDocuments();
            // The second run finds every PDF marked uploaded and sends nothing. That leaves five
            // lines in all: two FA/PA, two WZ and one for document 9003.
            tray.startUploadMediaDocuments();

            var sent = Harness.Received("uploads.jsonl").Skip(before).ToArray();
            Assert.Equal(5, sent.Length);
            Assert.Contains(sent, s => s.Contains("\"order\": 1765620000, \"type\": \"invoice\", \"attachmentId\": \"" + Harness.DokId("FS 7/2026") + "\""));
            Assert.Contains(sent, s => s.Contains("\"order\": 1765623600, \"type\": \"receipt\""));
            Assert.Equal(2, sent.Count(s => s.Contains("\"type\": \"wz\"")));
            Assert.Contains(sent, s => s.Contains("\"order\": 9003, \"type\": \"invoice\", \"attachmentId\": \"3\", \"file\": \"FA_mt-9003_sgfa-3_sgwz-4.pdf\""));
            Assert.Equal("2", Harness.Cache("select count(*) from Zamowienia where pdf_FA_PA_uploaded = 1 and pdf_WZ_uploaded = 1"));
            Assert.Equal("1", Harness.Cache("select subiektFA_uploaded from DocumentsSyroRexCache where document_id = 9003"));
        }

        [Fact]
        public void StockExport_SendsTheGzippedXmlByFtp_WithASuccessPostback_AndSkipsAnUnchangedFile()
        {
            var tray = Harness.Start();
            // Added after Start, which clears the query list. The column alias becomes the element
            // name symboltowaru, lower-case and without the space, as checked below.
            Program.sql_queries.Add("extra.sql", "SELECT tw_Symbol AS `Symbol towaru` FROM tw__Towar WHERE tw_Id = 1");
            // a failing query leaves the sections after custom_sql in place
            Program.sql_queries.Add("zle.sql", "SELECT nie_ma_kolumny FROM tw__Towar");
            string upload = Path.Combine(Harness.State, "ftp", "upload", "1001");
            // Files from earlier tests are removed from the account's upload folder, so Single
            // below sees only this test's file.
            if (Directory.Exists(upload))
                Directory.Delete(upload, true);
            int before = Harness.Received("postbacks.jsonl").Length;

            tray.startSynchronizationStock();
            // The second run builds the same file, yet only one file and one postback may result,
            // so the unchanged export is not sent again.
            tray.startSynchronizationStock();

            string sent = Directory.GetFiles(upload).Single();
            // The crc32 of the gzipped file as sent must equal both the postback parameter and the
            // last_file_hash stored in the cache.
            string crc = Crc32.ComputeToString(File.ReadAllBytes(sent));
            var postback = Harness.Received("postbacks.jsonl").Skip(before).Single();
            Assert.Contains("\"client_extraparams[crc32]\": \"" + crc + "\"", postback);
            Assert.Contains("\"client_response[statusType]\": \"success\"", postback);
            Assert.Equal(crc, Program.dataBaseSqlLite.getKeyValueString("last_file_hash"));
            XElement file;
            using (var gzip = new GZipStream(File.OpenRead(sent), CompressionMode.Decompress))
                file = XElement.Load(gzip);
            // The sections come in this order, and those after custom_sql are present even though
            // zle.sql failed.
            Assert.Equal(new[] { "maginfo", "vat", "custom_sql", "products", "mag_detail" }, file.Elements().Select(e => e.Name.LocalName));
            Assert.Equal("FEL-001", (string)file.Element("custom_sql").Element("extra.sql").Element("result").Element("symboltowaru"));
            var felga = file.Element("products").Elements("prod").Single(p => (string)p.Element("symbol") == "FEL-001");
            // Attributes are written as name=value#id and sorted, so their order in the file
            // doesn't matter.
            Assert.Equal(new[] { "Materiał=Aluminium#3", "Rozmiar=17 cali#1" }, felga.Element("attribs").Elements("a").Select(a => a.Element("name").Value + "=" + a.Element("value").Value + "#" + a.Element("id").Value).OrderBy(a => a));
            // The first stock entry of FEL-001 in warehouse 1; its price lists come in the order
            // Detaliczna, Hurtowa.
            var stan = file.Element("mag_detail").Elements("entry").First(e => (string)e.Element("sku") == "FEL-001" && (string)e.Element("magid") == "1");
            Assert.Equal("10", (string)stan.Element("quantity_avail"));
            Assert.Equal(new[] { "Detaliczna", "Hurtowa" }, stan.Element("cenniki").Elements().Select(c => (string)c.Element("name")));
            Assert.StartsWith("100", (string)stan.Element("cenniki").Elements().First().Element("profit_netto"));
        }

        [Fact]
        public void DocumentSync_CachesPzPwWz_AndCorrectsTaggedPzPwInSubiekt()
        {
            // On this domain the document job also corrects Subiekt; RuleTests checks that on the
            // Http domain it only caches.
            var tray = Harness.Start(Harness.Https);
            tray.startSynchronizationDocuments();

            // The cached document types are listed in document_id order.
            Assert.Equal("PZ,PW,WZ", Harness.Cache("select group_concat(doc_type) from (select doc_type from DocumentsSyroRexCache order by document_id)"));
            // The three lines of Subiekt document 1 after correction, each as symbol, quantity and
            // serial number, flattened into one list.
            Assert.Equal(new object[] { "FEL-001", 6m, "DST-2026-001", "FEL-002", 10m, DBNull.Value, "FEL-018", 3m, DBNull.Value },
                Harness.Subiekt("SELECT tw_Symbol, ob_IloscMag, ob_NumerSeryjny FROM dok_Pozycja JOIN tw__Towar ON tw_Id = ob_TowId WHERE ob_DokMagId = 1 ORDER BY ob_Id").SelectMany(r => r));
            Assert.Equal(new object[] { "(ROZBITY_NA_PRZYJECIU_WMS)FEL-018", 2 }, Harness.Subiekt("SELECT tw_Nazwa, tw_IdVatSp FROM tw__Towar WHERE tw_Symbol = 'FEL-018'").Single());
            Assert.Equal(new object[] { "OPO-001", 3m, "DST-PW-007" }, Harness.Subiekt("SELECT tw_Symbol, ob_IloscMag, ob_NumerSeryjny FROM dok_Pozycja JOIN tw__Towar ON tw_Id = ob_TowId WHERE ob_DokMagId = 2").Single());
        }

        static string Xdotool(string args)
        {
            // ReadToEnd returns once xdotool closes its output, normally when it exits, so its
            // mouse and sleep commands are done by then.
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
                return xdotool.StandardOutput.ReadToEnd();
        }

        // trayer's panel is as wide as the icons docked in it, plus 2 pixels.
        static int PanelWidth() => int.Parse(System.Text.RegularExpressions.Regex.Match(Xdotool("search --name ^panel$ getwindowgeometry %1"), @"Geometry: (\d+)x").Groups[1].Value);

        [Fact]
        public void TrayMenu_ShowsTheIcon_AndZakonczEndsTheProgram()
        {
            Harness.Start();
            string dir = CopyProgram();
            // Created so Log can be called before the program writes its first line.
            Directory.CreateDirectory(Path.Combine(dir, "logs"));
            // The program uses the ini named after the processor id, which the Management stub
            // builds from /proc/cpuinfo, so the first-run path is skipped.
            File.WriteAllText(Path.Combine(dir, Program.getProcessorID() + ".ini"), Harness.Ini(Harness.Http, Harness.Key, Harness.ApiKey));
            var errors = new System.Text.StringBuilder();
            // trayer gives the icon a tray to dock in, at the top left, sized to the icons it
            // holds.
            using (var trayer = Process.Start("trayer", "--edge top --align left --widthtype request --height 32"))
            using (var program = Run(dir, errors))
            {
                try
                {
                    // Waits for the job loop to start and for the icon to widen the panel past its
                    // empty 2 pixels.
                    WaitFor(() => Log(dir).Contains("Oczekiwanie na zdarzenie - system aktywny.") && PanelWidth() > 2, 60);
                    // A click on the icon opens the menu in the top left corner, where "Zakończ" is its only item.
                    Xdotool("mousemove 13 16 click 1 sleep 1 mousemove 60 20 click 1");
                    // Choosing Zakończ must end the program within five seconds. The WaitForExit
                    // without a timeout that follows also waits for the redirected error output to
                    // be read, so errors is complete before it is checked.
                    Assert.True(program.WaitForExit(5000));
                    program.WaitForExit();
                    // The panel is back at 2 pixels once the icon has left the tray.
                    WaitFor(() => PanelWidth() == 2, 5);
                    // An icon left undisposed reaches the finalizer after the message loop, which throws.
                    Assert.DoesNotContain("NotifyIcon.Dispose", errors.ToString());
                }
                finally
                {
                    // The program is killed only if the menu didn't end it; trayer is killed in
                    // every case.
                    if (!program.HasExited)
                        program.Kill();
                    trayer.Kill();
                }
            }
        }
    }
}
