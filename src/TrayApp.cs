/*
 * Runs a tray-icon background worker that moves data between the SyroRex service, the Subiekt
 * client and a local SQLite cache. Setup has an order. readIni loads iniFile,
 * readRemoteConfiguration builds configManager and ftpClient from it, and CreateSyroRexClient also
 * needs configManager. setTimer then loops, and on each 10-second pass it runs the order, stock
 * and document jobs whose elapsed-time counters have reached their configured intervals. The
 * Subiekt client is shared state: createSubiektClient builds it for a job and destroySubiektClient
 * releases it in finally blocks. Three running flags keep a job from starting while its previous
 * run is still marked active.
 */
using CommandLine;
using log4net;
using SyroRex.Properties;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Data.SQLite;
using System.Data;
using System.Timers;

namespace SyroRex
{
    class TrayApp : IDisposable
    {
        /// <summary>
        /// Created in the constructor before createTrayIcon configures it. Every balloon tip and
        /// tooltip change goes through this one icon, and Dispose hides and releases it.
        /// </summary>
        public NotifyIcon notifyIcon;
        System.Timers.Timer timer;

        /// <summary>
        /// Last value passed to changeTrayStatus; only the tooltip text is derived from it.
        /// </summary>
        TrayStatus status = TrayStatus.IDLE;
        /// <summary>
        /// Set by readIni. readRemoteConfiguration hands it to the config manager and
        /// isRestApiEnabled reads its API fields, so readIni has to run first.
        /// </summary>
        public IniFile iniFile;
        /// <summary>
        /// Built by readRemoteConfiguration. The jobs and setTimer dereference it without a null
        /// check, so it must exist before any of them run.
        /// </summary>
        RemoteSyroRexConfigManager configManager;

       
        /// <summary>
        /// Created at most once by CreateSyroRexClient and kept afterwards. The order and stock
        /// jobs call it without a null check.
        /// </summary>
        SyroRexClient syroRexClient;
        /// <summary>
        /// Null between jobs. createSubiektClient fills it only when it is empty, and
        /// destroySubiektClient closes and clears it, so nested create calls within one job share a
        /// single instance.
        /// </summary>
        AbstractSubiektClient subiektClient;
        /// <summary>
        /// Built by readRemoteConfiguration only when the remote configuration parsed; the stock
        /// job compresses and uploads through it.
        /// </summary>
        FtpClient ftpClient;

        /// <summary>
        /// Copied from configManager when the remote configuration parsed, otherwise left null.
        /// </summary>
        public GlobalConfig globalConfig;
        /// <summary>
        /// Milliseconds counted by setTimer since the order job last ran. Each loop pass adds
        /// 10000, and the job resets it to 0. The two counters below work the same way for stock
        /// and documents.
        /// </summary>
        long timeElapsedOrders =0;
        long timeElapsedStocks = 0;
        long timeElapsedDocuments = 0;
        /// <summary>
        /// Reentry guards. Each job sets its flag before work and clears it in finally, and it
        /// skips the whole run while its flag is already true.
        /// </summary>
        public bool synchronizationOrdersIsRunning = false;
        public bool synchronizationDocumentsIsRunning = false;
        public bool synchronizationStockIsRunning = false;

        /// <summary>
        /// Tray states; changeTrayStatus maps each value to a tooltip text.
        /// </summary>
        public enum TrayStatus{
            IMPORTING_ZK=0,
            IMPORTING_STOCK=1,
            SENDING_FILE=2,
            IDLE=3
        }

        /// <summary>
        /// The icon object must exist before createTrayIcon sets its properties, so it is created
        /// first; the icon is visible once construction ends.
        /// </summary>
        public TrayApp()
        {
            notifyIcon = new NotifyIcon();
            createTrayIcon();
        }

        /// <summary>
        /// Runs the numbering sync on subiektClient, which must already exist. A CustomException is
        /// logged and rethrown so the caller stops. Any other exception is only logged, so the
        /// order job goes on to PDF generation.
        /// </summary>
        private void startSynchronizationNumberDocuments()
        {
            try
            {
                Program.log.Info("Rozpoczecie synchronizacji numeracji dokumentow");
                subiektClient.synchronizujNumeracje();
                Program.log.Info("Zakonczenie synchronizacji numeracji dokumentow");
            }
            catch (CustomException e)
            {
                Program.log.Error("Synchronizacja numeracji dokumentow nie powiodla sie", e);
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Synchronizacja numeracji dokumentow nie powiodla sie. Błąd: " + e.Message);
            }
        }

