// Stand-in for Subiekt GT and its Sfera COM API (InsERT), a host program that is not rebuilt here:
// only the members that SubiektGTClient calls, reading and writing the Subiekt tables of a MariaDB
// database (stubs/subiekt.sql), so that what the Sfera objects save is what the project's SQL finds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MySqlConnector;

namespace InsERT
{
    public enum AutentykacjaEnum
    {
        gtaAutentykacjaWindows = 0,
        gtaAutentykacjaMieszana = 1
    }

    public enum TypPlikuEnum
    {
        gtaTypPlikuPDF = 1
    }

    public class GT
    {
        public AutentykacjaEnum Autentykacja { get; set; }
        public string Serwer { get; set; }
        public string Baza { get; set; }
        public string Uzytkownik { get; set; }
        public string UzytkownikHaslo { get; set; }
        public string Operator { get; set; }
        public string OperatorHaslo { get; set; }

        /// <summary>
        /// Logs in to the database; a refused login throws.
        /// </summary>
        public Subiekt Uruchom(int dopasuj, int tryb)
        {
            // Only the server, database, user and password are used. Autentykacja, Operator,
            // OperatorHaslo and both arguments are ignored, so no operator logs in, whereas
            // Subiekt GT's Uruchom starts the program and logs the operator in with those values.
            var db = new MySqlConnection(new MySqlConnectionStringBuilder { Server = Serwer, Database = Baza, UserID = Uzytkownik, Password = UzytkownikHaslo }.ConnectionString);
            db.Open();
            return new Subiekt(db);
        }
    }

    public class Okno
    {
        /// <summary>
        /// Setting this changes nothing in this stub; in Subiekt GT it shows or hides the program's
        /// window.
        /// </summary>
        public bool Widoczne { get; set; } = true;
    }

    public class Baza
    {
        public ADODB.Connection Polaczenie { get; internal set; }
    }

    public class Subiekt
    {
        internal readonly MySqlConnection db;

        internal Subiekt(MySqlConnection db)
        {
            this.db = db;
            Baza = new Baza { Polaczenie = new ADODB.Connection(db) };
            TowaryManager = new TowaryManager(this);
            KontrahenciManager = new KontrahenciManager(this);
            SuDokumentyManager = new SuDokumentyManager(this);
        }

        public Okno Okno { get; } = new Okno();
        public Baza Baza { get; }
        public dynamic MagazynId { get; set; }
        public TowaryManager TowaryManager { get; }
        public KontrahenciManager KontrahenciManager { get; }
        public KontrahenciManager Kontrahenci => KontrahenciManager;
        public SuDokumentyManager SuDokumentyManager { get; }

        public void Zakoncz()
        {
            db.Close();
        }

        internal MySqlCommand command(string sql, object[] values)
        {
            var command = new MySqlCommand(sql, db);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        internal int insert(string sql, params object[] values)
        {
            using (var c = command(sql, values))
            {
                c.ExecuteNonQuery();
                return (int)c.LastInsertedId;
            }
        }

        internal void execute(string sql, params object[] values)
        {
            using (var c = command(sql, values))
                c.ExecuteNonQuery();
        }

        internal List<object[]> rows(string sql, params object[] values)
        {
            var result = new List<object[]>();
            using (var c = command(sql, values))
            using (var reader = c.ExecuteReader())
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    result.Add(row);
                }
            return result;
        }
    }

    public class TwCena
    {
        public string Nazwa { get; internal set; }
        public decimal Netto { get; internal set; }
        public decimal Brutto { get; internal set; }
        internal decimal Zakup;
        public decimal Zysk => Netto - Zakup;
        public decimal Narzut => Zakup > 0 ? Math.Round(Zysk * 100 / Zakup, 2) : 0;
        public decimal Marza => Netto > 0 ? Math.Round(Zysk * 100 / Netto, 2) : 0;
    }

