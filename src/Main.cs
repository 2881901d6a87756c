/*
 * Starts the tray sync application and holds shared helpers for HTTP calls, retries and text keys.
 * Main allows one instance through a named mutex and prepares the sql, logs and media folders
 * beside the executable. It loads each .sql file into sql_queries, opens SQLite, ensures the
 * per-machine ini file exists, reads local then remote configuration, and only then creates the
 * sync client and starts a one-shot timer that calls the tray application. The static fields set
 * in Main (log, trayApplication, pathINI, the folders) are read by the other static methods.
 */
using System;
using System.Collections.Generic;

using System.Reflection;
using System.Windows.Forms;
using log4net;
using log4net.Layout;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using log4net.Repository;

using IniParser;
using IniParser.Model;

using RestSharp;
using System.IO;

using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using OSVersionExtension;
using System.Management;

using System.Net.Http;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using CommandLine;
using System.Net;
using System.Net.Http.Headers;


namespace SyroRex
{
    public static class Retry
    {
        /// <summary>
        /// These are counts that callers can pass as retryCount; they are mutable static fields,
        /// not constants.
        /// </summary>
        public static int SYNC_COUNT = 3;
        public static int IMPORT_COUNT = 3;
        /// <summary>
        /// Wraps the action in a function returning null, so both overloads share the generic loop
        /// and its failure behavior.
        /// </summary>
        public static void Do(
            Action action,
            TimeSpan retryInterval,
            int retryCount = 3)
        {
            Do<object>(() =>
            {
                action();
                return null;
            }, retryInterval, retryCount);
        }

        /// <summary>
        /// Calls action up to retryCount times and returns the first result that doesn't throw.
        /// With the default count and a two-second interval, a call that fails twice and then
        /// succeeds sleeps six seconds in all and returns on the third attempt.
        /// </summary>
        public static T Do<T>(
            Func<T> action,
            TimeSpan retryInterval,
            int retryCount = 3)
        {
            var exceptions = new List<Exception>();

            for (int retry = 0; retry < retryCount; retry++)
            {
                try
                {
                    // The sleep comes before every attempt, the first one included, so even an
                    // immediate success waits one interval; the log numbers attempts from 0.
                    Thread.Sleep(retryInterval);

                    Program.log.Info("Retrying..." + retry.ToString() + " (interval " + retryInterval.ToString() + ")");
                    return action();
                }
                catch (Exception ex)
                {

                    exceptions.Add(ex);
                }
            }

            // Reached only after every attempt has failed; the exceptions are carried in attempt
            // order. A retryCount of 0 or less runs nothing and throws an empty
            // AggregateException.
            throw new AggregateException(exceptions);
        }
    }


    public class Program
    {
        /// <summary>
        /// Null until Main assigns it. Retry, the HTTP helpers and chceckIfFileExists log through
        /// it, so they need Main to have run first.
        /// </summary>
        public static ILog log = null;

        public static string pathINI;

        private static TrayApp trayApplication;
        static System.Timers.Timer timer;




        /// <summary>
        /// Command-line options: -s or --skipdelay sets SkipDelay.
        /// </summary>
        public class Options
        {
            [Option('s', "skipdelay", Required = false, HelpText = "Skip time delay")]
            public bool SkipDelay { get; set; }
       


        }
        /// <summary>
        /// Becomes true only when -s is passed; otherwise it stays false.
        /// </summary>
        public static bool isSkipDelay = false;
        private static readonly HttpClient client = new HttpClient();

        public static string workingDirSQL;
        public static string workingDirMedia;
        /// <summary>
        /// Maps each .sql file name found in the sql folder to its text; it is filled at startup.
        /// </summary>
        public static Dictionary<string, string> sql_queries = new Dictionary<string, string>();



        public static bool initialized = false;
        public static DataBaseSqlLite dataBaseSqlLite;

      