        /// <summary>
        /// Runs up to two PDF generation steps, each skipped when its config flag is 0 and run for
        /// any other value. A CustomException in the FA/PA step is rethrown and also skips the WZ
        /// step. Other exceptions are logged and the WZ step still runs. Needs subiektClient to
        /// exist.
        /// </summary>
        private void startSynchronizationMediaDocuments()
        {
            if (configManager.SubiektConfig.export_pdf_pafa == 0)
            {
                Program.log.Info("Pominiecie generowania PDF (FA PA) ");
            }
            else
            {
                try
                {
                    Program.log.Info("Generowanie PDF FA PA");
                    subiektClient.clientGenerujPDF_FA_PA(100);
                    Program.log.Info("Zakonczenie Generowanie PDF FA PA");
                }
                catch (CustomException e)
                {
                    Program.log.Error("Generowanie PDF FA PA nie powiodlo sie", e);
                    throw;
                }
                catch (Exception e)
                {
                    Program.log.Error("Generowanie PDF FA PA nie powiodlo sie", e);
                }
            }

            if (configManager.SubiektConfig.export_pdf_wz == 0)
            {
                Program.log.Info("Pominiecie generowania PDF (WZ) ");
            }
            else
            {
                try
                {
                    Program.log.Info("Generowanie PDF WZ");
                    subiektClient.clientGenerujPDF_WZ(10);
                    Program.log.Info("Zakonczenie Generowanie PDF WZ");
                }
                catch (CustomException e)
                {
                    Program.log.Error("Generowanie PDF WZ nie powiodlo sie", e);
                    throw;
                }
                catch (Exception e)
                {
                    Program.log.Error("Generowanie PDF WZ nie powiodlo sie", e);
                }
            }

        }

        /// <summary>
        /// Pulls PZ, PW and WZ documents from SyroRex into the SQLite cache, then hands cached PZ
        /// and PW entries with a numeric erp_remote_id to Subiekt. Every exception is logged and
        /// swallowed here, so a failure never reaches setTimer's handlers.
        /// </summary>
        public void startSynchronizationDocuments()
        {
            if (!synchronizationDocumentsIsRunning)
            {
                try
                {
                    // Set inside try, so the finally below clears it on every exit path, including
                    // the return in the catch.
                    synchronizationDocumentsIsRunning = true;
                    {
                        // Fetched documents are stored first. The handler then works from the
                        // cache's last 100 PZ entries rather than from this response, so entries
                        // cached on earlier runs are passed again.
                        JArray dokumentyPZ = Program.ImportDocumentsFromSyroRex("PZ");
                        Program.dataBaseSqlLite.SaveOrUpdateDocumentsInDatabase(dokumentyPZ);
                        JArray ostatnie100TylkoPZ = Program.dataBaseSqlLite.GetLast100Documents("PZ");
                        // Keyed by the parsed erp_remote_id. An entry whose id is missing, empty
                        // or not an int is skipped, and a repeated id keeps the later entry. For
                        // example, ids "15", "abc", "15" give one key 15 holding the third entry.
                        Dictionary<int, JToken> purchaseDocuments = new Dictionary<int, JToken>();
                        foreach (JToken doc in ostatnie100TylkoPZ) {
                            string erpRemoteId = doc["erp_remote_id"]?.ToString();
                            int erpRemoteIdInt;
                            if (!string.IsNullOrEmpty(erpRemoteId) && int.TryParse(erpRemoteId, out erpRemoteIdInt))
                            {
                                purchaseDocuments[erpRemoteIdInt] = doc;
                            }
                        }

                        if (purchaseDocuments.Count > 0)
                        {
                            // Only built when there is work. createSubiektClient returns at once
                            // if the client exists, so the PW block below reuses this one, and the
                            // finally destroys it after all three blocks.
                            createSubiektClient();
                            foreach (KeyValuePair<int, JToken> doc in purchaseDocuments)
                            {
                                subiektClient.felga__process_RozbijPozycjeDoPZ_SGT_Z_MT(doc.Key, doc.Value);
                            }
                        }

                    }
                    {
                        // Same flow as the PZ block with PW documents, handed to the same Subiekt
                        // method.
                        JArray dokumentyPW = Program.ImportDocumentsFromSyroRex("PW");
                        Program.dataBaseSqlLite.SaveOrUpdateDocumentsInDatabase(dokumentyPW);
                        JArray ostatnie100TylkoPW = Program.dataBaseSqlLite.GetLast100Documents("PW");

                        Dictionary<int, JToken> purchaseDocuments = new Dictionary<int, JToken>();
                        foreach (JToken doc in ostatnie100TylkoPW)
                        {
                            string erpRemoteId = doc["erp_remote_id"]?.ToString();
                            int erpRemoteIdInt;
                            if (!string.IsNullOrEmpty(erpRemoteId) && int.TryParse(erpRemoteId, out erpRemoteIdInt))
                            {
                                purchaseDocuments[erpRemoteIdInt] = doc;
                            }
                        }

                        if (purchaseDocuments.Count > 0)
                        {
                            createSubiektClient();
                            foreach (KeyValuePair<int, JToken> doc in purchaseDocuments)
                            {
                                subiektClient.felga__process_RozbijPozycjeDoPZ_SGT_Z_MT(doc.Key, doc.Value);
                            }
                        }

                    }
                    {
                        // WZ documents are only saved to the cache; nothing in this method passes
                        // them to Subiekt.
                        JArray dokumentyWZ = Program.ImportDocumentsFromSyroRex("WZ");
                        Program.dataBaseSqlLite.SaveOrUpdateDocumentsInDatabase(dokumentyWZ);
                    }
                }
                catch (Exception e)
                {
                    // Any failure ends the whole run here, so a PZ error also skips the PW and WZ
                    // blocks. The finally still runs after this return.
                    Program.log.Error(e);
                    return;
                }
                finally
                {
                    // Also runs when no client was created, since destroySubiektClient does
                    // nothing for a null client.
                    destroySubiektClient();
                    synchronizationDocumentsIsRunning = false;
                }
            }
        }