    public class Towar
    {
        private readonly Subiekt subiekt;
        private readonly int rodzaj;

        internal Towar(Subiekt subiekt, int rodzaj)
        {
            this.subiekt = subiekt;
            this.rodzaj = rodzaj;
        }

        public string Nazwa { get; set; }
        public string Symbol { get; set; }
        public dynamic SprzedazVatId { get; set; }
        public object Identyfikator { get; internal set; }
        public List<TwCena> Ceny { get; } = new List<TwCena>();

        public void Zapisz()
        {
            Identyfikator = subiekt.insert("INSERT INTO tw__Towar (tw_Nazwa, tw_Symbol, tw_Rodzaj, tw_IdVatSp) VALUES (@p0, @p1, @p2, @p3)", Nazwa, Symbol, rodzaj, (object)SprzedazVatId);
        }

        /// <summary>
        /// Empty here, as in Kontrahent and SuDokument, while in Sfera Zamknij closes the object.
        /// </summary>
        public void Zamknij()
        {
        }
    }

    public class TowaryManager
    {
        private readonly Subiekt subiekt;

        internal TowaryManager(Subiekt subiekt)
        {
            this.subiekt = subiekt;
        }

        public void OtworzKolekcje()
        {
        }

        public Towar DodajTowar() => new Towar(subiekt, 1);

        public Towar DodajUsluge() => new Towar(subiekt, 2);

        public Towar WczytajTowar(object id)
        {
            var row = subiekt.rows("SELECT tw_Id, tw_Nazwa, tw_Symbol, tw_Rodzaj, tw_IdVatSp FROM tw__Towar WHERE tw_Id = @p0", id).Single();
            var towar = new Towar(subiekt, Convert.ToInt32(row[3])) { Identyfikator = row[0], Nazwa = (string)row[1], Symbol = (string)row[2], SprzedazVatId = row[4] };
            foreach (var cena in subiekt.rows("SELECT tc_Nazwa, tc_CenaNetto, tc_CenaBrutto, tc_CenaZakupu FROM tw_Cena WHERE tc_IdTowar = @p0 ORDER BY tc_Id", id))
                towar.Ceny.Add(new TwCena { Nazwa = (string)cena[0], Netto = (decimal)cena[1], Brutto = (decimal)cena[2], Zakup = (decimal)cena[3] });
            return towar;
        }
    }

    public class Kontrahent
    {
        private readonly Subiekt subiekt;

        internal Kontrahent(Subiekt subiekt)
        {
            this.subiekt = subiekt;
        }

        public object Identyfikator { get; internal set; }
        public string Symbol { get; set; }
        public string Nazwa { get; set; }
        public string NazwaPelna { get; set; }
        public string NIP { get; set; }
        public bool Osoba { get; set; }
        public string Email { get; set; }
        public string Ulica { get; set; }
        public string NrDomu { get; set; }
        public string Miejscowosc { get; set; }
        public string KodPocztowy { get; set; }

        public void Zapisz()
        {
            int id = subiekt.insert("INSERT INTO kh__Kontrahent (kh_Symbol, kh_Osoba, kh_EMail) VALUES (@p0, @p1, @p2)", Symbol, Osoba ? 1 : 0, Email);
            subiekt.execute("INSERT INTO adr__Ewid (adr_IdObiektu, adr_Nazwa, adr_NazwaPelna, adr_NIP, adr_Ulica, adr_NrDomu, adr_Miejscowosc, adr_Kod) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                id, Nazwa, NazwaPelna, NIP, Ulica, NrDomu, Miejscowosc, KodPocztowy);
            Identyfikator = id;
        }

        public void Zamknij()
        {
        }
    }

    public class KontrahenciManager
    {
        private readonly Subiekt subiekt;

        internal KontrahenciManager(Subiekt subiekt)
        {
            this.subiekt = subiekt;
        }

        public void OtworzKolekcje()
        {
        }

