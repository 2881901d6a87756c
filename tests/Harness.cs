/*
 * Shared setup for the tests. It resets the Subiekt MySQL database, the SQLite cache, the media
 * folder and the SQL query list, writes a test ini and builds a TrayApp from it, storing
 * everything in Program's static fields. Subiekt and Cache run raw SQL on the two databases so
 * tests can add rows and read results, and Received reads what the stubs recorded under State.
 * WithOrdersInvoiced and WithPdfsGenerated build on Start to bring the data to later job stages.
 * All of this is shared static state and shared files, so the assembly attribute turns off
 * parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using MySqlConnector;
using SyroRex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Sets up what Main sets up (log, working folders, SQLite cache, ini, remote config, SyroRex
    /// client) against the stand-ins that stubs/start.sh runs, with the Subiekt database and the
    /// cache back at their start.
    /// </summary>
    static class Harness
    {
        /// <summary>
        /// Folder of the built program; Start makes it the working folder, and the ini, the cache
        /// file, the media folder and subiekt.sql are all taken from it.
        /// </summary>
        public static readonly string Dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        /// <summary>
        /// Folder where the stubs leave what they received; SYROREX_STUB_STATE overrides the
        /// default.
        /// </summary>
        public static readonly string State = Environment.GetEnvironmentVariable("SYROREX_STUB_STATE") ?? "/tmp/syrorex-stub";
        public const string Http = "http://127.0.0.1:8480";
        public const string Https = "https://dev-instance.example";
        public const string Key = "klucz-1001";
        public const string ApiKey = "api-klucz-1001";

        /// <summary>
        /// An ini with a single [Data] section; apiDomainSeller is the domain plus /api/, so the
        /// REST calls go to the same stub as the rest.
        /// </summary>
        public static string Ini(string domain, string key, string apiKey) =>
            $"[Data]\naccount_id=1001\nkey={key}\nmodule=subiektgt\nsmode=production\ndomain={domain}\nsa_login=sa\nsa_password=syrorex\napiKey={apiKey}\napiDomainSeller={domain}/api/\n";

        public static TrayApp Start(string domain = Http, string key = Key, string apiKey = ApiKey)
        {
            Program.log = LogManager.GetLogger(typeof(Program));
            Directory.SetCurrentDirectory(Dir);
            Directory.CreateDirectory("generated");
            Program.workingDirSQL = Dir + "\\sql\\";
            Program.workingDirMedia = Dir + "\\media\\";
            Directory.CreateDirectory(Path.Combine(Dir, "media"));
            // PDFs left by an earlier test are removed, so tests that list the media folder see
            // only their own files.
            foreach (var pdf in Directory.GetFiles(Path.Combine(Dir, "media")))
                File.Delete(pdf);
            // Queries added by an earlier test would otherwise run again in the stock export's
            // custom_sql section.
            Program.sql_queries.Clear();
            FreshCache();
            // Running subiekt.sql puts the Subiekt database back at its start state.
            Subiekt(File.ReadAllText(Path.Combine(Dir, "subiekt.sql")));
            Program.pathINI = Path.Combine(Dir, "test.ini");
            File.WriteAllText(Program.pathINI, Ini(domain, key, apiKey));
            var tray = new TrayApp();
            // Its finalizer would reach Mono's X11 driver while the runner shuts down, and crash it.
            GC.SuppressFinalize(tray.notifyIcon);
            tray.readIni();
            // The SyroRex client is created only when the remote configuration loads; with a
            // refused key the tray comes back without one.
            if (tray.readRemoteConfiguration())
                tray.CreateSyroRexClient();
            // The field is not public, so it is set by reflection.
            typeof(Program).GetField("trayApplication", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, tray);
            return tray;
        }

        public static DataBaseSqlLite FreshCache()
        {
            Program.log = LogManager.GetLogger(typeof(Program));
            // Disposing the old connection and clearing the pools keeps any pooled handle from
            // holding syrorex.sqlite open while it is deleted.
            Program.dataBaseSqlLite?.dbConnection?.Dispose();
            SQLiteConnection.ClearAllPools();
            File.Delete(Path.Combine(Dir, "syrorex.sqlite"));
            Program.dataBaseSqlLite = new DataBaseSqlLite();
            // init must succeed on the new, empty file, or the test fails here.
            Assert.True(Program.dataBaseSqlLite.init());
            return Program.dataBaseSqlLite;
        }

        /// <summary>
        /// Collects the rows of every result set. A script with several statements therefore yields
        /// the rows of all its SELECTs in order. Statements that return no rows, such as INSERT,
        /// add nothing, so an INSERT-only script gives an empty list.
        /// </summary>
        public static List<object[]> Subiekt(string sql)
        {
            var rows = new List<object[]>();
            using (var db = new MySqlConnection("Server=127.0.0.1;Database=subiekt;User ID=sa;Password=syrorex"))
            {
                db.Open();
                using (var reader = new MySqlCommand(sql, db).ExecuteReader())
                    do
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    while (reader.NextResult());
            }
            return rows;
        }

        /// <summary>
        /// Gives the first column of the first row as a string; Convert.ToString turns a missing
        /// row or a NULL into an empty string.
        /// </summary>
        public static string Cache(string sql) => Convert.ToString(new SQLiteCommand(sql, Program.dataBaseSqlLite.dbConnection).ExecuteScalar());

        /// <summary>
        /// A missing file counts as no lines, so a test can take its count before the first request
        /// reaches the stub.
        /// </summary>
        public static string[] Received(string file)
        {
            string path = Path.Combine(State, file);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>
        /// Imports the stub's two orders as ZK, then issues in Subiekt an FA and its WZ for the
        /// first and a PA for the second, as a user would.
        /// </summary>
        public static TrayApp WithOrdersInvoiced(string domain = Http)
        {
            var tray = Start(domain);
            tray.createSubiektClient();
            tray.startSynchronizationOrders();
            tray.destroySubiektClient();
            // 1765620000 and 1765623600 are the stub's two order ids; ZkOf reads the ZK id of each
            // order from the cache.
            int zk1 = ZkOf(1765620000), zk2 = ZkOf(1765623600);
            // The FS and PA rows point at their order's ZK through dok_DoDokId. Each WZ row
            // points, through LAST_INSERT_ID(), at the sale document inserted just before it.
            Subiekt($"INSERT INTO dok__Dokument (dok_Typ, dok_NrPelny, dok_DoDokId) VALUES (2, 'FS 7/2026', {zk1}); " +
                "INSERT INTO dok__Dokument (dok_Typ, dok_NrPelny, dok_DoDokId) VALUES (11, 'WZ 7/2026', LAST_INSERT_ID()); " +
                $"INSERT INTO dok__Dokument (dok_Typ, dok_NrPelny, dok_DoDokId) VALUES (21, 'PA 7/2026', {zk2}); " +
                $"INSERT INTO dok__Dokument (dok_Typ, dok_NrPelny, dok_DoDokId) VALUES (11, 'WZ 8/2026', LAST_INSERT_ID())");
            return tray;
        }

        /// <summary>
        /// Then caches the REST API's WZ documents, links the numbering and generates the PDFs.
        /// </summary>
        public static TrayApp WithPdfsGenerated()
        {
            var tray = WithOrdersInvoiced();
            // The WZ documents are cached first so the numbering and PDF steps below can find them
            // too; PdfGeneration expects a PDF for the cached document 9003.
            Program.dataBaseSqlLite.SaveOrUpdateDocumentsInDatabase(Program.ImportDocumentsFromSyroRex("WZ"));
            tray.createSubiektClient();
            tray.SubiektClient.synchronizujNumeracje();
            tray.SubiektClient.clientGenerujPDF_FA_PA(100);
            tray.SubiektClient.clientGenerujPDF_WZ(10);
            tray.destroySubiektClient();
            return tray;
        }

        /// <summary>
        /// int.Parse fails when the order has no cached ZK, because Cache then gives an empty
        /// string.
        /// </summary>
        public static int ZkOf(int orderId) => int.Parse(Cache("select subiektID from Zamowienia where syrorexID = " + orderId));

        /// <summary>
        /// Single throws unless exactly one Subiekt document carries that number.
        /// </summary>
        public static int DokId(string numer) => Convert.ToInt32(Subiekt($"SELECT dok_Id FROM dok__Dokument WHERE dok_NrPelny = '{numer}'").Single()[0]);
    }
}