        /// <summary>
        /// Imports SyroRex orders as ZK documents, then runs numbering sync, PDF generation and
        /// PDF upload in that order. The upload step only finds files after generation has written
        /// them. Requires subiektClient to be created already; setTimer does this before calling.
        /// </summary>
        public void startSynchronizationOrders()
        {
            Console.WriteLine("startSynchronizationOrders");

            // Runs only when ExportZam equals exactly 1 and no earlier run is still flagged.
            // Failing either condition leads to the else branch's log line.
            if (( configManager.SubiektConfig.ExportZam.Equals(1)  ) && !synchronizationOrdersIsRunning)
            {
                synchronizationOrdersIsRunning = true;
                int numberOfUpdatedOrders = 0;
                try
                {
                    showBalloonTip(500, "Synchronizacja", "Pobieranie zamówień z SyroRex", ToolTipIcon.Info);
                    Program.log.Info("Rozpoczęto pobieranie zamówień z SyroRex");
                    // importZK returns an ArrayList, and the foreach below casts each element to
                    // ZamowienieSyroRex, so an element of another type throws
                    // InvalidCastException.
                    ArrayList orders = syroRexClient.importZK(configManager.getOrdersUrl);
                    Program.log.Info(String.Format("Pobrano {0} zamówień z SyroRex",orders.Count));
                    int processedOrders = 0;
                    var last500Ids = Program.dataBaseSqlLite.getLast500ZamowieniaIds();
                    foreach (ZamowienieSyroRex order in orders)
                    {

                        // Orders whose ZamId already exists in the local database are skipped, so
                        // only unrecorded orders reach createZamowienie. processedOrders counts
                        // skipped and created orders alike, giving log positions such as [3 / 10].
                        if (!Program.dataBaseSqlLite.existZamowienie(order.ZamId))
                        {
                            Program.log.Info("Tworzenie zamowienia jako ZK: [" + processedOrders.ToString() + " / " + orders.Count.ToString() + "]" + order.ZamId.ToString());
                            // Only a true result counts toward numberOfUpdatedOrders; a false
                            // result is not logged here.
                            if (subiektClient.createZamowienie(order))
                            {
                                numberOfUpdatedOrders++;
                            }
                        }
                        else
                        {
                            Program.log.Info("Pomijanie istniejącego zamowienia: [" + processedOrders.ToString() + " / " + orders.Count.ToString() + "]" + order.ZamId.ToString());
                        }

                        processedOrders++;
                    }

                    if (numberOfUpdatedOrders > 0)
                    {
                        Program.log.Info("Ilość utworzonych zamowien: " + numberOfUpdatedOrders.ToString());
                        showBalloonTip(1000, "Utworzono nowe zamówienia ( ZK) ", "Ilość utworzonych: " + numberOfUpdatedOrders.ToString(), ToolTipIcon.Info);
                    }
                    // These steps run in sequence: numbering, then PDF generation, then upload of
                    // the generated files. A CustomException from any of them skips the rest and
                    // reaches the catch below.
                    startSynchronizationNumberDocuments();
                    startSynchronizationMediaDocuments();
                    startUploadMediaDocuments();
                    return;
                }
                catch (CustomException e)
                {
                    Program.log.Error("Nie udało się pobrać zamówień", e);
                    throw;
                }
                catch (Exception e)
                {
                    Program.log.Error("Synchronizacja zamówień nie powiodła się", e);
                    // Other exceptions are wrapped as the UNKNOWN_ERROR code, a '|' and a message,
                    // the code|message form used across this class.
                    throw new CustomException(ResponseCodes.UNKNOWN_ERROR + "|Synchronizacja zamówień nie powiodła się.", e);
                }
                finally
                {
                    // Runs on success and failure alike, so the tray returns to idle and the flag
                    // below is cleared even when an exception propagates. When orders were created
                    // it also shows a count balloon here.
                    changeTrayStatus(TrayStatus.IDLE);
                    if (numberOfUpdatedOrders > 0)
                    {
                        Program.log.Info(String.Format("Utworzono {0} nowych zamówień od klientów" , numberOfUpdatedOrders));
                        notifyIcon.ShowBalloonTip(1000, "Utworzono zamówienia od klientów", String.Format("Dodanych zamówień: {0}" , numberOfUpdatedOrders), ToolTipIcon.None);
                    }
                   
                    synchronizationOrdersIsRunning = false;
                }
            }
            else
            {
                Program.log.Info(String.Format("Pobieranie zamówień jest wyłączone w ustawieniach SyroRex. Wartość ExportZam: {0}",configManager.SubiektConfig.ExportZam));
            }
        }