        public Kontrahent DodajKontrahenta() => new Kontrahent(subiekt);

        public bool Istnieje(object id) => subiekt.rows("SELECT kh_Id FROM kh__Kontrahent WHERE kh_Id = @p0", id).Count > 0;

        public Kontrahent Wczytaj(object id)
        {
            var row = subiekt.rows("SELECT kh_Id, kh_Symbol, adr_Nazwa, adr_NIP FROM kh__Kontrahent LEFT JOIN adr__Ewid ON adr_IdObiektu = kh_Id WHERE kh_Id = @p0", id).First();
            return new Kontrahent(subiekt) { Identyfikator = row[0], Symbol = row[1] as string, Nazwa = row[2] as string, NIP = row[3] as string };
        }
    }

    public class SuPozycja
    {
        private readonly Subiekt subiekt;

        internal SuPozycja(Subiekt subiekt)
        {
            this.subiekt = subiekt;
        }

        public int Id { get; internal set; }
        internal int TowarId;
        public string TowarSymbol { get; internal set; }
        internal string TowarNazwa;
        public dynamic IloscJm { get; set; }
        public dynamic VatId { get; set; }
        public dynamic CenaNettoPrzedRabatem { get; set; }
        public dynamic CenaBruttoPrzedRabatem { get; set; }
        public dynamic KodDostawy { get; set; }

        private decimal stawka => Convert.ToDecimal(subiekt.rows("SELECT vat_Stawka FROM sl_StawkaVAT WHERE vat_Id = @p0", (object)VatId).Select(r => r[0]).FirstOrDefault() ?? 0m) / 100;

        internal decimal Netto => CenaNettoPrzedRabatem != null ? Convert.ToDecimal(CenaNettoPrzedRabatem) : Math.Round(Convert.ToDecimal(CenaBruttoPrzedRabatem ?? 0m) / (1 + stawka), 2);

        internal decimal Brutto => CenaBruttoPrzedRabatem != null ? Convert.ToDecimal(CenaBruttoPrzedRabatem) : Math.Round(Netto * (1 + stawka), 2);

        internal decimal Wartosc => Math.Round(Brutto * Convert.ToDecimal(IloscJm ?? 0m), 2);
    }

    public class SuPozycje : IEnumerable
    {
        private readonly Subiekt subiekt;
        internal readonly List<SuPozycja> lista = new List<SuPozycja>();

        internal SuPozycje(Subiekt subiekt)
        {
            this.subiekt = subiekt;
        }