        /// <summary>
        /// Sends a GET to documents with the API key and doc_type as parameters. The status code is
        /// logged but not checked, so any body that parses as a JSON array is returned. A null
        /// body, an empty one, or a JSON object throws JsonException inside the parse, and the
        /// method then gives null.
        /// </summary>
        public static JArray ImportDocumentsFromSyroRex(string syrorex_doctype)
        {
            var client = new RestClient(Program.trayApplication.iniFile.apiDomainSeller);


            

            var request = new RestRequest("documents", Method.GET);

            request.AddParameter("key", trayApplication.iniFile.apiKey);
            request.AddParameter("doc_type", syrorex_doctype);

            var data = client.BuildUri(request);
            // Only the path part of the URI is logged, which keeps the key query parameter out of
            // the log.
            Program.log.Info(string.Format("Wysyłanie żądania: {0} (doc_type={1})", data.GetLeftPart(UriPartial.Path), syrorex_doctype));
           

            IRestResponse response = client.Execute(request);
            Program.log.Info(string.Format("Odpowiedź: Kod statusu: {0} ", response.StatusCode));
            
            if (response.Content != null)
            {
                try
                {
                    return JArray.Parse(response.Content);
                }
                catch (JsonException jsonEx)
                {
                    log.Error("Error deserializing JSON: " + jsonEx.Message);
                }

            }


 
            return null;
        }

        /// <summary>
        /// Posts a PDF as a multipart file to order/{id}/addFileAttachment, tagged with the type
        /// and the Subiekt document ID. It returns true only for HTTP 200. When the REST API is
        /// disabled, on another status, or on an exception, it returns false, logging status, body
        /// and headers or the exception where there is one.
        /// </summary>
        public static bool uploadDocumentAttachment(int documentID, string filename, string type, int subiektID)
        {
          
            
           if (Program.trayApplication.isRestApiEnabled())
            {
                try
                {


                    var client = new RestClient(Program.trayApplication.iniFile.apiDomainSeller);

                    var request = new RestRequest("order/{id}/addFileAttachment", Method.POST);
                    request.AddParameter("key", trayApplication.iniFile.apiKey);
                    request.AddUrlSegment("id", documentID.ToString());
                    request.AddParameter("type", type);
                    request.AddParameter("attachmentId", subiektID.ToString());
                    request.AddFile("file", filename, "application/pdf");
                     

                    IRestResponse response = client.Execute(request);
                    Program.log.Info("Response:"+response.StatusCode);

                    if (response.StatusCode==System.Net.HttpStatusCode.OK) 
                    {


                        return true;

                    }
                    else
                    {
                        log.Error($"Error: HTTP {response.StatusCode}");
                        if (response.Content != null)
                        {
                            log.Error("Response content: " + response.Content);

                        }
                        log.Error(string.Format("Response headers: {0}", response.Headers));




                    }

                }
                catch (Exception ex)
                {

                log.Error("Blad uploadAttachment", ex);
                }
                  
                return false;

            }
            else
            {

            return false;
            }


        }

