/*
 * Connects to a Subiekt GT database through one InsERT Sfera session, started by the constructor,
 * and implements the AbstractSubiektClient operations on it. Reads use ADODB recordsets opened on
 * the session's database connection, and the results are streamed into a caller-supplied XmlWriter
 * as warehouses, products, stock levels with price lists, and VAT rates. Writes go through Sfera
 * objects that are loaded or added, changed, saved with Zapisz and released with Zamknij. They
 * build ZK orders from ZamowienieSyroRex objects, create products, services and customers, and
 * correct a warehouse document from an MT JSON document. Links between orders and their FA, PA and
 * WZ documents, and the state of generated PDF files, are recorded through
 * Program.dataBaseSqlLite. The sferaGT field is the shared state: closeConnectionSfera ends the
 * session and clears the field, and hasInstance reports whether it is set.
 */
using InsERT;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RestSharp;
using System.Data.SqlClient;
using System.Collections.Generic;
using Microsoft.Win32;
using ADODB;
using Newtonsoft.Json.Linq;
using RestSharp.Deserializers;

namespace SyroRex
{
    /// <summary>
    /// Every override works against the single sferaGT session.
    /// felga__process_RozbijPozycjeDoPZ_SGT_Z_MT checks hasInstance before using it, while the
    /// other methods use sferaGT directly. Database failures are mostly rethrown as CustomException
    /// whose message is a ResponseCodes name, a '|' and a Polish description.
    /// </summary>
    class SubiektGTClient : AbstractSubiektClient
    {
        /// <summary>
        /// Holds the running Sfera session. It is null when UruchomSfereGT failed in the
        /// constructor or after closeConnectionSfera has ended the session.
        /// </summary>
        private Subiekt sferaGT;
        /// <summary>
        /// Assigned only by the three-argument constructor. createZamowienie uses it to show a
        /// balloon tip when an order needs a product that cannot be created.
        /// </summary>
        private TrayApp trayApp;
        /// <summary>
        /// Assigned only by the three-argument constructor, after the base constructor has received
        /// the same manager. felga__process_RozbijPozycjeDoPZ_SGT_Z_MT reads the account id and the
        /// domain from this field.
        /// </summary>
        private RemoteSyroRexConfigManager configManager;

