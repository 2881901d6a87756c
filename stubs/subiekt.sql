-- Stand-in database of Subiekt GT (MariaDB): the tables and columns that the project's SQL and the
-- Sfera stand-in (InsERT.cs) use, with a small seed. Loading it again starts from the seed.
DROP TABLE IF EXISTS sl_Magazyn, sl_StawkaVAT, sl_GrupaTw, tw__Towar, tw_Cena, tw_Stan, sl_CechaTw, tw_CechaTw,
    sl_WlasciwCechTw, sl_WlasciwoscCecha, kh__Kontrahent, adr__Ewid, dok__Dokument, dok_Pozycja;

CREATE TABLE sl_Magazyn (mag_Id INT AUTO_INCREMENT PRIMARY KEY, mag_Symbol VARCHAR(3) NOT NULL, mag_Nazwa VARCHAR(50) NOT NULL, mag_Glowny INT NOT NULL DEFAULT 0);
CREATE TABLE sl_StawkaVAT (vat_Id INT AUTO_INCREMENT PRIMARY KEY, vat_Nazwa VARCHAR(20) NOT NULL, vat_Stawka DECIMAL(10,4) NOT NULL);
CREATE TABLE sl_GrupaTw (grt_Id INT AUTO_INCREMENT PRIMARY KEY, grt_Nazwa VARCHAR(50) NOT NULL);
CREATE TABLE tw__Towar (tw_Id INT AUTO_INCREMENT PRIMARY KEY, tw_Rodzaj INT NOT NULL DEFAULT 1, tw_Symbol VARCHAR(20) NOT NULL, tw_Nazwa VARCHAR(50) NOT NULL,
    tw_Opis VARCHAR(255), tw_PKWiU VARCHAR(20), tw_IdVatSp INT, tw_PodstKodKresk VARCHAR(20), tw_JednMiaryZak VARCHAR(10) DEFAULT 'szt.', tw_Charakter TEXT,
    tw_DostSymbol VARCHAR(20), tw_IdGrupa INT, tw_Uwagi VARCHAR(255), tw_SklepInternet INT NOT NULL DEFAULT 0, tw_SerwisAukcyjny INT NOT NULL DEFAULT 0,
    tw_SprzedazMobilna INT NOT NULL DEFAULT 0);
CREATE TABLE tw_Cena (tc_Id INT AUTO_INCREMENT PRIMARY KEY, tc_IdTowar INT NOT NULL, tc_Nazwa VARCHAR(20) NOT NULL, tc_CenaNetto DECIMAL(19,4) NOT NULL,
    tc_CenaBrutto DECIMAL(19,4) NOT NULL, tc_CenaZakupu DECIMAL(19,4) NOT NULL DEFAULT 0);
CREATE TABLE tw_Stan (st_TowId INT NOT NULL, st_MagId INT NOT NULL, st_Stan DECIMAL(19,4) NOT NULL DEFAULT 0, st_StanRez DECIMAL(19,4) NOT NULL DEFAULT 0, PRIMARY KEY (st_TowId, st_MagId));
CREATE TABLE sl_CechaTw (ctw_Id INT AUTO_INCREMENT PRIMARY KEY, ctw_Nazwa VARCHAR(50) NOT NULL);
CREATE TABLE tw_CechaTw (cht_Id INT AUTO_INCREMENT PRIMARY KEY, cht_IdTowar INT NOT NULL, cht_IdCecha INT NOT NULL);
CREATE TABLE sl_WlasciwCechTw (wct_Id INT AUTO_INCREMENT PRIMARY KEY, wct_Nazwa VARCHAR(50) NOT NULL);
CREATE TABLE sl_WlasciwoscCecha (wch_Id INT AUTO_INCREMENT PRIMARY KEY, wch_IdWlasciwosc INT NOT NULL, wch_IdCecha INT NOT NULL);
CREATE TABLE kh__Kontrahent (kh_Id INT AUTO_INCREMENT PRIMARY KEY, kh_Symbol VARCHAR(20) NOT NULL, kh_Osoba INT NOT NULL DEFAULT 0, kh_EMail VARCHAR(255));
CREATE TABLE adr__Ewid (adr_Id INT AUTO_INCREMENT PRIMARY KEY, adr_IdObiektu INT NOT NULL, adr_Nazwa VARCHAR(255), adr_NazwaPelna VARCHAR(255), adr_NIP VARCHAR(20),
    adr_Ulica VARCHAR(60), adr_NrDomu VARCHAR(10), adr_Miejscowosc VARCHAR(40), adr_Kod VARCHAR(8));
CREATE TABLE dok__Dokument (dok_Id INT AUTO_INCREMENT PRIMARY KEY, dok_Typ INT NOT NULL, dok_NrPelny VARCHAR(30) NOT NULL, dok_DoDokId INT, dok_MagId INT,
    dok_OdbiorcaId INT, dok_Waluta VARCHAR(3), dok_Tytul VARCHAR(50), dok_Podtytul VARCHAR(50), dok_Uwagi VARCHAR(500), dok_Wystawil VARCHAR(40),
    dok_Rezerwacja INT NOT NULL DEFAULT 0, dok_WartBrutto DECIMAL(19,4) NOT NULL DEFAULT 0, dok_KwPrzelew DECIMAL(19,4), dok_KwKarta DECIMAL(19,4),
    dok_KwGotowka DECIMAL(19,4), dok_KartaId INT, dok_DataWyst DATETIME);