        public SuPozycja Dodaj(object towarId)
        {
            var towar = subiekt.rows("SELECT tw_Symbol, tw_Nazwa FROM tw__Towar WHERE tw_Id = @p0", towarId).Single();
            var pozycja = new SuPozycja(subiekt) { TowarId = Convert.ToInt32(towarId), TowarSymbol = (string)towar[0], TowarNazwa = (string)towar[1] };
            lista.Add(pozycja);
            return pozycja;
        }

        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public class SuDokument
    {
        private readonly Subiekt subiekt;

        internal SuDokument(Subiekt subiekt, int typ)
        {
            this.subiekt = subiekt;
            Typ = typ;
            Pozycje = new SuPozycje(subiekt);
        }

        public int Typ { get; }
        public object Identyfikator { get; internal set; }
        public string NumerPelny { get; internal set; }
        public int DoDokumentuId { get; internal set; }
        internal object MagazynId;
        public dynamic KontrahentId { get; set; }
        public string WalutaSymbol { get; set; }
        public string Tytul { get; set; }
        public string Podtytul { get; set; }
        public string Uwagi { get; set; }
        public string Wystawil { get; set; }
        public dynamic Rezerwacja { get; set; }
        public dynamic PlatnoscPrzelewKwota { get; set; }
        public dynamic PlatnoscKartaKwota { get; set; }
        public dynamic PlatnoscGotowkaKwota { get; set; }
        public dynamic PlatnoscKartaId { get; set; }
        public SuPozycje Pozycje { get; }

        /// <summary>
        /// The gross total of the positions.
        /// </summary>
        public decimal KwotaDoZaplaty => Pozycje.lista.Sum(p => p.Wartosc);

        /// <summary>
        /// A new document is stored with the next number of its type; a loaded one writes its changed and added positions.
        /// </summary>
        public void Zapisz()
        {
            object[] naglowek = { (object)KontrahentId, WalutaSymbol, Tytul, Podtytul, Uwagi, Wystawil, Rezerwacja == true ? 1 : 0, KwotaDoZaplaty, (object)PlatnoscPrzelewKwota, (object)PlatnoscKartaKwota, (object)PlatnoscGotowkaKwota, (object)PlatnoscKartaId };
            if (Identyfikator == null)
            {
                // The number is the count of stored documents of this type plus one, with a fixed
                // ZK prefix and the current year, not the numbering scheme configured in Subiekt
                // GT.
                int numer = Convert.ToInt32(subiekt.rows("SELECT COUNT(*) FROM dok__Dokument WHERE dok_Typ = @p0", Typ)[0][0]) + 1;
                NumerPelny = "ZK " + numer + "/" + DateTime.Now.Year;
                Identyfikator = subiekt.insert("INSERT INTO dok__Dokument (dok_OdbiorcaId, dok_Waluta, dok_Tytul, dok_Podtytul, dok_Uwagi, dok_Wystawil, dok_Rezerwacja, dok_WartBrutto, dok_KwPrzelew, dok_KwKarta, dok_KwGotowka, dok_KartaId, dok_Typ, dok_NrPelny, dok_MagId, dok_DataWyst) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, NOW())", naglowek.Concat(new object[] { Typ, NumerPelny, MagazynId }).ToArray());
            }
            else
            {
                subiekt.execute("UPDATE dok__Dokument SET dok_OdbiorcaId = @p0, dok_Waluta = @p1, dok_Tytul = @p2, dok_Podtytul = @p3, dok_Uwagi = @p4, dok_Wystawil = @p5, dok_Rezerwacja = @p6, dok_WartBrutto = @p7, " +
                    "dok_KwPrzelew = @p8, dok_KwKarta = @p9, dok_KwGotowka = @p10, dok_KartaId = @p11 WHERE dok_Id = @p12", naglowek.Concat(new[] { Identyfikator }).ToArray());
            }
            foreach (var p in Pozycje.lista)
            {
                if (p.Id == 0)
                    p.Id = subiekt.insert("INSERT INTO dok_Pozycja (ob_DokHanId, ob_DokMagId, ob_TowId, ob_Ilosc, ob_IloscMag, ob_VatId, ob_CenaNetto, ob_CenaBrutto, ob_Wartosc, ob_NumerSeryjny) VALUES (@p0, @p0, @p1, @p2, @p2, @p3, @p4, @p5, @p6, @p7)",
                        Identyfikator, p.TowarId, (object)p.IloscJm, (object)p.VatId, p.Netto, p.Brutto, p.Wartosc, (object)p.KodDostawy);
                else
                    subiekt.execute("UPDATE dok_Pozycja SET ob_Ilosc = @p1, ob_IloscMag = @p1, ob_Wartosc = @p2, ob_NumerSeryjny = @p3 WHERE ob_Id = @p0", p.Id, (object)p.IloscJm, p.Wartosc, (object)p.KodDostawy);
            }
        }

        public void Zamknij()
        {
        }

        /// <summary>
        /// Writes a one-page PDF with the document's number, its positions and its total.
        /// </summary>
        public void DrukujDoPlikuM(string sciezka, TypPlikuEnum typ)
        {
            // Writes a bare text PDF built by hand, whatever the type argument, while Subiekt GT
            // prints the document with its print template.
            var linie = new List<string> { NumerPelny, "" };
            linie.AddRange(Pozycje.lista.Select(p => $"{p.TowarSymbol}  {p.TowarNazwa}  {p.IloscJm} x {p.Brutto:0.00} = {p.Wartosc:0.00}"));
            linie.Add("Razem brutto: " + KwotaDoZaplaty.ToString("0.00"));
            string tekst = "BT /F1 11 Tf 50 800 Td 14 TL" + string.Concat(linie.Select(l => " (" + new string(l.Select(c => c < 128 ? c : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '")) + " ET";
            string[] obiekty = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + tekst.Length + " >>\nstream\n" + tekst + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var xref = new StringBuilder("xref\n0 " + (obiekty.Length + 1) + "\n0000000000 65535 f \n");
            for (int i = 0; i < obiekty.Length; i++)
            {
                xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
                pdf.Append(i + 1 + " 0 obj\n" + obiekty[i] + "\nendobj\n");
            }
            int start = pdf.Length;
            pdf.Append(xref).Append("trailer\n<< /Size " + (obiekty.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + start + "\n%%EOF\n");
            File.WriteAllText(sciezka, pdf.ToString(), Encoding.ASCII);
        }
    }

    public class SuDokumentyManager
    {
        private readonly Subiekt subiekt;

        internal SuDokumentyManager(Subiekt subiekt)
        {
            this.subiekt = subiekt;
        }

        public SuDokument DodajZK() => new SuDokument(subiekt, 16) { MagazynId = subiekt.MagazynId };

        public SuDokument Wczytaj(int id) => WczytajDokument(id);

        /// <summary>
        /// Null when no document has that id.
        /// </summary>
        public SuDokument WczytajDokument(int id)
        {
            var row = subiekt.rows("SELECT dok_Typ, dok_NrPelny, dok_DoDokId, dok_MagId, dok_OdbiorcaId, dok_Waluta, dok_Tytul, dok_Podtytul, dok_Uwagi, dok_Wystawil, dok_Rezerwacja, dok_KwPrzelew, dok_KwKarta, dok_KwGotowka, dok_KartaId FROM dok__Dokument WHERE dok_Id = @p0", id).FirstOrDefault();
            if (row == null)
                return null;
            row = row.Select(v => v is DBNull ? null : v).ToArray();
            var dokument = new SuDokument(subiekt, Convert.ToInt32(row[0]))
            {
                Identyfikator = id, NumerPelny = (string)row[1], DoDokumentuId = Convert.ToInt32(row[2] ?? 0), MagazynId = row[3], KontrahentId = row[4], WalutaSymbol = (string)row[5], Tytul = (string)row[6],
                Podtytul = (string)row[7], Uwagi = (string)row[8], Wystawil = (string)row[9], Rezerwacja = Convert.ToInt32(row[10] ?? 0) == 1, PlatnoscPrzelewKwota = row[11], PlatnoscKartaKwota = row[12], PlatnoscGotowkaKwota = row[13], PlatnoscKartaId = row[14]
            };
            foreach (var p in subiekt.rows("SELECT ob_Id, ob_TowId, tw_Symbol, tw_Nazwa, ob_Ilosc, ob_VatId, ob_CenaNetto, ob_CenaBrutto, ob_NumerSeryjny FROM dok_Pozycja JOIN tw__Towar ON tw_Id = ob_TowId WHERE ob_DokHanId = @p0 OR ob_DokMagId = @p0 ORDER BY ob_Id", id))
                dokument.Pozycje.lista.Add(new SuPozycja(subiekt) { Id = Convert.ToInt32(p[0]), TowarId = Convert.ToInt32(p[1]), TowarSymbol = (string)p[2], TowarNazwa = (string)p[3], IloscJm = p[4], VatId = p[5], CenaNettoPrzedRabatem = p[6], CenaBruttoPrzedRabatem = p[7], KodDostawy = p[8] });
            return dokument;
        }
    }
}