        /// <summary>
        /// A failure to start Sfera is logged and swallowed here, so constructing the client does
        /// not throw for that reason. The instance then exists with sferaGT left null.
        /// </summary>
        public SubiektGTClient(RemoteSyroRexConfigManager configManager,string subiektType) : base(configManager,subiektType)
        {
            try
            {
                // Whether startup succeeded can only be seen afterwards through hasInstance.
                this.sferaGT = UruchomSfereGT(configManager, subiektType);

            } catch (Exception e)
            {
                Program.log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Chains to the two-argument constructor, so the Sfera session is started before the tray
        /// app and the config manager are stored on this instance.
        /// </summary>
        public SubiektGTClient(RemoteSyroRexConfigManager configManager, string subiektType,TrayApp trayApp) :this(configManager,subiektType)
        {
            this.trayApp = trayApp;
            this.configManager = configManager;


        }

        /// <summary>
        /// Builds a GT launcher from configuration and returns the started session with its window
        /// hidden. Server and database come from SubiektConfig, and the database user comes from
        /// the ini file's super admin entries. The operator comes from SubiektConfig. A
        /// CustomException passes through unchanged, and any other exception is wrapped with the
        /// SUBIEKT_LOGIN_ERROR code.
        /// </summary>
        private static Subiekt UruchomSfereGT(RemoteSyroRexConfigManager configManager, string subiektType)
        {
            try
            {
                GT gt = new GT();
                // Mixed authentication is paired with an explicit database user and password,
                // which are set two lines below.
                gt.Autentykacja = AutentykacjaEnum.gtaAutentykacjaMieszana;
                gt.Serwer = configManager.SubiektConfig.Host;
                gt.Baza = configManager.SubiektConfig.Database;
                // Two credential pairs come from different sources: the database login comes from
                // IniFile, while the operator who works in Subiekt comes from SubiektConfig.
                gt.Uzytkownik = configManager.IniFile.super_admin_login;
                gt.UzytkownikHaslo = configManager.IniFile.super_admin_password;
                gt.Operator = configManager.SubiektConfig.Username;
                gt.OperatorHaslo = configManager.SubiektConfig.Password;
                Program.log.Info("Uruchamianie instancji...");
                Program.log.Info("Baza..." + gt.Baza);
                Program.log.Info("Host..." + gt.Serwer);


                // Both launch modes are read from the ini file, so how Sfera matches or starts an
                // instance is controlled by configuration and not by this code.
                Subiekt argSfera = gt.Uruchom(configManager.IniFile.gtUruchomDopasujEnum, configManager.IniFile.gtUruchomEnum);
                Program.log.Info("Gotowe");
                // The result is checked for null before the window is touched, and a null result
                // is returned to the caller as it is.
                if (argSfera != null)
                {
                    // Hiding the main window lets the session run in the background while the
                    // client drives it programmatically.
                    argSfera.Okno.Widoczne = false;
                }
                return argSfera;
            } catch (CustomException bexc)
            {
                Program.log.Error("Nie można uruchomić Sfery: " + bexc.Message);
                // Rethrowing keeps the response code that the CustomException already carries.
                throw;
            }
            catch (Exception exc)
            {
                Program.log.Error("Nie można uruchomić Sfery: " + exc.Message);
                // The message has the form CODE|text. Here it becomes "SUBIEKT_LOGIN_ERROR|Nie
                // można uruchomić Sfery", with the original exception kept as the inner one.
                throw new CustomException(ResponseCodes.SUBIEKT_LOGIN_ERROR.ToString() + "|Nie można uruchomić Sfery", exc);
            }
        }

        /// <summary>
        /// Aligns warehouse document subiekt_dok_magazynowy_id with the lines of an MT document
        /// through several gates: domain, document tags, a live session, and a document of type 10
        /// or 12. It reads the document's positions keyed by symbol and the MT lines keyed by SKU.
        /// Missing SKUs are added as new positions, creating the product when needed. Quantity
        /// mismatches and delivery codes from each line's wms JSON are then collected and written
        /// back in two separate load-change-save passes.
        /// </summary>
        public override void felga__process_RozbijPozycjeDoPZ_SGT_Z_MT(int subiekt_dok_magazynowy_id,JToken mt_document)
        {

            // Account_id must be numeric, because Convert.ToInt32 throws before any gate is
            // checked.
            var adm_id = Convert.ToInt32(configManager.IniFile.Account_id);
            var domain = configManager.IniFile.Domain;
            // Only two fixed domains run this process, compared as exact strings. Any other value,
            // including one that differs only by a trailing slash or letter case, logs and
            // returns.
            if (domain != "https://dev-instance.example" && domain != "https://warehouse-client.example")
            {
                Program.log.Info($"felga__process_RozbijPozycjeDoPZ_SGT_Z_MT -> Usługa niedostępna na domenie {domain}");
                return;
            }
            // The document_tags token must be present and its text must parse as a JSON array.
            // Each tag is trimmed, so " PZ_DO_ROZBICIA_W_SGT " still matches below.
            List<string>  tagi_MT_dok = JArray.Parse(mt_document["document_tags"].ToString()).Select( t => t.ToString().Trim() ).ToList();

            // The comparison is case-sensitive, which is why the upper-case and lower-case
            // spellings are listed separately. A mixed-case tag such as Pz_Do_Rozbicia_W_Sgt does
            // not match, and the method returns.
            if (!tagi_MT_dok.Contains("PZ_DO_ROZBICIA_W_SGT") && !tagi_MT_dok.Contains("PW_DO_ROZBICIA_W_SGT") &&  !tagi_MT_dok.Contains("pw-do-rozbicia-w-sgt") && !tagi_MT_dok.Contains("pz-do-rozbicia-w-sgt"))
            {
                Program.log.Info($"felga__process_RozbijPozycjeDoPZ_SGT_Z_MT -> Dokument sgt {subiekt_dok_magazynowy_id} nie posiada odpowiedniego taga  ");
                return;
            }

            if (hasInstance())
            {
                // This returns false both when the id is not of type 10 or 12 and when the lookup
                // query fails, so a database error silently skips the whole process.
                var exists = this.CzyDokumentMagazynowyIstnieje(subiekt_dok_magazynowy_id);
                Program.log.Info($"felga__process_RozbijPozycjeDoPZ_SGT_Z_MT -> Analiza czy istnieje dokument dla subiekt_dok_magazynowy_id: {subiekt_dok_magazynowy_id}, wynik: {exists}");


                if (exists)
                {


                    Program.log.Info("");
                    Program.log.Info($"Procesowanie dokumentu subiekt_dok_magazynowy_id: {subiekt_dok_magazynowy_id} , sprawdzanie pozycji ");
                    ADODB.Recordset rs = new ADODB.Recordset();
                    // The id is an int interpolated into the SQL text, so only digits can reach
                    // the query. The join drops positions whose product row is missing.
                    string query = $@"
                SELECT dok_Pozycja.ob_Id, tw__Towar.tw_Symbol, tw_Id ,  dok_Pozycja.ob_ilosc, dok_Pozycja.ob_iloscMag  ,ob_NumerSeryjny
                FROM dok_Pozycja 
                JOIN tw__Towar ON ob_TowId = tw_Id  
                WHERE ob_DokMagId = {subiekt_dok_magazynowy_id}"; // Filtr na pozycje dokumentu
                    // Maps upper-cased tw_Symbol to that position's ids, quantities and serial
                    // number. If two positions share a symbol, the later row overwrites the
                    // earlier one, so only one ob_Id per symbol is tracked and corrected.
                    Dictionary<string, Dictionary<string, dynamic>> pozycje_magazynowe_SGT = new Dictionary<string, Dictionary<string, dynamic>>();
                    // Maps the upper-cased SKU, cut to 20 characters, to that MT line's fields.
                    // Duplicate SKUs overwrite each other in the same way.
                    Dictionary<string, Dictionary<string, dynamic>> Linie_dokumentow_magazynowych_MT = new Dictionary<string, Dictionary<string, dynamic>>();
                    try
                    {
                        rs.Open(query, sferaGT.Baza.Polaczenie);
                        while (!rs.EOF)
                        {

                            // Upper-casing here and on the MT side makes symbol matching
                            // case-insensitive on both keys.
                            string sku = rs.Fields["tw_Symbol"].Value.ToString().ToUpper();
                            var row = new Dictionary<string, dynamic>
                            {
                                { "ob_Id", Convert.ToInt32(rs.Fields["ob_Id"].Value) },
                                { "tw_Id", Convert.ToInt32(rs.Fields["tw_Id"].Value) },
                                { "ob_ilosc", Convert.ToDecimal(rs.Fields["ob_ilosc"].Value)},
                                { "ob_NumerSeryjny", rs.Fields["ob_NumerSeryjny"].Value.ToString() },
                                { "ob_iloscMag", Convert.ToDecimal(rs.Fields["ob_iloscMag"].Value)}
                            };
                            pozycje_magazynowe_SGT[sku] = row;
                            rs.MoveNext();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A read error is logged and processing continues with the rows read so
                        // far. If none were read, the Count check below skips all further work.
                        Program.log.Error($"Błąd podczas szukania pozycji/linijek dla subiekt_dok_magazynowy_id: {subiekt_dok_magazynowy_id}", ex);
                    }
                    finally
                    {
                        // The finally block closes the recordset only when it is still open,
                        // whether the loop ended normally or threw.
                        if (rs.State != (int)ADODB.ObjectStateEnum.adStateClosed)
                        {
                            rs.Close();
                        }
                    }
                    // A document with no positions is left untouched. Missing lines are only added
                    // to documents that already have at least one position.
                    if (pozycje_magazynowe_SGT.Count > 0)
                    {
                        // A missing lines_json key gives null through ?., so no MT lines are read
                        // and both passes below are skipped.
                        string lines_json = mt_document["lines_json"]?.ToString();

                        if (!string.IsNullOrEmpty(lines_json))
                        {

                            foreach (var pos in JArray.Parse(lines_json))
                            {
                                var sku = pos["sku"].ToString().ToUpper();
                                // Example: a 25-character SKU ABCDEFGHIJKLMNOPQRSTUVWXY becomes
                                // ABCDEFGHIJKLMNOPQRST, so it can match a product symbol that
                                // holds only the first 20 characters.
                                sku = sku.Length > 20 ? sku.Substring(0, 20) : sku;
                                // Every listed key must be present in each line. The pid, quantity
                                // and vat_rate tokens must convert to Int32, otherwise the
                                // exception leaves the method uncaught.
                                var pozycja = new Dictionary<string, dynamic>
                                {
                                    { "line_id", pos["line_id"].ToString() },
                                    { "name", pos["name"].ToString() },
                                    { "pid", Convert.ToInt32(pos["pid"]) },
                                    { "quantity", Convert.ToInt32(pos["quantity"]) },
                                    { "vat_rate", Convert.ToInt32(pos["vat_rate"]) },
                                    { "wms", pos["wms"].ToString() }
                                };
                                Linie_dokumentow_magazynowych_MT[sku] = pozycja;
                                Program.log.Info($"Linijka (MT): line_id = {pozycja["line_id"]}, sku = {sku}, quantity = {pozycja["quantity"]}");
                            }

                        }
                        // poprawione_stany maps a position ob_Id to the quantity it should get.
                        // poprawione_numery_seryjne maps an ob_Id to the delivery code to store in
                        // KodDostawy.
                        Dictionary<int, int> poprawione_stany = new Dictionary<int, int>();
                        Dictionary<int, string> poprawione_numery_seryjne = new Dictionary<int, string>();


                        if (Linie_dokumentow_magazynowych_MT.Count > 0 && pozycje_magazynowe_SGT.Count > 0)
                        {

                            // First pass. For each MT line, a matching position is checked for a
                            // quantity mismatch, and a line without a matching position is added
                            // to the document as a new position.
                            foreach (var item_mt in Linie_dokumentow_magazynowych_MT)
                            {

                                var lineMT = item_mt.Value;
                                var lineMT_SKU = item_mt.Key;
                                var lineMT_quantity = Convert.ToInt32(lineMT["quantity"]);
                                if (pozycje_magazynowe_SGT.ContainsKey(lineMT_SKU))
                                {

                                    Dictionary<string, dynamic> lineSGT = null;
                                    pozycje_magazynowe_SGT.TryGetValue(lineMT_SKU, out lineSGT);
                                    var lineSGT_ob_Id = Convert.ToInt32(lineSGT["ob_Id"]);
                                    // ob_iloscMag is a decimal narrowed to int. Convert.ToInt32
                                    // rounds to the nearest even number, so 2.5 becomes 2 and 3.5
                                    // becomes 4 before the comparison.
                                    var lineSGT_ob_iloscMag = Convert.ToInt32(lineSGT["ob_iloscMag"]);
                                    var lineSGT_ob_ob_NumerSeryjny = lineSGT["ob_NumerSeryjny"].ToString();

                                    Program.log.Info($"Dokument zawiera juz pozycje SKU: {lineMT_SKU}");
                                    // Example: the MT line says 12 while the position holds 10, so
                                    // poprawione_stany[ob_Id] = 12. Equal quantities record
                                    // nothing.
                                    if (lineMT_quantity != lineSGT_ob_iloscMag)
                                    {

                                        Program.log.Info($"Niezgodnosc ilosci na pozycji / linijce sku = {lineMT_SKU} lineMT_quantity {lineMT_quantity} lineSG_quantity {lineSGT_ob_iloscMag}");
                                        poprawione_stany[lineSGT_ob_Id] = lineMT_quantity;
                                    }


                                }
                                else
                                {
                                    // znajdzIDTowaru returns -1 when no product has this symbol.
                                    // In that case a product is created, with its name marked as
                                    // split on WMS receipt and its VAT taken from the line's rate.
                                    int towID = znajdzIDTowaru(lineMT_SKU);
                                    if (towID <= 0)
                                    {
                                        int stawka_VAT_dla_usługi = Convert.ToInt32(lineMT["vat_rate"]);
                                        // If no VAT row has this exact rate, vat_id is -1 and is
                                        // passed on to the new product unchanged.
                                        int vat_id = znajdzIDVat(stawka_VAT_dla_usługi);
                                        string nazwa_prod = "(ROZBITY_NA_PRZYJECIU_WMS)" + lineMT_SKU;

                                        // Example: a 60-character name is cut to its first 47
                                        // characters plus "...", which gives exactly 50.
                                        if (nazwa_prod.Length > 50)
                                        {
                                            nazwa_prod = nazwa_prod.Substring(0, 47) + "...";
                                        }
                                        // DodajTowar wraps every failure in a CustomException,
                                        // which is not caught anywhere in this method. A failure
                                        // therefore ends the whole process and skips the later
                                        // lines and both correction passes.
                                        var nowy_produkt_id = DodajTowar(lineMT_SKU, nazwa_prod, vat_id);
                                        
                                        if (nowy_produkt_id > 0)
                                        {
                                            towID = nowy_produkt_id;
                                        }

                                    }
                                    Program.log.Info($"Linijka (MT): sgt_towar_id = {towID}, sku = {lineMT_SKU}");

                                    // A line whose product can be neither found nor created is
                                    // only logged and is not added to the document.
                                    if (towID > 0)
                                    {
                                        // Each missing line loads, changes, saves and closes the
                                        // document on its own. The new position is not put into
                                        // pozycje_magazynowe_SGT, so the later passes do not
                                        // correct it.
                                        SuDokument argDok = sferaGT.SuDokumentyManager.Wczytaj(subiekt_dok_magazynowy_id);
                                        SuPozycja pozycja = argDok.Pozycje.Dodaj(towID);
                                        pozycja.IloscJm = lineMT_quantity;
                                        // New positions get the VAT id of the MT line's vat_rate.
                                        pozycja.VatId = znajdzIDVat(Convert.ToInt32(lineMT["vat_rate"]));
                                        Program.log.Info($"Dodawanie brakujacej pozycji do dokumentu magazynowego: {subiekt_dok_magazynowy_id} , sku: {lineMT_SKU} , lineMT_quantity: {lineMT_quantity}");
                                        argDok.Zapisz();
                                        argDok.Zamknij();
                                    }

                                }
                            }

                            // Second pass over the same lines. It records the same quantity
                            // mismatches again, which writes identical values into
                            // poprawione_stany, and also collects delivery codes from the wms JSON
                            // of each line that has a matching position.
                            foreach (var item_mt in Linie_dokumentow_magazynowych_MT)
                            {

                                // Keys were already upper-cased when stored, so this ToUpper does
                                // not change which entries match.
                                var lineSKU = item_mt.Key.ToUpper();
                                var lineMT = item_mt.Value;
                                if (pozycje_magazynowe_SGT.ContainsKey(lineSKU))
                                {
                                    var lineSGT = pozycje_magazynowe_SGT[lineSKU];
                                    var lineMT_quantity = Convert.ToInt32(lineMT["quantity"]);
                                    var lintSG_quantity = Convert.ToInt32(lineSGT["ob_iloscMag"]);
                                    var lineSGT_ob_Id = Convert.ToInt32(lineSGT["ob_Id"]);
                                    if (lineMT_quantity != lintSG_quantity)
                                    {

                                        Program.log.Info($"Niezgodnosc ilosci na pozycji / linijce sku = {lineSKU} lineMT_quantity {lineMT_quantity} lintSG_quantity {lintSG_quantity}");
                                        poprawione_stany[lineSGT_ob_Id] = lineMT_quantity;
                                    }
                                    if (lineMT["wms"] != null)
                                    {
                                        // The wms text must parse as a JSON object. A parse
                                        // failure is not caught here and ends the method before
                                        // any correction is written.
                                        JObject wms = JObject.Parse(lineMT["wms"].ToString());
                                        if (wms["kod_dostawy"] != null)
                                        {
                                            var kod_dostawy = wms["kod_dostawy"].ToString();
                                            // Empty or whitespace-only codes are ignored. A code
                                            // that is kept is stored without trimming, so "  D1"
                                            // is written with its leading spaces.
                                            if (kod_dostawy.Trim().Length > 0)
                                            {
                                                poprawione_numery_seryjne[lineSGT_ob_Id] = kod_dostawy;
                                            }
                                        }

                                    }


                                }
                            }
                            // Quantity corrections are applied in one load of the document. Only
                            // positions whose Id is a key in poprawione_stany are changed.
                            if (poprawione_stany.Count > 0)
                            {
                                Program.log.Info($"Poprawianie stanow magazynowych na dokumencie {subiekt_dok_magazynowy_id} ");
                                SuDokument argDok = sferaGT.SuDokumentyManager.Wczytaj(subiekt_dok_magazynowy_id);
                                SuPozycje pozycje = argDok.Pozycje;
                                bool doSave = false;
                                foreach (SuPozycja suPozycja in pozycje)
                                {
                                    Console.WriteLine("Pozycja id: " + suPozycja.Id);
                                    Console.WriteLine("Towar: " + suPozycja.TowarSymbol);
                                    Console.WriteLine("Ilość aktualna: " + suPozycja.IloscJm);
                                    // Positions are matched by Id against the ob_Id values read by
                                    // the SQL query at the start, so a position added in the first
                                    // pass cannot match here.
                                    if (poprawione_stany.ContainsKey(suPozycja.Id))
                                    {
                                        int poprawiona_ilosc = 0;
                                        poprawione_stany.TryGetValue(suPozycja.Id, out poprawiona_ilosc);
                                        Console.WriteLine("Ilość nowa: " + poprawiona_ilosc.ToString());
                                        suPozycja.IloscJm = poprawiona_ilosc;
                                        doSave = true;
                                    }
                                }
                                // The document is saved only if at least one quantity was changed,
                                // and it is closed in both cases.
                                if (doSave) argDok.Zapisz();
                                argDok.Zamknij();
                            }

                            // Delivery codes are applied in a separate load that happens after the
                            // quantity save, so that save is already stored when this document is
                            // loaded.
                            if (poprawione_numery_seryjne.Count > 0)
                            {
                                Program.log.Info($"Poprawianie kodow dostaw dokumencie {subiekt_dok_magazynowy_id} ");
                                SuDokument argDok = sferaGT.SuDokumentyManager.Wczytaj(subiekt_dok_magazynowy_id);
                                SuPozycje pozycje = argDok.Pozycje;
                                bool doSave = false;
                                foreach (SuPozycja suPozycja in pozycje)
                                {
                                    if (poprawione_numery_seryjne.ContainsKey(suPozycja.Id))
                                    {
                                        String akt_kod_dostawy = string.Empty;
                                        // KodDostawy can be null or DBNull. Both are treated as an
                                        // empty current code, so any non-empty new code counts as
                                        // a change.
                                        if (suPozycja.KodDostawy != null && !(suPozycja.KodDostawy is DBNull))
                                        {
                                            akt_kod_dostawy = suPozycja.KodDostawy.ToString();
                                        }
                                        String nowy_kod_dostawy = string.Empty;
                                        if (poprawione_numery_seryjne.TryGetValue(suPozycja.Id, out nowy_kod_dostawy) && nowy_kod_dostawy.Length > 0)
                                        {
                                            // Only a differing code is written. Example: current
                                            // "" and new "D123" sets D123 and marks the document
                                            // for saving, while current "D123" and new "D123"
                                            // leaves it unchanged.
                                            if (akt_kod_dostawy != nowy_kod_dostawy)
                                            {
                                                suPozycja.KodDostawy = nowy_kod_dostawy;
                                                Program.log.Info($"Zmieniono kod dostawy w symbolu: {suPozycja.TowarSymbol} z {akt_kod_dostawy} na docelowy: {nowy_kod_dostawy}");
                                                doSave = true;
                                            }
                                        }
                                    }
                                }
                                if (doSave) argDok.Zapisz();
                                argDok.Zamknij();
                            }
                            // After the corrections the method returns. Every other path reaches
                            // the end of the method without further work.
                            return;
                        }
                    }
                }
            }
            else
            {
                Program.log.Info($"felga__process_RozbijPozycjeDoPZ_SGT_Z_MT -> Pomijanie - brak instancji SGT");
            }

        }


        /// <summary>
        /// This builds one customer order (ZK) from a SyroRex order. It returns false when a
        /// required product is missing and auto-create is off, or when a non-custom exception
        /// occurs, which is logged. A CustomException is rethrown. The order is saved before its id
        /// is recorded in SQLite, so a failure to save leaves no mapping behind.
        /// </summary>
        public override bool createZamowienie(ZamowienieSyroRex zamowienieSyroRex)
        {
            // Declared outside the try so that both catch blocks can close a document that was
            // already added.
            SuDokument argDok = null;
            try
            {
                Program.log.Info($"Rozpoczęcie tworzenia zamówienia {zamowienieSyroRex.ZamId}");
                Program.log.Info("---------------------------------------------");
                // The warehouse is matched by name, ignoring spaces and letter case, and set on
                // the session before the ZK is added. -1 means no warehouse matched.
                this.sferaGT.MagazynId = this.znajdzIDMagazynu(zamowienieSyroRex.MagName);
                if (this.sferaGT.MagazynId == -1)
                {
                    string msg = "Nie można odnaleźć magazynu w Subiekt o nazwie " + zamowienieSyroRex.MagName + ". Sprawdź opcję 'Domyślny magazyn' w panelu modułu SubiektGT w ustawieniach SyroRex przez UI";
                    Program.log.Error(msg);
                    // A plain Exception, not a CustomException, so the general catch below logs it
                    // and the method returns false instead of throwing.
                    throw new Exception(msg);
                }
                // The product and customer collections are opened on the session before the
                // document is added and filled.
                this.sferaGT.TowaryManager.OtworzKolekcje();
                this.sferaGT.KontrahenciManager.OtworzKolekcje();
                argDok = this.sferaGT.SuDokumentyManager.DodajZK();
                string waluta = zamowienieSyroRex.Waluta;
                // Only PLN, EUR and GBP pass through. Any other code, and null (a null string in a
                // switch goes to default), becomes PLN.
                switch (waluta)
                {
                    case "PLN":
                        argDok.WalutaSymbol = "PLN";
                        break;
                    case "EUR":
                        argDok.WalutaSymbol = "EUR";
                        break;
                    case "GBP":
                        argDok.WalutaSymbol = "GBP";
                        break;
                    default:
                        argDok.WalutaSymbol = "PLN";
                        break;
                }

                Program.log.Info($"Dane zamówienia: Waluta: {zamowienieSyroRex.Waluta}, NIP: {zamowienieSyroRex.Klient.Nip}, ID kontrahenta MT: {zamowienieSyroRex.Klient.Id}");
                Program.log.Info("Tytuł zamówienia: " + zamowienieSyroRex.Title);
                argDok.Tytul = zamowienieSyroRex.Title;
                argDok.Podtytul = zamowienieSyroRex.SubTitle;
                Console.WriteLine("[SQLLITE]Sprawdzanie klienta o id syrorex = " + zamowienieSyroRex.Klient.Id);
                // The cached MT-to-ERP customer id is used first. If that customer no longer
                // exists in the ERP, the mapping is dropped and the customer is looked up by NIP
                // (or created) below, as for a new one.
                if (Program.dataBaseSqlLite.existKlient(zamowienieSyroRex.Klient.Id))
                {
                    int subiektIdOfKlient = Program.dataBaseSqlLite.getSubiektIdOfKlient(zamowienieSyroRex.Klient.Id);
                    Program.log.Info("Wczytywanie kontrahenta o erpID = " + subiektIdOfKlient);
                    bool kontrahentIstnieje = this.sferaGT.KontrahenciManager.Istnieje(subiektIdOfKlient);
                    Program.log.Info("Czy istnieje kontrahent w erpID  " + subiektIdOfKlient + " " + Convert.ToString(kontrahentIstnieje));
                    if (kontrahentIstnieje)
                    {
                        Kontrahent argKontrahent = this.sferaGT.Kontrahenci.Wczytaj(subiektIdOfKlient);
                        Program.log.Info("Istnieje kontrahent w Subiekt " + subiektIdOfKlient + " " + argKontrahent.Nazwa);
                        argDok.KontrahentId = argKontrahent.Identyfikator;
                    }
                    else
                    {
                        Program.dataBaseSqlLite.dropKlient(zamowienieSyroRex.Klient.Id);
                    }
                }
                // Checked again after the cache entry may have been dropped above. This branch
                // runs for a customer seen for the first time and for one whose cached ERP
                // customer has disappeared.
                if (!Program.dataBaseSqlLite.existKlient(zamowienieSyroRex.Klient.Id))
                {
                    // znajdzKlienta returns -1 at once for an empty NIP, so a customer without a
                    // NIP always gets a new Subiekt customer here.
                    int kontrahentId = this.znajdzKlienta(zamowienieSyroRex.Klient.Nip, zamowienieSyroRex.Klient.Firma);
                    if (kontrahentId == -1)
                    {
                        Program.log.Info("Klient nie istnieje. Tworzenie nowego klienta , nip = " + zamowienieSyroRex.Klient.Nip + ", firma = " + zamowienieSyroRex.Klient.Firma + ", " + zamowienieSyroRex.Klient.Nazwa);
                        kontrahentId = this.stworzNowegoKlienta(zamowienieSyroRex.Klient);
                    }
                    else
                    {
                        Program.log.Info("Klient istnieje. erpId = " + kontrahentId);
                    }
                    // The MT-to-ERP customer mapping is stored right away, so it remains even if
                    // the order later fails to save.
                    Program.dataBaseSqlLite.insertKlientToDatabase(zamowienieSyroRex.Klient.Id, kontrahentId);
                    argDok.KontrahentId = kontrahentId;
                }
                Program.log.Info($"Liczba pozycji w zamówieniu: {zamowienieSyroRex.LinesArray.Count}");
                foreach (Linia linia in zamowienieSyroRex.LinesArray)
                {
                    // The symbol lookup upper-cases the SKU and returns -1 when no product
                    // matches, which starts the fallbacks below.
                    int towarId = this.znajdzIDTowaru(linia.Sku);
                    if (towarId == -1)
                    {
                        // Transport lines are mapped to one shared service found by SkuTransport.
                        // It is created the first time it is missing, whatever the line's own SKU.
                        if (linia.Transport)
                        {
                            towarId = this.znajdzIDTowaru(SkuTransport);
                            if (towarId == -1)
                                towarId = this.dodajUsluge(linia.Nazwa, linia.Sku, linia.Vat, linia.CenaNetto);
                        }
                        else
                        {
                            // Returns -1 only when automatic product creation is turned off in
                            // SubiektConfig. A creation failure throws instead.
                            int nowyTowarId = this.DodajTowar(linia);
                            if (nowyTowarId != -1)
                            {
                                towarId = nowyTowarId;
                            }
                            else
                            {
                                string msg = "Utworzenie dokumentu z SyroRex o numerze #" + zamowienieSyroRex.ZamId + " wymaga towaru ktory" +
                                " nie istnieje w Subiekt (SKU:" + linia.Sku + " -> Nazwa:" + linia.Nazwa + "). Sprawdz czy posiadasz towar o podanym sku, lub wlacz w konfiguracji SyroRex automatyczne " +
                                "tworzenie towarow.";
                                Program.log.Info(msg);
                                trayApp.showBalloonTip(5000, "Sprawdź logi dla zamówienia #" + zamowienieSyroRex.ZamId, msg, System.Windows.Forms.ToolTipIcon.Warning);
                                // This returns false without saving; the open argDok is
                                // closed unsaved.
                                argDok.Zamknij();
                                return false;
                            }
                        }
                        
                    }
                    // Each line becomes a position with its quantity and VAT id. The VAT id is -1
                    // when no rate matches exactly.
                    SuPozycja argPozycja = argDok.Pozycje.Dodaj(towarId);
                    argPozycja.IloscJm = linia.Ilosc;
                    argPozycja.VatId = this.znajdzIDVat(linia.Vat);
                    // Only one price is set: the gross price before discount when
                    // ExportZamPriceBrutto is 1, otherwise the net price before discount.
                    if (ConfigManager.SubiektConfig.ExportZamPriceBrutto == 1)
                        argPozycja.CenaBruttoPrzedRabatem = linia.CenaBrutto;
                    else
                        argPozycja.CenaNettoPrzedRabatem = linia.CenaNetto;
                }
                // "S" turns the reservation on. "B", and any other value, leaves it off.
                string zamStatus = ConfigManager.SubiektConfig.ZamStatus;
                switch (zamStatus)
                {
                    case "B":
                        argDok.Rezerwacja = false;
                        break;
                    case "S":
                        argDok.Rezerwacja = true;
                        break;
                    default:
                        argDok.Rezerwacja = false;
                        break;
                }

                argDok.Uwagi = zamowienieSyroRex.Text;
                argDok.Wystawil = "syrorex.pl";
                // A missing payment type is only logged. The order is still saved, with no payment
                // amount assigned.
                if (zamowienieSyroRex.Payment == null)
                {
                    Program.log.Error("Nie mozna ustawic typu platnosci, pole Payment(pt) jest null");
                }
                else
                {
                    Program.log.Info($"Rodzaj płatności: {zamowienieSyroRex.Payment}");
                    // Each recognised code puts the whole KwotaDoZaplaty on one payment form.
                    // Codes are compared exactly and case-sensitively, and an unknown code leaves
                    // all payment amounts unset.
                    if (zamowienieSyroRex.Payment.Equals("NDPB"))
                        argDok.PlatnoscPrzelewKwota = argDok.KwotaDoZaplaty;
                    if (zamowienieSyroRex.Payment.Equals("NDPO_PAYU"))
                        argDok.PlatnoscKartaKwota = argDok.KwotaDoZaplaty;
                    if (zamowienieSyroRex.Payment.Equals("NDPO_PAYPAL"))
                        argDok.PlatnoscKartaKwota = argDok.KwotaDoZaplaty;
                    if (zamowienieSyroRex.Payment.Equals("NDPO_BLUEMEDIA"))
                        argDok.PlatnoscKartaKwota = argDok.KwotaDoZaplaty;
                    if (zamowienieSyroRex.Payment.Equals("NDPO_PRZELEWY24"))
                        argDok.PlatnoscKartaKwota = argDok.KwotaDoZaplaty;
                    if (zamowienieSyroRex.Payment.Equals("NDPO_STRIPE"))
                        argDok.PlatnoscKartaKwota = argDok.KwotaDoZaplaty;
                    if (zamowienieSyroRex.Payment.Equals("NDPC"))
                        argDok.PlatnoscGotowkaKwota = argDok.KwotaDoZaplaty;
                    if (zamowienieSyroRex.Payment.Equals("NDCC"))
                    {
                        // NDCC and NDPR also pick a card payment type by fixed id (4 and 3) before
                        // setting the card amount.
                        argDok.PlatnoscKartaId = 4;
                        argDok.PlatnoscKartaKwota = argDok.KwotaDoZaplaty;
                    }
                    if (zamowienieSyroRex.Payment.Equals("NDPR"))
                    {
                        argDok.PlatnoscKartaId = 3;
                        argDok.PlatnoscKartaKwota = argDok.KwotaDoZaplaty;
                    }
                }
                // Saving comes first, because the document's Identyfikator is read for the SQLite
                // mapping only after the save.
                argDok.Zapisz();
                Program.dataBaseSqlLite.insertZamowienieToDatabase(zamowienieSyroRex.ZamId, Convert.ToInt32(argDok.Identyfikator));
                argDok.Zamknij();
                return true;
            }
            catch (CustomException ex)
            {
                Program.log.Error("Nie można stworzyć zamówienia #" + zamowienieSyroRex.ZamId, ex);
                // The null-conditional operator covers a failure that happens before DodajZK has
                // returned a document.
                argDok?.Zamknij();
                throw;
            }
            catch (Exception ex)
            {
                Program.log.Error("Nie można stworzyć zamówienia #" + zamowienieSyroRex.ZamId, ex);
                Program.log.Error(ex.ToString());
                // The failure is logged with its full text, and control falls through to return
                // false.
                argDok?.Zamknij();
            }
            return false;
        }

        /// <summary>
        /// Writes a maginfo element with one mag child per warehouse (id, name, symbol and main
        /// flag). It also returns a map from id text to name for the caller.
        /// </summary>
        public override Dictionary<string, string> pobierzMagazyny(XmlWriter writer)
        {
            var magbyid = new Dictionary<string, string>();
            ADODB.Recordset rs = new ADODB.Recordset();
            try
            {
                string query = "SELECT mag_Id, mag_Nazwa, mag_Symbol, mag_Glowny FROM sl_Magazyn";
                rs.Open(query, this.sferaGT.Baza.Polaczenie);
                writer.WriteStartElement("maginfo");
                while (!rs.EOF)
                {
                    writer.WriteStartElement("mag");
                    writer.WriteElementString("id", Convert.ToString(rs.Fields[0].Value));
                    writer.WriteElementString("name", Convert.ToString(rs.Fields[1].Value));
                    writer.WriteElementString("sym", Convert.ToString(rs.Fields[2].Value));
                    // mag_Glowny is converted through Convert.ToInt32, so a boolean value is
                    // written as 1 or 0.
                    var main = Convert.ToInt32(rs.Fields[3].Value);
                    writer.WriteElementString("main", Convert.ToString(main));
                    writer.WriteEndElement();
                    // Dictionary.Add throws on a repeated id. That exception would be caught below
                    // and rethrown as a CustomException.
                    magbyid.Add(Convert.ToString(rs.Fields[0].Value), Convert.ToString(rs.Fields[1].Value));
                    rs.MoveNext();
                }

                writer.WriteEndElement();
                rs.Close();
            } catch (CustomException ex)
            {
                Program.log.Error("Błąd przy pobieraniu magazynów");
                throw;
            } catch (Exception e)
            {
                Program.log.Error("Błąd przy pobieraniu magazynów ");
                Program.log.Error(e.ToString());
                // Any non-custom failure, including one raised by the XmlWriter, is reported with
                // the SUBIEKT_DATABASE_ERROR code.
                throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Błąd przy pobieraniu magazynów", e) ;
            }

            return magbyid;
            
        }

        /// <summary>
        /// Streams two sections into the writer. The first is custom_sql, with the results of each
        /// query in Program.sql_queries. The second is products, with one prod element per product,
        /// its unit and its attributes. A failure in the custom SQL section is only logged, and the
        /// products section is still written. A failure in the products section becomes a
        /// CustomException.
        /// </summary>
        public override void pobierzProdukty(XmlWriter writer)
        {
            

            // This recordset is reused for the attribute query of each product and closed at the
            // end of each product iteration.
            ADODB.Recordset rsAtribText = new ADODB.Recordset();
            ADODB.Recordset rsProducts = new ADODB.Recordset();
            // This recordset is reopened and closed for every product, to check whether the
            // attribute property table exists.
            ADODB.Recordset rsCheckCechyLista = new ADODB.Recordset();


            try {
                writer.WriteStartElement("custom_sql");

                // Each configured query produces an element named by its key, with one result
                // element per row. Each column becomes a child element named by
                // Program.GenerateKey applied to the column name.
                foreach(KeyValuePair<String,String> k in Program.sql_queries)
                {
                    Program.log.Info("Uruchamiam zapytanie SQL" + k.Key);
                    string custom_sql = k.Value;
                    ADODB.Recordset rs = new ADODB.Recordset();
                    rs.Open(custom_sql, this.sferaGT.Baza.Polaczenie);
                    writer.WriteStartElement(k.Key);
                    while (!rs.EOF)
                    {
                        writer.WriteStartElement("result");
                        for (int i = 0; i < rs.Fields.Count; i++)
                        {
                            try
                            {
                                // The CustomException thrown from this inner catch is caught by
                                // the outer catch(Exception) below. One failing value therefore
                                // stops the remaining custom queries, but not the products
                                // section.
                                writer.WriteElementString(Program.GenerateKey(rs.Fields[i].Name), Convert.ToString(rs.Fields[i].Value));
                            }
                            catch (CustomException ex)
                            {
                                Program.log.Error("Błąd przy pobieraniu produktów");
                                throw;
                            }
                            catch (Exception e)
                            {
                                Program.log.Error("Błąd przy zapisywaniu rekordu sql");
                                Program.log.Error(e.ToString());
                                throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Błąd przy zapisywaniu rekordu sq", e);
                            }
                        }
                        writer.WriteEndElement();

                        rs.MoveNext();
                    }
                    rs.Close();
                    Program.log.Info("Zakonczono zapytanie SQL" + k.Key);
                    writer.WriteEndElement();
                }
                
                writer.WriteEndElement();
            }
            catch(Exception exSql)
            {
                // Logged only at Info level, and the export continues with the products.
                Program.log.Info($"Problem z zapytaniem SQL {exSql.Message}");
                // Closes custom_sql, so the sections that follow stay at the file's top level.
                writer.WriteEndElement();
            }
                try
                {

                writer.WriteStartElement("products");

                // The default query exports every product. The left join keeps products without a
                // group, whose group_name is then written empty.
                string query = "SELECT tw_Id,tw_Nazwa,tw_PKWiU,tw_Rodzaj,tw_IdVatSp,tw_Symbol,tw_PodstKodKresk,tw_JednMiaryZak,tw_Charakter, tw_Opis, tw_DostSymbol, sl_GrupaTw.grt_Nazwa,tw_Uwagi FROM tw__Towar " +
                    "left join sl_GrupaTw on sl_GrupaTw.grt_Id = tw__Towar.tw_IdGrupa";
                // The mode string picks a WHERE filter by exact comparison: shop, auction, mobile
                // sales, or any of the three. An unknown value keeps the unfiltered query.
                var conf_val = ConfigManager.SubiektConfig.getProductsImportMode;
                if (conf_val.Equals("tylkoSklep"))
                {
                    query = "SELECT tw_Id,tw_Nazwa,tw_PKWiU,tw_Rodzaj,tw_IdVatSp,tw_Symbol,tw_PodstKodKresk,tw_JednMiaryZak,tw_Charakter, tw_Opis, tw_DostSymbol, sl_GrupaTw.grt_Nazwa,tw_Uwagi FROM tw__Towar " +
                        "left join sl_GrupaTw on sl_GrupaTw.grt_Id = tw__Towar.tw_IdGrupa where tw__Towar.tw_SklepInternet =1";
                }
                if (conf_val.Equals("tylkoAukcje"))
                {
                    query = "SELECT tw_Id,tw_Nazwa,tw_PKWiU,tw_Rodzaj,tw_IdVatSp,tw_Symbol,tw_PodstKodKresk,tw_JednMiaryZak,tw_Charakter, tw_Opis, tw_DostSymbol, sl_GrupaTw.grt_Nazwa,tw_Uwagi FROM tw__Towar " +
                        "left join sl_GrupaTw on sl_GrupaTw.grt_Id = tw__Towar.tw_IdGrupa where tw__Towar.tw_SerwisAukcyjny =1";
                }
                if (conf_val.Equals("tylkoMobile"))
                {
                    query = "SELECT tw_Id,tw_Nazwa,tw_PKWiU,tw_Rodzaj,tw_IdVatSp,tw_Symbol,tw_PodstKodKresk,tw_JednMiaryZak,tw_Charakter, tw_Opis, tw_DostSymbol, sl_GrupaTw.grt_Nazwa,tw_Uwagi FROM tw__Towar " +
                        "left join sl_GrupaTw on sl_GrupaTw.grt_Id = tw__Towar.tw_IdGrupa where tw__Towar.tw_SprzedazMobilna =1";
                }
                if (conf_val.Equals("sklep-or-aukcja-or-mobile"))
                {
                    query = "SELECT tw_Id,tw_Nazwa,tw_PKWiU,tw_Rodzaj,tw_IdVatSp,tw_Symbol,tw_PodstKodKresk,tw_JednMiaryZak,tw_Charakter, tw_Opis, tw_DostSymbol, sl_GrupaTw.grt_Nazwa,tw_Uwagi FROM tw__Towar " +
                        "left join sl_GrupaTw on sl_GrupaTw.grt_Id = tw__Towar.tw_IdGrupa where tw__Towar.tw_SprzedazMobilna =1 or tw__Towar.tw_SerwisAukcyjny =1 or tw__Towar.tw_SklepInternet =1";
                }
                rsProducts.Open(query, this.sferaGT.Baza.Polaczenie);
                // Counts the products written, for progress logging only.
                int counter = 0;
                while (!rsProducts.EOF)
                    {
                    try
                    {
                        writer.WriteStartElement("prod");
                        // The field indices follow the SELECT column order: 0 tw_Id, 1 tw_Nazwa, 2
                        // tw_PKWiU, 3 tw_Rodzaj, 4 tw_IdVatSp, 5 tw_Symbol, 6 tw_PodstKodKresk, 7
                        // tw_JednMiaryZak, 8 tw_Charakter, 9 tw_Opis, 10 tw_DostSymbol, 11
                        // grt_Nazwa, 12 tw_Uwagi. The indices must be changed together with the
                        // column list.
                        writer.WriteElementString("id", Convert.ToString(rsProducts.Fields[0].Value));
                        writer.WriteElementString("name", Convert.ToString(rsProducts.Fields[1].Value));
                        writer.WriteElementString("pkwiu", Convert.ToString(rsProducts.Fields[2].Value));
                        writer.WriteElementString("descr", Convert.ToString(rsProducts.Fields[9].Value));
                        writer.WriteElementString("charact", Convert.ToString(rsProducts.Fields[8].Value));
                        writer.WriteElementString("supp_id", Convert.ToString(rsProducts.Fields[10].Value));
                        writer.WriteElementString("group_name", Convert.ToString(rsProducts.Fields[11].Value));
                        writer.WriteElementString("descr_extra", Convert.ToString(rsProducts.Fields[12].Value));

                        // This is a direct unboxing cast, so tw_Rodzaj must come back as an Int32.
                        // Type 3, and any value not listed, writes no type element.
                        int trw_typ = (int)rsProducts.Fields[3].Value;
                        switch (trw_typ)
                        {
                            case 1: //Towar=1
                                writer.WriteElementString("type", "towar");
                                break;
                            case 2: //Usluga=2
                                writer.WriteElementString("type", "usługa");
                                break;
                            case 4: //Opakowanie=4
                                writer.WriteElementString("type", "opakowanie");
                                break;
                            case 8: //Komplet=8
                                writer.WriteElementString("type", "komplet");
                                break;
                            case 3: //JM=3
                                break;
                        }

                        writer.WriteElementString("vat_dflt", Convert.ToString(rsProducts.Fields[4].Value));
                        writer.WriteElementString("symbol", Convert.ToString(rsProducts.Fields[5].Value));
                        writer.WriteElementString("barcode", Convert.ToString(rsProducts.Fields[6].Value));

                        // cstm_fields is always written empty, and the jm block below always holds
                        // a single entry with an empty id and name and the unit symbol
                        // tw_JednMiaryZak.
                        writer.WriteStartElement("cstm_fields");
                        writer.WriteEndElement();

                        writer.WriteStartElement("jm");

                        writer.WriteStartElement("jm_entry");
                        writer.WriteElementString("id", "");
                        writer.WriteElementString("name", "");
                        writer.WriteElementString("symbol", Convert.ToString(rsProducts.Fields[7].Value));
                        writer.WriteEndElement();

                        writer.WriteEndElement();

                        writer.WriteStartElement("attribs");
                        writer.WriteElementString("count", "");
                        bool WlasciwoscCechExists = false;

                        // The existence of sl_WlasciwCechTw is checked again for every product
                        // row, even though the answer is the same throughout one export.
                        string checkIfTableWlasciwoscCechExists = "select case when exists((select * from information_schema.tables where table_name = 'sl_WlasciwCechTw' )) then 1 else 0 end";
                        rsCheckCechyLista.Open(checkIfTableWlasciwoscCechExists, this.sferaGT.Baza.Polaczenie);
                        if (Convert.ToInt32(rsCheckCechyLista.Fields[0].Value) == 1)
                            WlasciwoscCechExists = true;
                        rsCheckCechyLista.Close();

                        // Without the property table, only attribute names and ids are written,
                        // with an empty value. With it, name holds wct_Nazwa, id holds ctw_Id and
                        // value holds the attribute name ctw_Nazwa.
                        if (!WlasciwoscCechExists)
                        {
                            string atrybuty = "SELECT ctw_Id, ctw_Nazwa, tw_Id FROM((tw_CechaTw " +
                            "JOIN sl_CechaTw on tw_CechaTw.cht_IdCecha = sl_CechaTw.ctw_Id) " +
                            "JOIN tw__Towar on tw__Towar.tw_Id = tw_CechaTw.cht_IdTowar)WHERE tw_Id =";

                            // tw_Id comes from the product row and is appended as a number, with
                            // no quoting.
                            rsAtribText.Open(atrybuty + Convert.ToString(rsProducts.Fields[0].Value), this.sferaGT.Baza.Polaczenie);


                            while (!rsAtribText.EOF)
                            {

                                writer.WriteStartElement("a");
                                writer.WriteElementString("name", Convert.ToString(rsAtribText.Fields[1].Value));
                                writer.WriteElementString("id", Convert.ToString(rsAtribText.Fields[0].Value));
                                writer.WriteElementString("value", "");
                                writer.WriteEndElement();

                                rsAtribText.MoveNext();
                            }
                        }
                        else
                        {
                            string atrybuty = "SELECT  wct_Nazwa, ctw_Nazwa, cht_IdTowar, ctw_Id FROM sl_WlasciwCechTw " +
                            "JOIN sl_WlasciwoscCecha ON wch_IdWlasciwosc = wct_Id " +
                            "JOIN sl_CechaTw ON wch_IdCecha = ctw_Id " +
                            "JOIN tw_CechaTw ON cht_IdCecha = ctw_Id " +
                            "WHERE cht_IdTowar = ";

                            rsAtribText.Open(atrybuty + Convert.ToString(rsProducts.Fields[0].Value), this.sferaGT.Baza.Polaczenie);
                            while (!rsAtribText.EOF)
                            {
                                writer.WriteStartElement("a");
                                writer.WriteElementString("name", Convert.ToString(rsAtribText.Fields[0].Value));
                                writer.WriteElementString("id", Convert.ToString(rsAtribText.Fields[3].Value));
                                writer.WriteElementString("value", Convert.ToString(rsAtribText.Fields[1].Value));
                                writer.WriteEndElement();
                                rsAtribText.MoveNext();
                            }

                        }

                        // Closed after either branch, so the recordset can be reopened for the
                        // next product.
                        rsAtribText.Close();
                        writer.WriteEndElement();

                        writer.WriteEndElement();

                        rsProducts.MoveNext();
                    }
                    catch (Exception ex)
                    {
                        Program.log.Error("Błąd przy pobieraniu produktów");
                        // Rethrown to the outer handlers, which log it again and wrap any
                        // non-custom exception as SUBIEKT_DATABASE_ERROR.
                        throw;
                    }
                    // The check runs before the increment, so progress is logged at 0, 1000, 2000
                    // and so on. The first product logs "Wczytano: 0".
                    if ((counter % 1000) == 0) {
                        Program.log.Info("Wczytano: " + counter.ToString() );
                    }

                    counter++;
                }
                writer.WriteEndElement();
                rsProducts.Close();
            }
            catch(CustomException ex)
            {
                Program.log.Error("Błąd przy pobieraniu produktów");
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Błąd przy pobieraniu produktów");
                Program.log.Error(e.ToString());
                throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Błąd przy pobieraniu produktów", e);
            }
        }

        /// <summary>
        /// Ends the Sfera session and clears sferaGT, so hasInstance returns false afterwards. If
        /// Zakoncz throws, the error is only logged and sferaGT keeps its value.
        /// </summary>
        public override void closeConnectionSfera()
        {
            if (sferaGT != null)
            {
                try
                {
                    Program.log.Info("Zamykanie polaczenia ze sfera");
                    sferaGT.Zakoncz();
                    sferaGT = null;
                    Program.log.Info("Zamykanie polaczenia ze sfera.sukces");
                }
                catch(Exception e)
                {
                    Program.log.Error("Błąd przy zamykaniu sfery ");
                    Program.log.Error(e.ToString());
                }
            }
        }

        /// <summary>
        /// Writes a mag_detail element with one entry per stock row (a product in a warehouse):
        /// quantities, the available quantity and the product's full price list read through Sfera.
        /// The same import mode as pobierzProdukty filters which products appear.
        /// </summary>
        public override void pobierzStanyMagazynowe(XmlWriter writer)
        {
            ADODB.Recordset rsProducts = new ADODB.Recordset();
            try
            {
                // The base query has no WHERE clause, so each mode below appends exactly one. Only
                // one mode can match, so no second WHERE is ever appended.
                string query = "SELECT st_MagId,st_TowId,st_Stan, st_StanRez,tw_Symbol FROM tw_Stan JOIN tw__Towar ON st_TowId = tw_Id";
                var conf_val = ConfigManager.SubiektConfig.getProductsImportMode;
                if (conf_val.Equals("tylkoSklep"))
                {
                    query = query + " where tw__Towar.tw_SklepInternet = 1";
                }
                if (conf_val.Equals("tylkoAukcje"))
                {
                    query = query + " where tw__Towar.tw_SerwisAukcyjny = 1";
                }
                if (conf_val.Equals("tylkoMobile"))
                {
                    query = query + " where tw__Towar.tw_SprzedazMobilna = 1";
                }
                if (conf_val.Equals("sklep-or-aukcja-or-mobile"))
                {
                    query = query+ " where tw__Towar.tw_SprzedazMobilna =1 or tw__Towar.tw_SerwisAukcyjny =1 or tw__Towar.tw_SklepInternet =1";
                }
                rsProducts.Open(query, this.sferaGT.Baza.Polaczenie);

                writer.WriteStartElement("mag_detail");
                while (!rsProducts.EOF)
                {
                    writer.WriteStartElement("entry");
                    writer.WriteElementString("magid", Convert.ToString(rsProducts.Fields[0].Value));
                    writer.WriteElementString("sku", Convert.ToString(rsProducts.Fields[4].Value));
                    writer.WriteElementString("quantity", Convert.ToString(rsProducts.Fields[2].Value));
                    writer.WriteElementString("quantity_reserved", Convert.ToString(rsProducts.Fields[3].Value));
                    // Available equals stock minus reserved, after each value is converted to int.
                    // Example: 10.0 in stock and 3.0 reserved gives 7. Convert.ToInt32 rounds
                    // halves to even, so 2.5 becomes 2.
                    writer.WriteElementString("quantity_avail", Convert.ToString(Convert.ToInt32(rsProducts.Fields[2].Value) - Convert.ToInt32(rsProducts.Fields[3].Value)));
                    writer.WriteStartElement("cenniki");
   
                    // The product is loaded through Sfera once per stock row to read its prices. A
                    // product stocked in several warehouses is therefore loaded once for each
                    // warehouse row.
                    foreach (TwCena cena in sferaGT.TowaryManager.WczytajTowar(rsProducts.Fields[1].Value).Ceny)
                    {
                        writer.WriteStartElement("cennik_entry");
                        writer.WriteElementString("name", Convert.ToString(cena.Nazwa));
                        writer.WriteElementString("price_netto", Convert.ToString(cena.Netto));
                        writer.WriteElementString("price_brutto", Convert.ToString(cena.Brutto));
                        writer.WriteElementString("profit_netto", Convert.ToString(cena.Zysk));
                        // coat_netto carries the markup (Narzut), while margin_netto carries the
                        // margin (Marza).
                        writer.WriteElementString("coat_netto", Convert.ToString(cena.Narzut));
                        writer.WriteElementString("margin_netto", Convert.ToString(cena.Marza));
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement();

                    rsProducts.MoveNext();
                }

                writer.WriteEndElement();
                rsProducts.Close();
            }
            catch(CustomException ex)
            {
                Program.log.Error("Błąd przy pobieraniu stanów magazynowych");
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Błąd przy pobieraniu stanów magazynowych ");
                Program.log.Error(e.ToString());
                throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Błąd przy pobieraniu stanów magazynowych", e);
            }
            

        }
        /// <summary>
        /// Runs two linking passes over at most 100 orders each. Part one finds FA or PA documents
        /// created from ZK orders that have none recorded yet. Part two finds WZ documents created
        /// from those FA or PA documents. The first database error in either pass ends the whole
        /// method with a CustomException, which also skips part two when the error happens in part
        /// one.
        /// </summary>
        public override void synchronizujNumeracje()
        {
            List<int> subiektIdZamowien = Program.dataBaseSqlLite.findSubiektZamowieniaBezDokumentu_FA_PA(100);
            Program.log.Info("synchronizujNumeracje[part1]: znalezionych zamowien bez FA lub PA = " + subiektIdZamowien.Count);


            if (subiektIdZamowien.Count > 0)
            {
                // One recordset is reused for every order. It is closed after each order's rows
                // are read, so it can be opened again with the next query.
                ADODB.Recordset rsDokumenty = new ADODB.Recordset();
                foreach (int argSubiektId in subiektIdZamowien)
                {
                    try
                    {
                        // Children are found through dok_DoDokId, which points at the ZK id. The
                        // interpolated value is an int.
                        string query = $"select dok_Id,dok_NrPelny,dok_Typ from dok__Dokument d where d.dok_DoDokId >0 and dok_DoDokId = {argSubiektId.ToString()}";

                        rsDokumenty.Open(query, this.sferaGT.Baza.Polaczenie);
                        while (!rsDokumenty.EOF)
                        {
                            // Direct unboxing casts: dok_Id and dok_Typ must be Int32 and
                            // dok_NrPelny a string. A NULL number would throw and abort the sync.
                            int invoice_sgt_dok_id = (int)rsDokumenty.Fields[0].Value;
                            string invoice_dokNumer = (string)(rsDokumenty.Fields[1].Value);
                            int doktyp = (int)rsDokumenty.Fields[2].Value;
                            // Type 2 is stored as the FA link (logged as FS) and type 21 as the PA
                            // link. Children of any other type are ignored.
                            if (doktyp == 2)
                            {
                                Program.log.Info("synchronizujNumeracje: [FS]Wiazanie Zamowienie.subiektID(" + argSubiektId.ToString() + ") => dok_Id(" + invoice_sgt_dok_id.ToString() + ") => dokNumer(" + invoice_dokNumer + ") ");
                                Program.dataBaseSqlLite.setSubiektFaData(argSubiektId, invoice_sgt_dok_id, invoice_dokNumer);

                            }
                            if (doktyp == 21)
                            {
                                Program.log.Info("synchronizujNumeracje: [PA]Wiazanie Zamowienie.subiektID(" + argSubiektId.ToString() + ") => dok_Id(" + invoice_sgt_dok_id.ToString() + ") => dokNumer(" + invoice_dokNumer + ") ");
                                Program.dataBaseSqlLite.setSubiektPaData(argSubiektId, invoice_sgt_dok_id, invoice_dokNumer);
                            }
                            rsDokumenty.MoveNext();
                        }
                        rsDokumenty.Close();
                    }
                    catch (CustomException ex)
                    {
                        Program.log.Error("Błąd przy synchronizujNumeracje[part1] ", ex);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Program.log.Error("Błąd przy synchronizujNumeracje[part1] ", ex);
                        throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Błąd przy synchronizujNumeracje[part1]", ex);
                    }
                }
            }
            Program.log.Info("synchronizujNumeracje[part1]: zakonczono");

            List<SQLLiteOrder> zamowieniaBezDokumentu_WZ = Program.dataBaseSqlLite.findSubiektDokSprzedazyBezDokumentu_WZ(100);
            Program.log.Info("synchronizujNumeracje[part2]: znalezionych zamowien bez WZ = " + zamowieniaBezDokumentu_WZ.Count);
            if (zamowieniaBezDokumentu_WZ.Count > 0)
            {
                ADODB.Recordset rsDokumenty = new ADODB.Recordset();
                foreach (SQLLiteOrder ord in zamowieniaBezDokumentu_WZ)
                {
                    try
                    {
                        // A recorded FA id takes precedence over a PA id. An order with neither
                        // stays at -1 and is skipped without a query.
                        Int32 fk_doc_sgt_id = -1;
                        if (ord.subiektFA_ID > 0)
                        {
                            fk_doc_sgt_id = ord.subiektFA_ID;
                        }
                        else if (ord.subiektPA_ID > 0)
                        {
                            fk_doc_sgt_id = ord.subiektPA_ID;
                        }
                        if (fk_doc_sgt_id > 0)
                        {
                            // Only children of type 11 are taken as WZ documents of the sales
                            // document.
                            string query = $"select dok_Id,dok_NrPelny,dok_Typ from dok__Dokument d where d.dok_DoDokId >0 and dok_Typ = 11 and dok_DoDokId = {fk_doc_sgt_id.ToString()}";
                            rsDokumenty.Open(query, this.sferaGT.Baza.Polaczenie);
                            while (!rsDokumenty.EOF)
                            {
                                int subiekt_dok_wz_id = (int)rsDokumenty.Fields[0].Value;
                                string subiekt_dok_wz_NrPelny = (string)(rsDokumenty.Fields[1].Value);
                                int doktyp = (int)rsDokumenty.Fields[2].Value;
                                Program.log.Info("synchronizujNumeracje: [WZ]Wiazanie Zamowienie.subiektID(" + ord.subiektID.ToString() + ") => dok_Id(" + subiekt_dok_wz_id.ToString() + ") => dokNumer(" + subiekt_dok_wz_NrPelny + ") ");
                                // Each matching WZ row is passed to setSubiektWzData under the
                                // original ZK id.
                                Program.dataBaseSqlLite.setSubiektWzData(ord.subiektID, subiekt_dok_wz_id, subiekt_dok_wz_NrPelny);
                                rsDokumenty.MoveNext();
                            }
                            rsDokumenty.Close();
                        }
                    }
                    catch (CustomException ex)
                    {
                        Program.log.Error("Błąd przy synchronizujNumeracje[part2] ", ex);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Program.log.Error("Błąd przy synchronizujNumeracje[part2] ", ex);
                        throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Błąd przy synchronizujNumeracje[part2]", ex);
                    }
                }
            }
            Program.log.Info("synchronizujNumeracje[part2]: zakonczono");

        }

        /*
         Generowanie PDF dla WZ, FS lub PA
         */
        public override void clientGenerujPDF_WZ(int limit = 250)
        {
            // First part: prints WZ PDFs for up to limit orders and marks them generated. Second
            // part: prints the FA or PA document behind cached WZ entries whose remarks mention
            // wms, and updates the cache with that document's number. Errors are logged per item,
            // so one failing document does not stop the loop.
            List<SQLLiteOrder> zamowieniaDoWygenerowaniaPDF = Program.dataBaseSqlLite.getSyroRexOrdersToGeneratePDF_WZ(limit);
            foreach (SQLLiteOrder order in zamowieniaDoWygenerowaniaPDF)
            {
                SuDokument dokument_subiekt = null;
                try
                {
                    if (order.subiektWZ_ID > 0)
                    {
                        // The file name is appended to workingDirMedia by plain concatenation, so
                        // that path must already end with a directory separator.
                        var filename_save_pdf = Program.workingDirMedia + order.getPdfFilename_WZ();
                        // An existing file is not printed again, which lets repeated runs resume
                        // without reprinting documents.
                        if (!File.Exists(filename_save_pdf))
                        {
                            dokument_subiekt = sferaGT.SuDokumentyManager.WczytajDokument(order.subiektWZ_ID);
                            dokument_subiekt.DrukujDoPlikuM(filename_save_pdf, InsERT.TypPlikuEnum.gtaTypPlikuPDF);
                            Program.log.Info("Wygenerowano plik PDF WZ do dokumentu : " + filename_save_pdf);
                        }
                        // The order is marked only when the file exists after this step, whether
                        // it was printed just now or on an earlier run.
                        if (File.Exists(filename_save_pdf))
                        {
                            Program.dataBaseSqlLite.setPDF_generated_WZ(order);
                        }
                    }
                } catch (Exception ex)
                {
                   Program.log.Error(ex);
                }
                // Closed outside the try, so a document loaded before a print failure is still
                // released.
                if (dokument_subiekt != null)
                {
                    dokument_subiekt.Zamknij();
                }

            }


            // Processes at most 40 cached WZ entries per call.
            var cached_wz_to_find = Program.dataBaseSqlLite.findInDocumentCache_WZ_to_create_and_upload_fa_pa(40);
            foreach (var wz_c in cached_wz_to_find)
            {
                SuDokument dokument_WZ = null;
                try
                {
                    // erp_remote_id must parse as an int. A bad value throws, is caught below, and
                    // only that entry is skipped.
                    int subiekt_id = Int32.Parse(wz_c["erp_remote_id"].ToString()); // WZ subiekt id
                    dokument_WZ = sferaGT.SuDokumentyManager.WczytajDokument(subiekt_id);
                    
                    // A document that is not of type 11 is rejected by a thrown exception, which
                    // only logs an error for that entry.
                    if (dokument_WZ.Typ != 11)
                    {
                        throw new Exception($"Numer dokumentu nie jest prawidlowym dokumentem WZ ");
                    }
                    
                    // Only WZ documents whose remarks contain "wms" in any letter case are
                    // handled. The continue still runs the finally block, which closes the WZ.
                    if (!dokument_WZ.Uwagi.ToLower().Contains("wms")) continue;
                    
                    // A WZ without a parent sales document (an id of 0 or less) is skipped without
                    // output.
                    int fk_dok_sprzedazy = dokument_WZ.DoDokumentuId;
                    if (fk_dok_sprzedazy > 0)
                    {
                        var dokument_FA_PA_WZ = sferaGT.SuDokumentyManager.WczytajDokument(fk_dok_sprzedazy);
                        // Type 2 is named FA and any other type is named PA. Example: document_id
                        // 55, sales document 900 and WZ 901 give FA_mt-55_sgfa-900_sgwz-901.pdf.
                        var doc_pa_fa = dokument_FA_PA_WZ.Typ == 2 ? "FA" : "PA";
                        var filename_pdf = $"{doc_pa_fa}_mt-{wz_c["document_id"]}_sg{doc_pa_fa.ToLower()}-{fk_dok_sprzedazy}_sgwz-{subiekt_id}.pdf";
                        // Path.Combine is used here, unlike the first part, so no trailing
                        // separator is needed.
                        var filename_save_pdf = Path.Combine(Program.workingDirMedia, filename_pdf);
                        if (!File.Exists(filename_save_pdf))
                        {
                            dokument_FA_PA_WZ.DrukujDoPlikuM(filename_save_pdf, InsERT.TypPlikuEnum.gtaTypPlikuPDF);
                            Program.log.Info($"Wygenerowano plik PDF {doc_pa_fa} do dokumentu WZ: {filename_save_pdf}");
                        }
                        if (File.Exists(filename_save_pdf))
                        {
                            // The cache is updated only for type 21 (PA) and type 2 (FA), keyed by
                            // the WZ id, with the sales document's id and full number.
                            if (dokument_FA_PA_WZ.Typ == 21)
                            {
                                Program.dataBaseSqlLite.setSubiektPaDataInCache(subiekt_id, fk_dok_sprzedazy, dokument_FA_PA_WZ.NumerPelny);
                            }
                            if (dokument_FA_PA_WZ.Typ == 2)
                            {
                                Program.dataBaseSqlLite.setSubiektFaDataInCache(subiekt_id, fk_dok_sprzedazy, dokument_FA_PA_WZ.NumerPelny);
                            }
                            
                        }
                        dokument_FA_PA_WZ.Zamknij();
                        
                    }
                   
                } catch (Exception ex){
                    Program.log.Error($"Błąd podczas generowania PDF dla dokumentu WZ: {ex.Message}", ex);
                }
                 finally
                {
                    // Runs on every path, including the continue and a thrown error, so the loaded
                    // WZ is always released.
                    if (dokument_WZ != null)
                    {
                        dokument_WZ.Zamknij();
                    }
                }
            }

        

        }


        public void getPA_FA_DO_WZ_SGT()
        {


        }

        public void lista_wz_do_wyslania_bez_zk()
        {


        }

        /*
         * z wygenerowanychj WZ a nie majacych faktury lub PA
         * 
         */
        public override void clientGenerujPDF_FA_PA(int limit = 250)
        {
            Program.log.Info("Pobieranie listy zamowien do utworzenia FA lub PA ");
            List<SQLLiteOrder> zamowieniaDoWygenerowaniaPDF = Program.dataBaseSqlLite.getSyroRexOrdersToGeneratePDF_FA_PA(limit);
            Program.log.Info("Znaleziono zamowien do utworzenia FA lub PA :" + zamowieniaDoWygenerowaniaPDF.Count);
            foreach (SQLLiteOrder order in zamowieniaDoWygenerowaniaPDF)
            {
                SuDokument dokument_subiekt = null;
                if (order.subiektFA_ID > 0)
                {
                    // Concatenated onto workingDirMedia like the WZ path, so that directory path
                    // must end with a separator.
                    var filename_save_pdf = Program.workingDirMedia + order.getPdfFilename_PA_FA();
                    Program.log.Info($"Generowanie plik PDF do dokumentu FA: {filename_save_pdf}");
                    if (!File.Exists(filename_save_pdf))
                    {
                        try
                        {

                            dokument_subiekt = sferaGT.SuDokumentyManager.WczytajDokument(order.subiektFA_ID);
                            // A null result from WczytajDokument is logged as a warning instead of
                            // raising an exception.
                            if (dokument_subiekt != null)
                            {
                                dokument_subiekt.DrukujDoPlikuM(filename_save_pdf, InsERT.TypPlikuEnum.gtaTypPlikuPDF);
                                Program.log.Info("Wygenerowano plik PDF do dokumentu FA: " + filename_save_pdf);
                            }
                            else
                            {
                                Program.log.Warn($"Nie mozna wczytac dokumentu do druku .WczytajDokument: {order.ToString()} filename:{filename_save_pdf}");
                            }
                        } catch (Exception ex)
                        {
                            Program.log.Error($"Nie udalo sie wygenerowac pliku FA {filename_save_pdf}",ex);
                        }


                    }
                    // The order is marked whenever the file exists, including a file left by an
                    // earlier run. A failed print leaves the order to be retried on a later call.
                    if (File.Exists(filename_save_pdf))
                    {
                        Program.dataBaseSqlLite.setPDF_generated_FA_PA(order);
                    }
                }
                else if (order.subiektPA_ID > 0)
                {
                    var filename_save_pdf = Program.workingDirMedia + order.getPdfFilename_PA_FA();
                    Program.log.Info($"Generowanie plik PDF do dokumentu PA: {filename_save_pdf}");
                    if (!File.Exists(filename_save_pdf))
                    {
                        try {
                            dokument_subiekt = sferaGT.SuDokumentyManager.WczytajDokument(order.subiektPA_ID);
                            if (dokument_subiekt != null)
                            {
                                dokument_subiekt.DrukujDoPlikuM(filename_save_pdf, InsERT.TypPlikuEnum.gtaTypPlikuPDF);
                                Program.log.Info("Wygenerowano plik PDF do dokumentu PA: " + filename_save_pdf);
                            } else
                            {
                                Program.log.Warn($"Nie mozna wczytac dokumentu do druku: .WczytajDokument: {filename_save_pdf}");
                            }
                           
                        } catch (Exception ex)
                        {
                            Program.log.Error($"Nie udalo sie wygenerowac pliku PA {filename_save_pdf}", ex);
                        }
                        
                   }
                    if (File.Exists(filename_save_pdf))
                    {
                        Program.dataBaseSqlLite.setPDF_generated_FA_PA(order);
                    }
                }
                
                // Closed after either branch. It stays null when the file already existed and no
                // document was loaded.
                if (dokument_subiekt!= null)
                {
                    dokument_subiekt.Zamknij();
                }

            }
        }

        
        /// <summary>
        /// Writes a vat element with one vat_entry per VAT row (id, name and the rate as a whole
        /// number).
        /// </summary>
        public override void pobierzStawkiVat(XmlWriter writer)
        {
            ADODB.Recordset rs = new ADODB.Recordset();
            try
            {
                string query = "SELECT vat_Id,vat_Nazwa,vat_Stawka FROM sl_StawkaVAT";
                rs.Open(query, this.sferaGT.Baza.Polaczenie);
                    writer.WriteStartElement("vat");
                    while (!rs.EOF)
                    {
                        writer.WriteStartElement("vat_entry");
                        writer.WriteElementString("id", Convert.ToString(rs.Fields[0].Value));
                        writer.WriteElementString("name", Convert.ToString(rs.Fields[1].Value));
                        // The rate is narrowed to int with rounding to even. Example: 23.00
                        // becomes 23 and 5.5 becomes 6.
                        int stawka = Convert.ToInt32(rs.Fields[2].Value);
                        writer.WriteElementString("value", Convert.ToString(stawka));
                        writer.WriteEndElement();

                        rs.MoveNext();
                    }

                writer.WriteEndElement();
                rs.Close();
            }
            catch(CustomException ex)
            {
                Program.log.Error("Błąd przy pobieraniu stawek VAT ");
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Błąd przy pobieraniu stawek VAT ");
                Program.log.Error(e.ToString());
                throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Błąd przy pobieraniu stawek VAT", e);
            }
        }

        /// <summary>
        /// Adds a Subiekt customer from a Klient and returns its new id after saving. Address
        /// fields are copied, and NIP is set only for companies. Failures are rethrown as
        /// CustomException with the SUBIEKT_DATABASE_ERROR code.
        /// </summary>
        public int stworzNowegoKlienta(Klient klient)
        {
            Kontrahent kontrahent;
            int returnvalue;
            try
            {
                Program.log.Info("Tworzenie nowego klienta " + klient.Nazwa);
                kontrahent = sferaGT.KontrahenciManager.DodajKontrahenta();
                // The symbol ties the customer to its MT id. Example: Klient.Id 123 gives MT_123.
                kontrahent.Symbol = "MT_" + klient.Id;

                // A postal code longer than 6 characters is moved in front of the town. Example:
                // code "1234567" and town "Town" become town "1234567 Town" with an empty code.
                // The caller's Klient object is changed in place.
                if(klient.KodPocztowy.Length > 6)
                {
                    klient.Miejscowosc = klient.KodPocztowy + " " + klient.Miejscowosc;
                    klient.KodPocztowy = "";
                }
                kontrahent.KodPocztowy = klient.KodPocztowy;
                kontrahent.Miejscowosc = klient.Miejscowosc;
                kontrahent.NrDomu = klient.Nrdomu;
                kontrahent.Ulica = klient.Ulica;
                if (!String.IsNullOrEmpty(klient.Nazwa))
                    kontrahent.Nazwa = klient.Nazwa;

                if (!String.IsNullOrEmpty(klient.NazwaSkrocona))
                    kontrahent.NazwaPelna = klient.NazwaSkrocona;

                // Companies are saved as non-persons and get a NIP only when one is given. Private
                // customers are saved as persons and never get a NIP.
                if (klient.Firma)
                {
                    kontrahent.Osoba = false;
                    if(!String.IsNullOrEmpty(klient.Nip))
                        kontrahent.NIP = klient.Nip;
                }
                else
                {
                    kontrahent.Osoba = true;
                }

                if (!String.IsNullOrEmpty(klient.Email))
                    kontrahent.Email = klient.Email;

                // Saving assigns the Identyfikator, which is read only after this call.
                kontrahent.Zapisz();

                int id = Convert.ToInt32(kontrahent.Identyfikator);
                Program.log.Info("ID klienta (subiekt): " + id);
                kontrahent.Zamknij();
                returnvalue = id;
            }
            catch(CustomException ex)
            {
                Program.log.Error("Nie można stworzyć klienta " + klient.Nazwa);
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Nie można stworzyć klienta " + klient.Nazwa);
                Program.log.Error(e.ToString());
                throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Nie można stworzyć klienta " + klient.Nazwa, e);
            }

            return returnvalue;
        }

        public override void pobierzCechy(XmlWriter writer)
        {
            // Always throws, so attribute export for this client happens only inside
            // pobierzProdukty.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Creates a product with the given name, symbol and sales VAT id and returns its new id.
        /// Every failure, including a CustomException, is rewrapped with the CREATING_PRODUCT_ERROR
        /// code.
        /// </summary>
        public int DodajTowar(string sku, string name ,int vat_id)
        {
            Towar produkt;
            int identyfikator;
            try
            {
                Program.log.Info("Tworzenie towaru o symbolu " + sku);
                produkt = sferaGT.TowaryManager.DodajTowar();
                produkt.Nazwa = name;
                produkt.Symbol = sku;
                produkt.SprzedazVatId = vat_id;
                Program.log.Info("Tworzenie towaru Nazwa: " + name);
                Program.log.Info("Tworzenie towaru Symbol: " + sku);
                Program.log.Info(string.Format("Tworzenie towaru SprzedazVatId: {0}", vat_id));
                produkt.Zapisz();
                identyfikator = Convert.ToInt32(produkt.Identyfikator);
                
                produkt.Zamknij();
                Program.log.Info(string.Format("Utworzono towar #{0}", identyfikator));
                return identyfikator;
            }
            catch(Exception e)
            {
                Program.log.Error($"Nie można stworzyć towaru o nazwie: {name}, SKU: {sku}", e);
                throw new CustomException(ResponseCodes.CREATING_PRODUCT_ERROR.ToString() + "|Nie można stworzyć towaru #" + name, e);
            }
        }

        /// <summary>
        /// Creates a product from an order line only when CreateProductsIfDontExist is 1. Otherwise
        /// it returns -1, which createZamowienie treats as a missing product. The VAT id is looked
        /// up from the line's rate before creation.
        /// </summary>
        public int DodajTowar(Linia documentLine)
        {
            int identyfikator;

            try
            {
                Program.log.Info("Tworzenie towaru o symbolu " + documentLine.Sku);

                // Only the exact value 1 enables creation. Any other number, including 2, disables
                // it.
                int createProductIfNotExist = ConfigManager.SubiektConfig.CreateProductsIfDontExist;
                if (createProductIfNotExist.Equals(1))
                {
                    int vatId = znajdzIDVat(documentLine.Vat);
                    identyfikator = DodajTowar(documentLine.Sku.ToString(), documentLine.Nazwa.ToString(), vatId);
                    return identyfikator;
                }
                else
                {
                    Program.log.Info("Automatyczne tworzenie produków w Subiekcie jest wyłączone! Produkt: " + documentLine.Nazwa);
                    return -1;
                }
            }
            catch(CustomException e)
            {
                Program.log.Error("Nie można stworzyć towaru o nazwie: " + documentLine.Nazwa);
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Nie można stworzyć towaru o nazwie: " + documentLine.Nazwa, e);
                throw new CustomException(ResponseCodes.CREATING_PRODUCT_ERROR.ToString() + "|Nie można stworzyć towaru #" + documentLine.Nazwa, e);
            } 
        }

        /// <summary>
        /// Creates the shared transport service and returns its id. The name and the symbol
        /// SkuTransport are fixed, and only the VAT rate argument affects the created service.
        /// nazwa is used only in error messages.
        /// </summary>
        public int dodajUsluge(string nazwa, string sku, int vat, decimal cenaNetto)
        {
            Towar usluga;
            try
            {
                Program.log.Error("Tworzenie usługi transportowej");
                usluga = sferaGT.TowaryManager.DodajUsluge();
                usluga.Nazwa = "Usługa Transportowa";
                usluga.Symbol = SkuTransport;
                usluga.SprzedazVatId = znajdzIDVat(vat);
                usluga.Zapisz();
                
                int id = Convert.ToInt32(usluga.Identyfikator);
                usluga.Zamknij();
                return id;
            }
            catch(CustomException cex)
            {
                Program.log.Error("Nie można stworzyć usługi #" + nazwa);
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Nie można stworzyć usługi #" + nazwa);
                Program.log.Error(e.ToString());
                throw new CustomException(ResponseCodes.CREATING_PRODUCT_ERROR.ToString() + "|Nie można stworzyć usługi #" + nazwa, e);
            }
        }
        
        /// <summary>
        /// Returns the id of the first VAT row whose rate equals stawka exactly, or -1 when none
        /// matches. Example: 23 finds the row stored with rate 23. Query errors become
        /// CustomException with SUBIEKT_DATABASE_ERROR.
        /// </summary>
        public int znajdzIDVat(int stawka)
        {
            ADODB.Recordset rs = new ADODB.Recordset();
            try
            {
                int VatId = -1;
                string query = "SELECT vat_Id, vat_Stawka FROM sl_StawkaVAT WHERE vat_Stawka=" + Convert.ToString(stawka);
                rs.Open(query, this.sferaGT.Baza.Polaczenie);
                if (!rs.EOF)
                    VatId = Convert.ToInt32(rs.Fields[0].Value);
                rs.Close();
                if (VatId != -1)
                    return VatId;
                Program.log.Error("Nie znaleziono VAT o podanej stawce");
                return -1;
            } catch (CustomException bd)
            {
                Program.log.Error("Błąd bazy danych Subiekt przy znajdywaniu stawki VAT");
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Błąd bazy danych Subiekt przy znajdywaniu stawki VAT");
                Program.log.Error(e.ToString());
                throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Błąd bazy danych Subiekt przy znajdywaniu stawki VAT", e);
            }
        }

        /// <summary>
        /// Matches a warehouse by name, ignoring spaces and letter case. Example: "Magazyn Glowny"
        /// matches "MAGAZYN GLOWNY" and "MagazynGlowny". All rows are scanned, so the last match
        /// wins, and -1 means no warehouse matched.
        /// </summary>
        public int znajdzIDMagazynu(string name)
        {
            ADODB.Recordset rs = new ADODB.Recordset();
            try
            {
                int magazynId = -1;
                string szukanaNazwa = name.Replace(" ", "").ToLower();
                string query = "SELECT mag_Id, mag_Nazwa, mag_Symbol, mag_Glowny FROM sl_Magazyn";
                rs.Open(query, this.sferaGT.Baza.Polaczenie);
                while (!rs.EOF)
                {
                    string nazwa = Convert.ToString(rs.Fields[1].Value).Replace(" ", "").ToLower();
                    if (szukanaNazwa.Equals(nazwa))
                        magazynId = Convert.ToInt32(rs.Fields[0].Value);
                    rs.MoveNext();
                }
                rs.Close();
                if (magazynId != -1)
                    return magazynId;
                Program.log.Error("Nie znaleziono magazynu o podanej nazwie");
                return -1;
            }
            catch(CustomException bd)
            {
                Program.log.Error("Błąd bazy danych Subiekt przy znajdywaniu magazynu " + name);
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Błąd bazy danych Subiekt przy znajdywaniu magazynu " + name);
                Program.log.Error(e.ToString());
                throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Błąd bazy danych Subiekt przy znajdywaniu magazynu " + name, e);
            }
        }

        /// <summary>
        /// Returns true only when a document with this id exists and is of type 10 or 12. A query
        /// error is logged and yields false. The finally block closes the recordset after the
        /// return value has been computed.
        /// </summary>
        public bool CzyDokumentMagazynowyIstnieje(int subiektDokumentId)
        {
            int ret_dok_Id = -1;
            ADODB.Recordset rs = new ADODB.Recordset();
            try
            {
                string query = $"SELECT dok_Id FROM dok__Dokument WHERE dok_Id = {subiektDokumentId.ToString()} and (dok_Typ = 10 or dok_Typ = 12)";
                rs.Open(query, this.sferaGT.Baza.Polaczenie);
                if (!rs.EOF)
                    ret_dok_Id = Convert.ToInt32(rs.Fields[0].Value);
                return ret_dok_Id > 0;

            }
            catch (Exception e)
            {
                Program.log.Error($"Błąd w metodzie CzyDokumentMagazynowyIstnieje dla dok_Id: {subiektDokumentId}", e);
            } 
            finally
            {
                if (rs != null && rs.State == (int)ObjectStateEnum.adStateOpen)
                {
                    rs.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up a product by its upper-cased symbol and returns its tw_Id, or -1. Single quotes
        /// are doubled for the SQL literal, so O'NEIL is sent as 'O''NEIL'.
        /// </summary>
        public int znajdzIDTowaru(string sku)
        {
            sku = sku.ToUpper();
            ADODB.Recordset rs = new ADODB.Recordset();
            try
            {
                int val = -1;
                string query = "SELECT tw_Id,tw_Symbol FROM tw__Towar WHERE tw_Symbol= '" + sku.Replace("'", "''") + "'";
                rs.Open(query, this.sferaGT.Baza.Polaczenie);
                if (!rs.EOF)
                    val = Convert.ToInt32(rs.Fields[0].Value);
                rs.Close();
                if (val != -1)
                    return val;
                Program.log.Error("Nie znaleziono towaru o podanym SKU:" + sku);
                return -1;
            }
            catch (CustomException bd)
            {
                Program.log.Error("Błąd bazy danych Subiekt przy znajdywaniu towaru o numerze sku:" + sku);
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Błąd bazy danych Subiekt przy znajdywaniu towaru o numerze sku: " + sku);
                Program.log.Error(e.ToString());
                throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Błąd bazy danych Subiekt przy znajdywaniu towaru o numerze sku:" + sku, e);
            }
        }

        /// <summary>
        /// Finds a customer by NIP after removing '-' and ' ' from both the stored and the given
        /// value. Example: 123-456-78-90 matches 1234567890. The newest address row is taken first,
        /// and its adr_IdObiektu is returned, which createZamowienie uses as the KontrahentId. An
        /// empty NIP returns -1 without a query. The firma parameter does not affect the lookup.
        /// </summary>
        public int znajdzKlienta(string nip, bool firma)
        {

            ADODB.Recordset rs = new ADODB.Recordset();
            try
            {
                if (nip.Equals(""))
                {
                    Program.log.Error("NIP jest pusty");
                    return -1;
                }
                int val = -1;
                string query = "SELECT adr_IdObiektu, adr_NIP FROM adr__Ewid WHERE REPLACE(REPLACE(adr_NIP,'-',''),' ','') =REPLACE(REPLACE('" + nip.Replace("'", "''") + "','-',''),' ','')  order by adr_Id desc";
                rs.Open(query, this.sferaGT.Baza.Polaczenie);
                if (!rs.EOF)
                    val = Convert.ToInt32(rs.Fields[0].Value);
                rs.Close();
                if (val != -1)
                    return val;
                Program.log.Info("Nie znaleziono Klienta o podanym NIP: " + nip);
                return -1;
            }
            catch(CustomException bd)
            {
                Program.log.Error("Błąd bazy danych Subiekt przy znajdywaniu klienta " + nip);
                throw;
            }
            catch (Exception e)
            {
                Program.log.Error("Błąd bazy danych Subiekt przy znajdywaniu klienta " + nip);
                Program.log.Error(e.ToString());
                throw new CustomException(ResponseCodes.SUBIEKT_DATABASE_ERROR.ToString() + "|Błąd bazy danych Subiekt przy znajdywaniu klienta " + nip, e);
            }
        }

        /// <summary>
        /// True from a successful start until closeConnectionSfera clears the session.
        /// </summary>
        public override bool hasInstance()
        {
            return sferaGT != null;
        }
    }
}