        [STAThread]
        static void Main(string[] args)
        {
            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            log.Info("Starting...");
            

            log.Info("Windows version: " + OSVersion.GetOSVersion().Version.Major + "."
                + OSVersion.GetOSVersion().Version.Minor + "."
                + OSVersion.GetOSVersion().Version.Build);
            log.Info(string.Format("OS type: {0}",OSVersion.GetOperatingSystem()));
            log.Info(string.Format("is workstation: {0}",OSVersion.IsWorkstation));
            log.Info(string.Format("is server: {0}",OSVersion.IsServer));
            log.Info(string.Format("64-Bit OS: {0}", OSVersion.Is64BitOperatingSystem));
   
            if (OSVersion.GetOSVersion().Version.Major >= 10)
            {
            log.Info("Windows Display Version: "
                + (OSVersion.MajorVersion10Properties().DisplayVersion
                  ?? "(Unable to detect)"));
            log.Info("Windows Update Build Revision: "
                + (OSVersion.MajorVersion10Properties().UBR
                  ?? "(Unable to detect)"));
            }

          

           

            bool createdNew;
            // Asks for initial ownership of the named mutex; createdNew is false when another
            // process already created it.
            Mutex mutex = new Mutex(true, "SyroRexSync", out createdNew);
          

            // This five-second pause runs on every start, before the instance check and before -s
            // is parsed, so SkipDelay doesn't shorten it.
            Thread.Sleep(5000);
            if (!createdNew)
            {

                
                log.Error("Ten program jest już uruchomiony na tym komputerze. Sprawdź ustawienia. Kończenie. ");
               

                // A second instance ends here with exit code 0.
                Environment.Exit(0);
            }
            else
            {

                log.Info("Nie znaleziono instancji - uruchamianie ");

                try
                {

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                           // When parsing fails, WithParsed is skipped and isSkipDelay stays
                           // false.
                           Parser.Default.ParseArguments<Options>(args)
                 .WithParsed(o =>
                 {
                       if (o.SkipDelay)
                      {
                       isSkipDelay = o.SkipDelay;
                        log.Info("SkipDelay enabled");
                        Console.WriteLine($"SkipDelay enabled. Current Arguments: -s {o.SkipDelay}");
                      }
                 });



                        // The folders are resolved next to the executing assembly rather than the
                        // current directory, and are created if missing.
                        workingDirSQL = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\sql\\";
                        string workingDirLogs = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\logs\\";
                        workingDirMedia = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\media\\";

                        if (!Directory.Exists(workingDirSQL))
                        {
                            Directory.CreateDirectory(workingDirSQL);
                        }

                        if (!Directory.Exists(workingDirLogs))
                        {
                            Directory.CreateDirectory(workingDirLogs);
                        }

                        if (!Directory.Exists(workingDirMedia))
                        {
                            Directory.CreateDirectory(workingDirMedia);
                        }

                        // The ini file is named after the processor ID, so each machine gets its
                        // own settings file beside the executable.
                        pathINI = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + getProcessorID() + ".ini";
                        // No Interval is set, so the timer uses its default of 100 ms.
                        timer = new System.Timers.Timer();

                        log.Info("SyroRex Sync " + getVersion());
                        log.Info("____________________________________________________________________________________________");
                        log.Info("Plik ini: " + pathINI);
                        log.Info("SQL extras: " + workingDirSQL);
                        log.Info("Media: " + workingDirMedia);
                        log.Info("Logs: " + workingDirLogs);

                        log.Info("Sprawdzanie dodatkowych plikow SQL");
                        var directory= new DirectoryInfo(workingDirSQL);
                        var files = directory.GetFiles("*.sql");
                        if (files.Length == 0 )
                        {
                            log.Info("Dodatkowych plikow SQL:0");

                        }
                        else
                        {
                            log.Info("Znaleziono dodatkowe zapytania SQL");
                             foreach (var item in files)
                            {

                                log.Info("Rejestrowanie zapytania z pliku "+item);
                                var query = File.ReadAllText(workingDirSQL+"\\"+item.Name);
                                  // Keys are file names from a single folder listing, so Add meets
                                  // no duplicate here.
                                  sql_queries.Add(key:item.Name,value:query);
                            

                            }
                        }

                        log.Info("Inicjalizacja SQLlite");
                        dataBaseSqlLite = new DataBaseSqlLite();
                        // Startup stops with exit code 0 when SQLite can't be opened, before the
                        // tray application exists.
                        if (!dataBaseSqlLite.init())
                        {

                            log.Error("Baza danych SQLite nie została poprawnie zainicjalizowana do odczytu.");
                            log.Error("Konczenie programu");
                            Environment.Exit(0);

                        }
                        else
                        {
                            log.Info("Baza danych SQLite zainicjalizowana");
                        }


                            trayApplication = new TrayApp();
                        initialized = initApp();
                        if (initialized)
                        {
                            // The ini file must exist before readIni runs, so defaults are written
                            // first when it is missing.
                            chceckIfFileExists();
                            trayApplication.readIni();
                            bool loadedRemoteConfig = trayApplication.readRemoteConfiguration();
                            log.Info("readRemoteConfiguration:" + loadedRemoteConfig);
                            if (loadedRemoteConfig)
                            {


                                trayApplication.CreateSyroRexClient();
                                log.Info("Oczekiwanie na zdarzenie - system aktywny.");
                                // The handler runs on a thread-pool thread; because AutoReset is
                                // false, it fires once per Start call, about 100 ms later.
                                timer.Elapsed += (s, e) => trayApplication.onTimedEvent();
                                timer.AutoReset = false;
                                timer.Start();
                                log.Info("Oczekuje na zdarzenie onTimedEvent");
                                // Runs a message loop with no main form; it returns only when
                                // Application.Exit is called, after which the tray application is
                                // disposed.
                                Application.Run();
                                trayApplication.Dispose();
                            }
                            else
                            {
                                log.Info("Remote configuration not loaded - exiting...");
                                trayApplication.Dispose();

                            }
                        }
                        else
                        {
                            log.Info("not initialized - exiting...");
                            Thread.Sleep(2000);
                            trayApplication.Dispose();

                        }

                    

                }
                catch (Exception ex)
                {
                    // Any exception from startup or the message loop ends up here, and Main then
                    // returns.
                    log.Error("Exception:", ex);
                }
                // Keeps the mutex alive to the end of Main, so the garbage collector can't
                // release it early.
                GC.KeepAlive(mutex);


            }




        }

