/*
 * Keeps the state of the sync between SyroRex and Subiekt in a SQLite file. init must run first:
 * it opens the connection held in dbConnection and creates the four tables, and every other method
 * uses that connection. An order moves through its columns step by step: first a Subiekt order id
 * is stored, then FA or PA ids, then a WZ id, then the generated and uploaded PDF flags. Each find
 * method returns the rows waiting for the next step. All SQL goes through command, which binds
 * values by position.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyroRex
{
    /// <summary>
    /// Lokalna baza SQLite obok programu: zamówienia SyroRex z dokumentami Subiekta utworzonymi do
    /// nich i stanem ich PDF, klienci, pary klucz/wartość oraz dokumenty pobrane z REST API.
    /// </summary>
    public class DataBaseSqlLite
    {
        /// <summary>
        /// Null until init succeeds; every query method uses it, so calling them before init or
        /// after a failed init fails.
        /// </summary>
        public SQLiteConnection dbConnection;

        /// <summary>
        /// Callers pass only the text that follows where. orders reads the five columns back by
        /// position 0 to 4, so their order here must match that reader code.
        /// </summary>
        private const string ZAMOWIENIE = "select syrorexID, subiektID, subiektFA_ID, subiektPA_ID, subiektWZ_ID from Zamowienia where ";

        public bool init()
        {
            try
            {
                // The file lies in the folder of the running assembly, not in the working
                // directory. Opening creates it when it is absent.
                string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "syrorex.sqlite");
                dbConnection = new SQLiteConnection("Data Source=" + path);
                dbConnection.Open();
                // Each table is created only when absent, so init can run again on an existing
                // file, but columns added here would not reach tables that already exist. Every
                // Subiekt id column defaults to 0, which the find methods read as not created yet.
                execute(@"create table if not exists Zamowienia (syrorexID integer primary key, subiektID integer not null,
                        subiektFA_ID integer not null default 0, subiektFA_NrPelny text, subiektPA_ID integer not null default 0, subiektPA_NrPelny text,
                        subiektWZ_ID integer not null default 0, subiektWZ_NrPelny text, pdf_FA_PA_generated integer not null default 0,
                        pdf_FA_PA_uploaded integer not null default 0, pdf_WZ_generated integer not null default 0, pdf_WZ_uploaded integer not null default 0);
                    create table if not exists Klienci (syrorexID integer primary key, subiektID integer not null);
                    create table if not exists KeyValue (key text primary key, value text);
                    create table if not exists DocumentsSyroRexCache (document_id integer primary key, doc_type text, erp_remote_id text, document_tags text,
                        lines_json text, subiektPA_ID integer not null default 0, subiektPA_NrPelny text, subiektPA_uploaded integer not null default 0,
                        subiektFA_ID integer not null default 0, subiektFA_NrPelny text, subiektFA_uploaded integer not null default 0);");
                return true;
            }
            catch (Exception e)
            {
                // Any exception while opening or creating the tables is logged and reported as
                // false rather than thrown.
                Program.log.Error("Nie można otworzyć bazy SQLite", e);
                return false;
            }
        }

        private SQLiteCommand command(string sql, object[] values)
        {
            var command = new SQLiteCommand(sql, dbConnection);
            // Values bind by position as @p0, @p1 and so on, so SQL passed in must name its
            // parameters that way; for example execute(sql, 5, 7) binds 5 to @p0 and 7 to @p1.
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        private int execute(string sql, params object[] values)
        {
            using (var c = command(sql, values))
                return c.ExecuteNonQuery();
        }

        private object scalar(string sql, params object[] values)
        {
            using (var c = command(sql, values))
                return c.ExecuteScalar();
        }

        private List<SQLLiteOrder> orders(string where, params object[] values)
        {
            var result = new List<SQLLiteOrder>();
            using (var c = command(ZAMOWIENIE + where, values))
            using (var reader = c.ExecuteReader())
                while (reader.Read())
                    result.Add(new SQLLiteOrder { masstrasdeID = reader.GetInt32(0), subiektID = reader.GetInt32(1), subiektFA_ID = reader.GetInt32(2), subiektPA_ID = reader.GetInt32(3), subiektWZ_ID = reader.GetInt32(4) });
            return result;
        }

        private JArray documents(string where, params object[] values)
        {
            var result = new JArray();
            using (var c = command("select * from DocumentsSyroRexCache where " + where, values))
            using (var reader = c.ExecuteReader())
                while (reader.Read())
                {
                    var document = new JObject();
                    for (int i = 0; i < reader.FieldCount; i++)
                        document[reader.GetName(i)] = reader.IsDBNull(i) ? JValue.CreateNull() : new JValue(reader.GetValue(i));
                    result.Add(document);
                }
            return result;
        }

        public bool existZamowienie(int syrorexId)
        {
            return Convert.ToInt32(scalar("select count(*) from Zamowienia where syrorexID = @p0", syrorexId)) > 0;
        }

        public void insertZamowienieToDatabase(int syrorexId, int subiektId)
        {
            // This is a plain insert, so a syrorexId that is already stored breaks the primary key
            // and throws; check existZamowienie first.
            execute("insert into Zamowienia (syrorexID, subiektID) values (@p0, @p1)", syrorexId, subiektId);
        }

        public List<int> getLast500ZamowieniaIds()
        {
            // The where text starts with 1, a condition that is always true, so the ordering and
            // the limit apply to all rows and the newest 500 SyroRex ids come first.
            return orders("1 order by syrorexID desc limit 500").ConvertAll(o => o.masstrasdeID);
        }

        public List<int> findSubiektZamowieniaBezDokumentu_FA_PA(int limit)
        {
            // Returns Subiekt order ids, not SyroRex ids, of the orders that have neither a FA nor
            // a PA yet.
            return orders("subiektFA_ID = 0 and subiektPA_ID = 0 limit @p0", limit).ConvertAll(o => o.subiektID);
        }

        public List<SQLLiteOrder> findSubiektDokSprzedazyBezDokumentu_WZ(int limit)
        {
            // Orders that have a FA or a PA but no WZ yet.
            return orders("(subiektFA_ID > 0 or subiektPA_ID > 0) and subiektWZ_ID = 0 limit @p0", limit);
        }

        public void setSubiektFaData(int subiektId, int faId, string numer)
        {
            // Matches by Subiekt order id: every row with that subiektID is updated, and no row is
            // updated when the id is unknown.
            execute("update Zamowienia set subiektFA_ID = @p1, subiektFA_NrPelny = @p2 where subiektID = @p0", subiektId, faId, numer);
        }

        public void setSubiektPaData(int subiektId, int paId, string numer)
        {
            execute("update Zamowienia set subiektPA_ID = @p1, subiektPA_NrPelny = @p2 where subiektID = @p0", subiektId, paId, numer);
        }

        public void setSubiektWzData(int subiektId, int wzId, string numer)
        {
            execute("update Zamowienia set subiektWZ_ID = @p1, subiektWZ_NrPelny = @p2 where subiektID = @p0", subiektId, wzId, numer);
        }

        public List<SQLLiteOrder> getSyroRexOrdersToGeneratePDF_FA_PA(int limit)
        {
            // This is the first PDF step for FA/PA. Once setPDF_generated_FA_PA sets the flag, the
            // order is returned by getSyroRexOrdersToUpload_PDF_FA_PA instead, which has no limit.
            return orders("(subiektFA_ID > 0 or subiektPA_ID > 0) and pdf_FA_PA_generated = 0 limit @p0", limit);
        }

        public List<SQLLiteOrder> getSyroRexOrdersToUpload_PDF_FA_PA()
        {
            return orders("pdf_FA_PA_generated = 1 and pdf_FA_PA_uploaded = 0");
        }

        public void setPDF_generated_FA_PA(SQLLiteOrder order)
        {
            execute("update Zamowienia set pdf_FA_PA_generated = 1 where syrorexID = @p0", order.masstrasdeID);
        }

        public void setPDF_Uploaded_FA_PA(SQLLiteOrder order)
        {
            execute("update Zamowienia set pdf_FA_PA_uploaded = 1 where syrorexID = @p0", order.masstrasdeID);
        }

        public List<SQLLiteOrder> getSyroRexOrdersToGeneratePDF_WZ(int limit)
        {
            // Same two-step flow as FA/PA, but only an existing WZ id is needed, whatever the FA
            // or PA state.
            return orders("subiektWZ_ID > 0 and pdf_WZ_generated = 0 limit @p0", limit);
        }

        public List<SQLLiteOrder> getSyroRexOrdersToUpload_WZ()
        {
            return orders("pdf_WZ_generated = 1 and pdf_WZ_uploaded = 0");
        }

        public void setPDF_generated_WZ(SQLLiteOrder order)
        {
            execute("update Zamowienia set pdf_WZ_generated = 1 where syrorexID = @p0", order.masstrasdeID);
        }

        public void setPDF_Uploaded_WZ(SQLLiteOrder order)
        {
            execute("update Zamowienia set pdf_WZ_uploaded = 1 where syrorexID = @p0", order.masstrasdeID);
        }

        public bool existKlient(int syrorexId)
        {
            return Convert.ToInt32(scalar("select count(*) from Klienci where syrorexID = @p0", syrorexId)) > 0;
        }

        public int getSubiektIdOfKlient(int syrorexId)
        {
            // An unknown client gives a null scalar, which Convert.ToInt32 turns into 0. A result
            // of 0 therefore cannot tell a missing client from a stored id of 0; existKlient tells
            // them apart.
            return Convert.ToInt32(scalar("select subiektID from Klienci where syrorexID = @p0", syrorexId));
        }

        public void insertKlientToDatabase(int syrorexId, int subiektId)
        {
            // insert or replace means that a second call for the same SyroRex client replaces its
            // Subiekt id.
            execute("insert or replace into Klienci (syrorexID, subiektID) values (@p0, @p1)", syrorexId, subiektId);
        }

        public void dropKlient(int syrorexId)
        {
            execute("delete from Klienci where syrorexID = @p0", syrorexId);
        }

        public void storeKeyValue(string key, string value)
        {
            // Overwrites the value of a key that already exists.
            execute("insert or replace into KeyValue (key, value) values (@p0, @p1)", key, value);
        }

        /// <summary>
        /// Null when the key was never stored.
        /// </summary>
        public string getKeyValueString(string key)
        {
            // A stored SQL NULL comes back as DBNull, which as string also turns into null.
            return scalar("select value from KeyValue where key = @p0", key) as string;
        }

        /// <summary>
        /// Documents are keyed by their document_id, so a document saved again keeps one row with
        /// the newer values, and the Subiekt ids recorded for it stay. A null array saves nothing.
        /// </summary>
        public void SaveOrUpdateDocumentsInDatabase(JArray dokumenty)
        {
            if (dokumenty == null)
                return;
            foreach (JToken dokument in dokumenty)
            {
                // The update list leaves out the Subiekt number and uploaded columns, so those
                // keep their values. Each statement commits on its own: a document without a
                // usable document_id makes the cast throw, and the documents before it stay saved.
                execute(@"insert into DocumentsSyroRexCache (document_id, doc_type, erp_remote_id, document_tags, lines_json) values (@p0, @p1, @p2, @p3, @p4)
                    on conflict(document_id) do update set doc_type = excluded.doc_type, erp_remote_id = excluded.erp_remote_id,
                    document_tags = excluded.document_tags, lines_json = excluded.lines_json",
                    (int)dokument["document_id"], (string)dokument["doc_type"], dokument["erp_remote_id"]?.ToString(),
                    dokument["document_tags"]?.ToString(Formatting.None), dokument["lines"]?.ToString(Formatting.None));
            }
        }

        public JArray GetLast100Documents(string docType)
        {
            // Returns at most 100 documents of the given type, newest document_id first.
            return documents("doc_type = @p0 order by document_id desc limit 100", docType);
        }

        public JArray getDocumentsToUpload_PDF_FA_PA_FOR_WZ()
        {
            // WZ documents in the cache that have a PA or FA id recorded while the matching
            // uploaded flag is still 0.
            return documents("doc_type = 'WZ' and ((subiektPA_ID > 0 and subiektPA_uploaded = 0) or (subiektFA_ID > 0 and subiektFA_uploaded = 0))");
        }

        public JArray findInDocumentCache_WZ_to_create_and_upload_fa_pa(int limit)
        {
            // coalesce makes a null erp_remote_id count as empty. Only WZ documents that have a
            // remote id and no PA or FA yet are returned, newest first.
            return documents("doc_type = 'WZ' and coalesce(erp_remote_id, '') <> '' and subiektPA_ID = 0 and subiektFA_ID = 0 order by document_id desc limit @p0", limit);
        }

        public void setSubiektPaDataInCache(int wzId, int paId, string numer)
        {
            // The cached WZ row is found by erp_remote_id compared as text. For example, wzId 1234
            // matches the row saved with erp_remote_id 1234 by SaveOrUpdateDocumentsInDatabase.
            // When no row matches, nothing changes.
            execute("update DocumentsSyroRexCache set subiektPA_ID = @p1, subiektPA_NrPelny = @p2 where doc_type = 'WZ' and erp_remote_id = @p0", wzId.ToString(), paId, numer);
        }

        public void setSubiektFaDataInCache(int wzId, int faId, string numer)
        {
            execute("update DocumentsSyroRexCache set subiektFA_ID = @p1, subiektFA_NrPelny = @p2 where doc_type = 'WZ' and erp_remote_id = @p0", wzId.ToString(), faId, numer);
        }
    }
}