CREATE TABLE dok_Pozycja (ob_Id INT AUTO_INCREMENT PRIMARY KEY, ob_DokHanId INT, ob_DokMagId INT, ob_TowId INT NOT NULL, ob_Ilosc DECIMAL(19,4) NOT NULL,
    ob_IloscMag DECIMAL(19,4) NOT NULL, ob_VatId INT, ob_CenaNetto DECIMAL(19,4) NOT NULL DEFAULT 0, ob_CenaBrutto DECIMAL(19,4) NOT NULL DEFAULT 0,
    ob_Wartosc DECIMAL(19,4) NOT NULL DEFAULT 0, ob_NumerSeryjny VARCHAR(40));

INSERT INTO sl_Magazyn (mag_Symbol, mag_Nazwa, mag_Glowny) VALUES ('MAG', 'Magazyn główny', 1), ('SKL', 'Sklep', 0);
INSERT INTO sl_StawkaVAT (vat_Nazwa, vat_Stawka) VALUES ('23%', 23), ('8%', 8), ('5%', 5), ('0%', 0);
INSERT INTO sl_GrupaTw (grt_Nazwa) VALUES ('Felgi'), ('Opony');
INSERT INTO tw__Towar (tw_Symbol, tw_Nazwa, tw_IdVatSp, tw_PodstKodKresk, tw_IdGrupa, tw_Opis, tw_SklepInternet) VALUES
    ('FEL-001', 'Felga aluminiowa 17"', 1, '5901234123457', 1, 'Felga 7Jx17 ET40', 1),
    ('FEL-002', 'Felga stalowa 15"', 1, '5901234123464', 1, 'Felga 6Jx15 ET45', 1),
    ('OPO-001', 'Opona zimowa 205/55 R16', 1, '5901234123471', 2, 'Opona zimowa', 0);
INSERT INTO tw_Cena (tc_IdTowar, tc_Nazwa, tc_CenaNetto, tc_CenaBrutto, tc_CenaZakupu) VALUES
    (1, 'Detaliczna', 400, 492, 300), (1, 'Hurtowa', 350, 430.5, 300), (2, 'Detaliczna', 150, 184.5, 100), (3, 'Detaliczna', 250, 307.5, 200);
INSERT INTO tw_Stan (st_TowId, st_MagId, st_Stan, st_StanRez) VALUES (1, 1, 12, 2), (2, 1, 40, 0), (3, 1, 8, 1), (1, 2, 4, 0);
INSERT INTO sl_CechaTw (ctw_Nazwa) VALUES ('17 cali'), ('15 cali'), ('Aluminium'), ('Stal');
INSERT INTO tw_CechaTw (cht_IdTowar, cht_IdCecha) VALUES (1, 1), (1, 3), (2, 2), (2, 4);
INSERT INTO sl_WlasciwCechTw (wct_Nazwa) VALUES ('Rozmiar'), ('Materiał');
INSERT INTO sl_WlasciwoscCecha (wch_IdWlasciwosc, wch_IdCecha) VALUES (1, 1), (1, 2), (2, 3), (2, 4);
INSERT INTO kh__Kontrahent (kh_Symbol) VALUES ('FELGOPOL');
INSERT INTO adr__Ewid (adr_IdObiektu, adr_Nazwa, adr_NIP, adr_Ulica, adr_NrDomu, adr_Miejscowosc, adr_Kod) VALUES (1, 'Felgopol Sp. z o.o.', '525-000-11-22', 'Leśna', '4', 'Poznań', '60-001');
-- a PZ (type 10) and a PW (type 12) that the document sync corrects from the REST API's PZ/PW
INSERT INTO dok__Dokument (dok_Typ, dok_NrPelny, dok_MagId, dok_OdbiorcaId, dok_Uwagi) VALUES (10, 'PZ 1/2026', 1, 1, ''), (12, 'PW 1/2026', 1, NULL, '');
INSERT INTO dok_Pozycja (ob_DokHanId, ob_DokMagId, ob_TowId, ob_Ilosc, ob_IloscMag, ob_VatId, ob_CenaNetto, ob_CenaBrutto) VALUES
    (1, 1, 1, 5, 5, 1, 300, 369), (1, 1, 2, 10, 10, 1, 100, 123), (2, 2, 3, 2, 2, 1, 200, 246);
-- an FA (type 2) and the WZ (type 11) issued from it for the warehouse system, named by the REST API's WZ
INSERT INTO dok__Dokument (dok_Typ, dok_NrPelny, dok_DoDokId, dok_MagId, dok_OdbiorcaId, dok_Uwagi) VALUES (2, 'FS 1/2026', NULL, 1, 1, ''), (11, 'WZ 1/2026', 3, 1, 1, 'Wydanie WMS');
INSERT INTO dok_Pozycja (ob_DokHanId, ob_DokMagId, ob_TowId, ob_Ilosc, ob_IloscMag, ob_VatId, ob_CenaNetto, ob_CenaBrutto, ob_Wartosc) VALUES
    (3, 3, 2, 4, 4, 1, 150, 184.5, 738), (4, 4, 2, 4, 4, 1, 150, 184.5, 738);