        /// <summary>
        /// Returns major.minor.build from the assembly version, without the revision.
        /// </summary>
        public static string getVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Build.ToString();

        }
        public static bool initApp()
        {
            return true;
        }

        /// <summary>
        /// Builds a lowercase key of at most 45 characters from a-z, digits and hyphens. For
        /// example, 'Ab c-1' becomes 'ab c-1', passes the character filter whole, loses the space
        /// to give 'abc-1', and is short enough to stay uncut.
        /// </summary>
        public static string GenerateKey(string phrase)
        {
            var str = RemoveAccent(phrase).ToLower();
            // invalid chars           
            str = Regex.Replace(str, @"[^a-z0-9\s-]", "");
            // remove whitespace
            str = Regex.Replace(str, @"\s+", "").Trim();
            // cut and trim 
            str = str.Substring(0, str.Length <= 45 ? str.Length : 45).Trim();
            str = Regex.Replace(str, @"\s", "");
            return str;


        }

        /// <summary>
        /// Encodes the text with the code page named Cyrillic and decodes the bytes as ASCII; any
        /// byte above 127 decodes as '?', which GenerateKey's filter then drops.
        /// </summary>
        public static string RemoveAccent(string txt)
        {
            byte[] bytes = System.Text.Encoding.GetEncoding("Cyrillic").GetBytes(txt);
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

        /// <summary>
        /// Writes a default [Data] section only when the file is missing; an existing file is left
        /// as it is, whatever it contains.
        /// </summary>
        public static void chceckIfFileExists()
        {
            if (File.Exists(pathINI) == false)
            {
                log.Info("chceckIfFileExists.Creating ini file " + pathINI);

                using (StreamWriter sw = File.AppendText(pathINI))
                {
                    sw.WriteLine("[Data]");
                    sw.WriteLine("account_id=");
                    sw.WriteLine("key=");
                    sw.WriteLine("key_sandbox=");
                    sw.WriteLine("module=subiektnexo");
                    sw.WriteLine("smode=production");
                    sw.WriteLine("domain=https://syrorex.example");
                    sw.WriteLine("gtUruchomEnum=4");
                    sw.Close();
                }



            }
            else
            {
                log.Info("chceckIfFileExists.File exists " + pathINI);
            }
        }

        /// <summary>
        /// Returns the process's current directory, which can differ from the assembly folder that
        /// Main uses for its paths.
        /// </summary>
        public string returnPath()
        {
            return Environment.CurrentDirectory;
        }

        /// <summary>
        /// Joins the processorID values of all win32_processor WMI instances with no separator; it
        /// returns an empty string when there are none or all are null.
        /// </summary>
        public static string getProcessorID()
        {
            string id = "";
            ManagementClass mc = new ManagementClass("win32_processor");
            foreach (ManagementObject mo in mc.GetInstances())
            {
                id = id + Convert.ToString(mo.Properties["processorID"].Value);

            }
            return id;

        }

    }
}