        /// <summary>
        /// Both API fields of iniFile must be non-null; only null is checked. Gates PDF upload and
        /// the document job.
        /// </summary>
        public bool isRestApiEnabled()
        {
            return iniFile.apiKey != null && iniFile.apiDomainSeller != null;
        }

        /// <summary>
        /// Uploads in three phases: FA/PA PDFs for orders, FA/PA PDFs for cached WZ documents, then
        /// WZ PDFs for orders. Phases one and two run only when export_pdf_pafa is above 0, and
        /// phase three only when export_pdf_wz is above 0. A row is marked as uploaded only after a
        /// successful upload, so rows stay unmarked when an upload fails or a file is missing.
        /// </summary>
        public void startUploadMediaDocuments()
        {
            if (isRestApiEnabled())
            {
                try
                {
                    if (configManager.SubiektConfig.export_pdf_pafa > 0)
                    {
                        Program.log.Info("Rozpoczecie wysylania zalacznikow pdf do dokumentow sprzedazowych ( FA i PA ) do zamowien w syrorex");
                        foreach (SQLLiteOrder order in Program.dataBaseSqlLite.getSyroRexOrdersToUpload_PDF_FA_PA())
                        {
                            // Orders that qualify for neither FA nor PA are passed over without a
                            // log line.
                            if (order.uploadAsFA() || order.uploadAsPA())
                            {
                                Program.log.Info("Wysylanie PDF ( FA i PA ) do zamowienia " + order.ToString());

                                // The path is the media directory string joined to the file name
                                // by plain concatenation. A missing file is logged and the order
                                // stays unmarked.
                                if (File.Exists(Program.workingDirMedia + order.getPdfFilename_PA_FA()))
                                {
                                    // invoice is the default. When uploadAsPA is true the type
                                    // becomes receipt, so an order true for both FA and PA is sent
                                    // as receipt.
                                    string subiektType = "invoice";
                                    if (order.uploadAsPA())
                                    {
                                        subiektType = "receipt";
                                    }

                                    if (Program.uploadDocumentAttachment(order.masstrasdeID, Program.workingDirMedia + order.getPdfFilename_PA_FA(), subiektType, order.getSubiekt_PA_FA_ID()))
                                    {
                                        Program.log.Info("Wyslano");
                                        Program.dataBaseSqlLite.setPDF_Uploaded_FA_PA(order);
                                    }
                                    else
                                    {
                                        Program.log.Error("Nie udało się wysłać załącznika");
                                    }


                                }
                                else
                                {
                                    Program.log.Error("Nie znaleziono pliku : " + Program.workingDirMedia + order.getPdfFilename_PA_FA());
                                }

                            }
                        }
                        Program.log.Info("Zakonczenie wysylania zalacznikow pdf do dokumentow sprzedazowych ( FA i PA ) do zamowien w syrorex");

                        // Second phase, still inside the export_pdf_pafa check. Each cached WZ
                        // document may carry a PA and an FA id, and each id above 0 gets its own
                        // upload.
                        foreach (JToken dokument in Program.dataBaseSqlLite.getDocumentsToUpload_PDF_FA_PA_FOR_WZ())
                        {
                            // Per-document try, so a conversion or upload error is logged and the
                            // loop moves on to the next document.
                            try
                            {
                                int subiektWZ_ID = Convert.ToInt32(dokument["erp_remote_id"]);
                                int mtDocumentId = Convert.ToInt32(dokument["document_id"]);
                                int pa_sg_id = Convert.ToInt32(dokument["subiektPA_ID"]);
                                int fa_sg_id = Convert.ToInt32(dokument["subiektFA_ID"]);

                                Program.log.Info("Wysylanie PDF ( WZ ) do WZ " + subiektWZ_ID.ToString());

                                if (pa_sg_id > 0)
                                {
                                    // Name built from the three ids: for example, document 42, PA
                                    // 7 and WZ 9 give PA_mt-42_sgpa-7_sgwz-9.pdf. This phase
                                    // uploads without checking that the file exists.
                                    string pdfname = string.Format("PA_mt-{0}_sgpa-{1}_sgwz-{2}.pdf", mtDocumentId, pa_sg_id, subiektWZ_ID);
                                    string pdffullpath = Path.Combine(Program.workingDirMedia , pdfname);
                                    if (Program.uploadDocumentAttachment(mtDocumentId, pdffullpath, "receipt", pa_sg_id))
                                    {
                                        SQLiteCommand command = new SQLiteCommand(Program.dataBaseSqlLite.dbConnection);
                                        // Marks only the row still flagged 0 for this document and
                                        // PA id; rows already marked are left as they are.
                                        command.CommandText = "update DocumentsSyroRexCache set subiektPA_uploaded = 1  where subiektPA_uploaded = 0 and document_id = :mtID and subiektPA_ID=:subiektPA_ID ";
                                        command.Parameters.Add("mtID", DbType.UInt32).Value = mtDocumentId;
                                        command.Parameters.Add("subiektPA_ID", DbType.UInt32).Value = pa_sg_id;
                                        command.ExecuteNonQuery();
                                        command.Dispose();
                                    }
                                    else
                                    {
                                        Program.log.Error("Nie udało się wysłać załącznika");
                                    }
                                }

                                if (fa_sg_id > 0)
                                {
                                    // Same naming as the PA file with the FA prefix and sgfa, for
                                    // example FA_mt-42_sgfa-7_sgwz-9.pdf.
                                    string pdfname = string.Format("FA_mt-{0}_sgfa-{1}_sgwz-{2}.pdf", mtDocumentId, fa_sg_id, subiektWZ_ID);
                                    string pdffullpath = Path.Combine(Program.workingDirMedia, pdfname);
                                    if (Program.uploadDocumentAttachment(mtDocumentId, pdffullpath, "invoice", fa_sg_id))
                                    {
                                        SQLiteCommand command = new SQLiteCommand(Program.dataBaseSqlLite.dbConnection);
                                        command.CommandText = "update DocumentsSyroRexCache set subiektFA_uploaded = 1  where subiektFA_uploaded = 0 and document_id = :mtID and subiektFA_ID=:subiektFA_ID ";
                                        command.Parameters.Add("mtID", DbType.UInt32).Value = mtDocumentId;
                                        command.Parameters.Add("subiektFA_ID", DbType.UInt32).Value = fa_sg_id;
                                        command.ExecuteNonQuery();
                                        command.Dispose();
                                    }
                                    else
                                    {
                                        Program.log.Error("Nie udało się wysłać załącznika");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Program.log.Error("Nie udało się wysłać załącznika", e);
                            }
                        }
                       
                    }

                    // Third phase, independent of the FA/PA setting. The file is uploaded without
                    // an existence check, and a failed upload leaves the order unmarked.
                    if (configManager.SubiektConfig.export_pdf_wz > 0)
                    {
                        Program.log.Info("Rozpoczecie wysylania zalacznikow pdf do dokumentow WZ do zamowien w syrorex");
                        foreach (SQLLiteOrder order in Program.dataBaseSqlLite.getSyroRexOrdersToUpload_WZ())
                        {
                            if (order.uploadAsWZ())
                            {
                                Program.log.Info("Wysylanie PDF ( WZ ) do zamowienia " + order.ToString());
                                string subiektType = "wz";
                                if (Program.uploadDocumentAttachment(order.masstrasdeID, Program.workingDirMedia + order.getPdfFilename_WZ(), subiektType, order.getSubiekt_WZ_ID()))
                                {
                                    Program.log.Info("Wyslano");
                                    Program.dataBaseSqlLite.setPDF_Uploaded_WZ(order);
                                }
                                else
                                {
                                    Program.log.Error("Nie udało się wysłać załącznika");
                                }
                            }
                        }
                    }
                    
                }
                catch (CustomException e)
                {
                    // A CustomException from any phase skips the remaining phases and is rethrown.
                    // Other exceptions are logged and swallowed, which also ends the remaining
                    // phases.
                    Program.log.Error("Wysylanie PDF nie powiodlo sie", e);
                    throw;
                }
                catch (Exception e)
                {
                    Program.log.Error("Generowanie PDF nie powiodlo sie", e);
                }
            }
            else
            {
                // Without both API fields nothing is uploaded, whatever the export flags say.
                Program.log.Info("Generowanie PDF nie jest aktywne poniewaz nie podano klucza api v2");
            }
        }

        public void startSynchronizationStock()
        {

            if (!synchronizationStockIsRunning)
            {
                synchronizationStockIsRunning = true;

                try
                {
                    // Creates the client for this run; the finally below closes it whatever the
                    // outcome.
                    createSubiektClient();

                    // Without a Subiekt instance the run ends with a balloon, and no file is
                    // written.
                    if (subiektClient.hasInstance())
                    {
                        Console.WriteLine("Synchronizacja stockow");

                        Program.log.Info("Tworzenie pliku XML");
                        if (subiektClient.zapiszDaneDoPliku())
                        {
                            Program.log.Info("Utworzono - Przygotowanie do wysłania pliku XML na FTP");
                            changeTrayStatus(TrayStatus.IMPORTING_STOCK);
                            // The CRC32 is computed over the compressed file, so the skip check
                            // compares the compressed output of successive runs.
                            FileInfo fi = ftpClient.compressFile(subiektClient.FileInfo);

                            string crc32 = Crc32.ComputeToString(File.ReadAllBytes(fi.FullName));

                            Program.log.Info("Nowy hash:" + crc32);
                            string lastHash = Program.dataBaseSqlLite.getKeyValueString("last_file_hash");
                            Program.log.Info("Sprawdzenie czy plik zostal juz wyslany, aktualny hash: " + crc32 + " poprzedni hash:" + lastHash);
                            // A null stored hash never matches, so the file is uploaded. The same
                            // CRC as the last confirmed upload means nothing is sent and no
                            // postback is made.
                            if (lastHash != null && lastHash.Equals(crc32))
                            {
                                notifyIcon.ShowBalloonTip(1000, "Zakończono synchronizację", "Nie wykryto zmian magazynowych - pomijanie", ToolTipIcon.Info);
                                Program.log.Info("Nie wykryto zmian magazynowych - pomijanie");
                            }
                            else
                            {
                                changeTrayStatus(TrayStatus.SENDING_FILE);
                                FtpWebResponse ftpUploadResponse = ftpClient.uploadFile(fi);
                                Program.log.Info("Server response: " + ftpUploadResponse.StatusCode.ToString() + " - " + ftpUploadResponse.StatusDescription);
                                // Success needs both the ClosingData status (FTP code 226) and a
                                // status description containing 226. Only then are the success
                                // postback sent and the hash stored, so after a failed upload the
                                // same CRC does not count as sent.
                                if (ftpUploadResponse.StatusCode == FtpStatusCode.ClosingData)
                                {
                                    string response = ftpUploadResponse.StatusDescription;
                                    changeTrayStatus(TrayStatus.IDLE);
                                    if (response.Contains("226"))
                                    {
                                        syroRexClient.sendPostbackSuccess(fi, crc32);
                                        Program.dataBaseSqlLite.storeKeyValue("last_file_hash", crc32);
                                        notifyIcon.ShowBalloonTip(1000, "Zakończono synchronizację", "Wysłano XML", ToolTipIcon.Info);
                                    }
                                    else
                                    {
                                        syroRexClient.sendPostbackFailure(fi, "failure message");
                                    }
                                }
                                else
                                {
                                    syroRexClient.sendPostbackFailure(fi, "failure message");
                                }
                            }

                        }
                        else
                        {
                            Program.log.Error("Nie zapisano danych do pliku");
                        }
                    }
                    else
                    {
                        notifyIcon.ShowBalloonTip(1000, "Nie można synchronizować zamówień.", "Nie znaleziono instancji Subiekta.", ToolTipIcon.Info);
                    }
                  
                    // Returning from try still runs the finally below.
                    return;
                }
                catch (CustomException e)
                {
                    Program.log.Error("Wysłanie pliku XML nie powiodło się " + e.Message);
                    throw;
                }
                catch (Exception e)
                {
                    // Non-custom exceptions are wrapped with UNKNOWN_ERROR and passed on to
                    // setTimer.
                    throw new CustomException(ResponseCodes.UNKNOWN_ERROR + "|Nie można zsynchronizować magazynów", e);
                }
                finally
                {
                    destroySubiektClient();
                    synchronizationStockIsRunning = false;
                }
            }
        }

        /// <summary>
        /// The icon is hidden before it is released.
        /// </summary>
        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }

        /// <summary>
        /// Called by the constructor. Each call adds another Click handler, since += appends.
        /// Visibility is set last, after the icon, text, handler and menu are in place.
        /// </summary>
        public void createTrayIcon()
        {
            notifyIcon.Icon = Resources.TrayIcon;

            notifyIcon.Text = "Integrator SyroRex.pl";

            notifyIcon.Click += new EventHandler(show_ContextMenu);
            notifyIcon.ContextMenuStrip = new ContextMenus().Create();

            notifyIcon.Visible = true;
        }

        void ni_MouseClick(object sender, MouseEventArgs e)
        {
            Program.log.Info("ni_MouseClick");
        }

        /// <summary>
        /// Creates the SyroRex client only once; later calls keep the existing instance. Requires
        /// readRemoteConfiguration to have set configManager first.
        /// </summary>
        public void CreateSyroRexClient()
        {
            if (syroRexClient != null)
                return;
            try
            {
               
                syroRexClient = new SyroRexClient(configManager);
                Program.log.Info("SyroRexClient created");
            }
            catch (CustomException) {
                Program.log.Error("Nie można stworzyć integratora SyroRex");
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Nie można stworzyć integratora SyroRex");
                Program.log.Error(e.ToString());
                throw new CustomException(ResponseCodes.UNKNOWN_ERROR + "|Nie można stworzyć integratora SyroRex", e);
            }
        }
   


        [STAThread]
        public void createSubiektClient()
        {
            // Returns at once when a client exists, so nested calls in one job share it. A new one
            // is built only after destroySubiektClient has cleared the field.
            if (subiektClient != null)
                return;

            Program.log.Info("Tworzenie instancji integratora Subiekt: " + configManager.SubiektConfig.SubiektType);
            try
            {
                switch (configManager.SubiektConfig.SubiektType)
                {       
                    // The "subiektnexo" type, and any type that does not match a case, has no
                    // client here, so the jobs end with CREATING_CLIENT_ERROR.
                    case "subiektnexo":
                    default:
                        throw new CustomException(ResponseCodes.CREATING_CLIENT_ERROR + "|Brak integratora Subiekt dla typu " + configManager.SubiektConfig.SubiektType, null);
                    // Only this type builds a client; the constructor receives this TrayApp as its
                    // third argument.
                    case "subiektgt":
                        subiektClient = new SubiektGTClient(configManager, configManager.SubiektConfig.SubiektType,this);
                        break;
                }
            }
            catch (CustomException) {
                // A CustomException, including the one from the default case, is logged and
                // rethrown unchanged. Anything else, such as a failure in the SubiektGTClient
                // constructor, is wrapped with UNKNOWN_ERROR.
                Program.log.Error("Nie można stworzyć instancji integratora Subiekt");
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Nie można stworzyć instancji integratora Subiekt");
                Program.log.Error(e.ToString());
                throw new CustomException(ResponseCodes.UNKNOWN_ERROR + "|Nie można stworzyć integratora Subiekt", e);
            }
        }

        [STAThread]
        public void destroySubiektClient()
        {
            // Closes the Sfera connection and clears the field, so the next createSubiektClient
            // builds a new client. A null field makes the call do nothing, so finally blocks can
            // call it unconditionally.
            if (subiektClient != null)
            {
                subiektClient.closeConnectionSfera();
                subiektClient = null;
            }
        }

        /// <summary>
        /// Must run before readRemoteConfiguration and isRestApiEnabled, which both read iniFile.
        /// </summary>
        public void readIni()
        {
            Console.WriteLine("INI: " + Program.pathINI);

            iniFile = new IniFile(Program.pathINI);
        }

        /// <summary>
        /// Returns true only when the static RemoteSyroRexConfigManager.parsed flag is set after
        /// construction. globalConfig and ftpClient are assigned only in that case, while
        /// configManager keeps the new object even when false is returned. Every exception is
        /// logged and turned into false.
        /// </summary>
        public bool readRemoteConfiguration()
        {
            Program.log.Info("Wczytywanie konfiguracji zdalnej - RemoteSyroRexConfigManager");
            try
            {
                Program.log.Info("new RemoteSyroRexConfigManager()");
                configManager = new RemoteSyroRexConfigManager(iniFile, this);
                if (RemoteSyroRexConfigManager.parsed)
                {
                    globalConfig = configManager.GlobalConfig;
                    
                    Program.log.Info("Polaczono z kontem #" + configManager.SyroRexConfig.AccountId + " pod adresem " + iniFile.Domain);
                    Program.log.Info("Inicjalizacja klienta FTP/SFTP");

                    ftpClient = new FtpClient(configManager);
                    return true;
                }

                return false;
            }
            catch(CustomException e)
            {
                Program.log.Error("Nie można wczytac konfiguracji zdalnej " + e.Message);
                return false;
            }
            catch (Exception e)
            {
                Program.log.Error("Nie można odczytać konfiguracji zdalnej  " + e.Message);
                Program.log.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Attached to the icon's Click event, so a click shows the same menu.
        /// </summary>
        void show_ContextMenu(object sender, EventArgs e)
        {
            notifyIcon.ContextMenuStrip.Show();
        }

        public void showBalloonTip(int timems, String title, String message, ToolTipIcon icon)
        {
            notifyIcon.ShowBalloonTip(timems, title, message, icon);
        }

        /// <summary>
        /// Builds the query string by plain concatenation, with the message URL-encoded. The
        /// response is requested, not read, and closed.
        /// </summary>
        public void sendPostbackFailure(string code, string message)
        {
            String postData = "&client[account]=" + configManager.IniFile.Account_id +
                    "&client[key]=" + configManager.IniFile.Key +
                    "&client[smode]=" + configManager.IniFile.Smode +
                    "&client[module]=" + configManager.IniFile.Module +
                    "&client_extraparams[filename]=" +
                    "&client_response[statusType]=failure" +
                    "&client_errors[errorType]=" + code +
                    "&client_errors[errorMessage]=" + Uri.EscapeDataString(message);

            // The query string is appended directly to the failure URL. GetResponse throws on an
            // HTTP error status, and then the tray status below is not reset.
            WebRequest request = WebRequest.Create(configManager.getPostbackUrlFailure + postData);
            WebResponse response = request.GetResponse();
            response.Close();

            changeTrayStatus(TrayStatus.IDLE);
        }

        /// <summary>
        /// Never returns. Each pass adds 10000 ms to the three counters, runs due jobs in the order
        /// orders, stock, documents, then sleeps 10 seconds. Intervals are minutes turned into ms,
        /// so with an interval of 5 the order job runs when its counter reaches 300000, on the 30th
        /// pass.
        /// </summary>
        [STAThread]
        public void setTimer()
        {
            int refreshMiliseconds = 10000;
            
            while (true)
            {
                try
                {
                    
                    timeElapsedOrders = timeElapsedOrders + refreshMiliseconds;
                    timeElapsedStocks = timeElapsedStocks + refreshMiliseconds;
                    timeElapsedDocuments = timeElapsedDocuments + refreshMiliseconds;

                    // isSkipDelay scales every interval by 0.02. An interval of 5 then gives 6000
                    // ms, below one 10000 ms step, so each job is due on every pass.
                    double k = 1;
                    if (Program.isSkipDelay)
                    {
                        k = 0.02;
                    }

                    if (timeElapsedOrders >= configManager.SubiektConfig.getOrdersRefreshInterval * 60 * 1000 * k )
                    {
                        Program.log.Info("Rozpoczynanie synchronizacji zamówień");
                        try {
                            try {
                                // The order job gets its own client here, which
                                // startSynchronizationOrders needs. Any exception is logged by the
                                // inner catch, so the stock and document jobs of this pass still
                                // run.
                                createSubiektClient();
                                if (subiektClient.hasInstance())
                                {


                                    startSynchronizationOrders();
                                    Program.log.Info("Synchronizacja zamówień zakończona");
                                }
                                else {
                                    notifyIcon.ShowBalloonTip(1000, "Nie można synchronizować zamówień.", "Nie znaleziono instancji Subiekta.", ToolTipIcon.Info);
                                }
                            }
                            catch (Exception e)
                            {
                                Program.log.Error("Problem z uruchomieniem synchronizacji zamówień",e);
                            }
                            
                        }
                        
                        finally{
                            // The counter reset and client release happen whether the job ran,
                            // found no instance or failed, so a failed order run waits a full
                            // interval.
                            timeElapsedOrders = 0;
                            destroySubiektClient();
                            Program.log.Info("Zakończono proces synchronizacji zamówień");
                        }
                    }

                    // Stock uses RefreshTime rather than the order interval.
                    if (timeElapsedStocks >= configManager.SubiektConfig.RefreshTime * 60 * 1000 * k )
                    {
                        Program.log.Info("Rozpoczynanie synchronizacji stanów magazynowych");
                        // An exception from here reaches the outer catch and skips the counter
                        // reset below and the document job of this pass. The stock job is then due
                        // again on the next pass.
                        startSynchronizationStock();
                        timeElapsedStocks = 0;
                        Program.log.Info("Zakończono synchronizację stanów magazynowych");
                    }
                    // Documents use the same interval as orders.
                    if (timeElapsedDocuments >= configManager.SubiektConfig.getOrdersRefreshInterval * 60 * 1000 * k)
                    {
                        // When the API is off the counter is never reset, so this check passes and
                        // the skip is logged on every pass.
                        if (isRestApiEnabled())
                        {
                            Program.log.Info("Rozpoczynanie synchronizacji dokumentów");
                            startSynchronizationDocuments();
                            timeElapsedDocuments = 0;
                            Program.log.Info("Zakończono synchronizację dokumentów");
                        }
                        else
                        {
                            Program.log.Info("REST API jest wyłączone. Pomijanie synchronizacji dokumentów.");
                        }
                    }

                }
                catch (CustomException e)
                {
                    Program.log.Error("Wystąpił problem z uruchomieniem zadania: " + e.Message, e);
                }
                catch (Exception e)
                {
                    Program.log.Error("Wystąpił nieoczekiwany błąd podczas uruchamiania zadania: " + e.Message, e);
                    Program.log.Debug(String.Format("Szczegóły błędu: {0}", e));
                }
               
                // Sleep is outside the try, so it also runs after a job failure.
                Thread.Sleep(refreshMiliseconds);
            }
        }

        /// <summary>
        /// Blocks the calling thread indefinitely, since setTimer never returns.
        /// </summary>
        [STAThread]
        public void onTimedEvent()
        {
            setTimer();
        }

        public SyroRexClient SyroRexClient
        {
            get
            {
                return this.syroRexClient;
            }
        }

        /// <summary>
        /// Null outside a running job, because each job destroys the client when it ends.
        /// </summary>
        public AbstractSubiektClient SubiektClient
        {
            get
            {
                return this.subiektClient;
            }
        }

        public FtpClient FtpClient
        {
            get
            {
                return this.ftpClient;
            }
        }


        /// <summary>
        /// Null until readRemoteConfiguration succeeds.
        /// </summary>
        public GlobalConfig GlobalConfig
        {
            get
            {
                return globalConfig;
            }
        }

        /// <summary>
        /// Stores the state and changes only the tooltip text; each enum value has its own text.
        /// </summary>
        public void changeTrayStatus(TrayStatus status)
        {
            this.status = status;
            switch (this.status) {
                case TrayStatus.IMPORTING_STOCK:
                    this.notifyIcon.Text = "Pobieranie danych z Subiekta";
                break;
                case TrayStatus.IMPORTING_ZK:
                    this.notifyIcon.Text = "Importowanie zamówień z SyroRex.pl";
                break;
                case TrayStatus.SENDING_FILE:
                    this.notifyIcon.Text = "Wysyłanie pliku do synchronizacji do SyroRex.pl";
                break;
               case TrayStatus.IDLE:
                        this.notifyIcon.Text = "Aplikacja w stanie uśpienia.";
                break;
            }
        }

    }


}
