/*
 * Configures IIS through Microsoft.Web.Administration based on keyword arguments, and reports its
 * result through the process exit code. Main first has ReadCommandLineArgs fill the shared static
 * fields, then runs the first matching action in a fixed priority order. The actions list site
 * names into a text file, report a site's HTTP port, check whether an application exists, or
 * create, remove or repoint a group of nested applications under one site that share the
 * application pool named by a constant. Each IIS action opens its own ServerManager, and only what
 * it commits before disposal is saved. Any exception from an action is logged next to the
 * executable and becomes exit code -9.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Web.Administration;

namespace TrackIt.Tool.IIS7Tool
{
    static class Program
    {
        /// <summary>
        /// Pool name shared by create, update and remove: every application they create or repoint
        /// is assigned to this pool, and removal deletes the pool with this name.
        /// </summary>
        const string TrackItWebApplicationPoolName = "TrackItWeb";

        /// <summary>
        /// Set from WEBSITE=. Main replaces a null or empty value with "Default Web Site" before
        /// any action runs.
        /// </summary>
        static string _webSiteParameterValue;
        /// <summary>
        /// Set from VDIR= and kept without a leading slash. The nested applications Login,
        /// SelfService and SelfService/Login are built from it. The create, delete, update and
        /// existence-check branches all need it non-empty.
        /// </summary>
        static string _tiwebVirtualDirectoryParameterValue;
        /// <summary>
        /// Set from PRVDIR=. It is optional: when it is null or empty, every method skips the
        /// password reset application.
        /// </summary>
        static string _prVirtualDirectoryParameterValue;
        /// <summary>
        /// Set from WEBFOLDER= with double quotes removed. Only the create path reads it, as the
        /// root folder that each application's physical folder is combined onto.
        /// </summary>
        static string _webFolderParameterValue;
        /// <summary>
        /// Action flags set by bare keywords. Several may be set at once, but Main only acts on the
        /// first one in its order: GETWEBSITES, GETHTTPPORT, CREATE, DELETE, UPDATE.
        /// </summary>
        static bool _getWebSites = false;
        static bool _createVirtualDirectory = false;
        static bool _deleteVirtualDirectory = false;
        static bool _updateVirtualDirectory = false;
        static bool _getHttpPort = false;

        [STAThread]
        static void Main()
        {
            // Exit codes: 1 for a finished create, delete or update or an existing application, 0
            // for a missing application, -1 for no usable arguments, and -9 for an exception.
            // GETWEBSITES returns the site count and GETHTTPPORT returns the port.
            int returnCode = 0;

            // Read the command line parameters
            ReadCommandLineArgs();

            if (string.IsNullOrEmpty(_webSiteParameterValue))
            {   // If the web site value was not specified use the default web site
                _webSiteParameterValue = "Default Web Site";
            }

            try
            {
                if (_getWebSites)
                {   // Get a list of available web sites in IIS 
                    returnCode = GetLocalWebSites();
                }
                else if (_getHttpPort)
                {   // Get web site's http port
                    returnCode = GetWebSiteHTTPPort(_webSiteParameterValue);
                }
                else if (_createVirtualDirectory && !string.IsNullOrEmpty(_tiwebVirtualDirectoryParameterValue))
                {   // To create the necessary extended directories
                    CreateVirtualDirectories(_webSiteParameterValue, _tiwebVirtualDirectoryParameterValue,
                                             _prVirtualDirectoryParameterValue, _webFolderParameterValue);
                    returnCode = 1;
                }
                else if (_deleteVirtualDirectory && !string.IsNullOrEmpty(_tiwebVirtualDirectoryParameterValue))
                {   // To delete the necessary extended directories
                    RemoveVirtualDirectories(_webSiteParameterValue, _tiwebVirtualDirectoryParameterValue, _prVirtualDirectoryParameterValue);
                    returnCode = 1;
                }
                else if (_updateVirtualDirectory && !string.IsNullOrEmpty(_tiwebVirtualDirectoryParameterValue))
                {   // To update the necessary extended directories
                    UpdateVirtualDirectories(_webSiteParameterValue, _tiwebVirtualDirectoryParameterValue, _prVirtualDirectoryParameterValue);
                    returnCode = 1;
                }
                else if (!string.IsNullOrEmpty(_tiwebVirtualDirectoryParameterValue))
                {   // To check if the need virtual directory exists
                    if (VirtualDirectoryExists(_webSiteParameterValue, _tiwebVirtualDirectoryParameterValue))
                    {  // The virtual directory exists
                        returnCode = 1;
                    }
                    else
                    {  // The virtual directory does not exist
                        returnCode = 0;
                    }
                }
                else
                {   // Invalid input parameter
                    returnCode = -1;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is written, and it replaces any earlier error file.
                WriteToErrorFile(ex.Message);
                returnCode = -9;
            }

            // The exit code is set before Main returns, so the process reports returnCode.
            Environment.ExitCode = returnCode;
            System.Windows.Forms.Application.Exit();
        }

        static void ReadCommandLineArgs()
        {
            // Element 0 is the executable path, which normally matches no keyword. Keys match
            // case-insensitively, values keep their case, and a key given twice keeps its last
            // value.
            string[] cmdLineArgs = Environment.GetCommandLineArgs();

            foreach (string cmdLineArg in cmdLineArgs)
            {
                if (cmdLineArg.StartsWith("WEBSITE=", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "website=My Site" gives "My Site", because only the key's length is
                    // cut off.
                    _webSiteParameterValue = cmdLineArg.Remove(0, "WEBSITE=".Length);
                }

                if (cmdLineArg.Equals("GETWEBSITES", StringComparison.OrdinalIgnoreCase))
                {
                    _getWebSites = true;
                }

                if (cmdLineArg.StartsWith("VDIR=", StringComparison.OrdinalIgnoreCase))
                {
                    _tiwebVirtualDirectoryParameterValue = cmdLineArg.Remove(0, "VDIR=".Length);
                }

                if (cmdLineArg.StartsWith("PRVDIR=", StringComparison.OrdinalIgnoreCase))
                {
                    _prVirtualDirectoryParameterValue = cmdLineArg.Remove(0, "PRVDIR=".Length);
                }

                if (cmdLineArg.StartsWith("WEBFOLDER=", StringComparison.OrdinalIgnoreCase))
                {
                    _webFolderParameterValue = cmdLineArg.Remove(0, "WEBFOLDER=".Length);
                    // Removes any double-quote characters left in the value, wherever they occur.
                    _webFolderParameterValue = _webFolderParameterValue.Replace("\"", "");
                }

                if (cmdLineArg.Equals("CREATE", StringComparison.OrdinalIgnoreCase))
                {
                    _createVirtualDirectory = true;
                }

                if (cmdLineArg.Equals("DELETE", StringComparison.OrdinalIgnoreCase))
                {
                    _deleteVirtualDirectory = true;
                }

                if (cmdLineArg.Equals("UPDATE", StringComparison.OrdinalIgnoreCase))
                {
                    _updateVirtualDirectory = true;
                }

                if (cmdLineArg.Equals("GETHTTPPORT", StringComparison.OrdinalIgnoreCase))
                {
                    _getHttpPort = true;
                }
            }
        }

        /// <summary>
        /// Checks case-insensitively whether the site has an application at the given path. If the
        /// site name is not found, the site is null, and reading its Applications throws, so Main
        /// returns -9.
        /// </summary>
        static bool VirtualDirectoryExists(string WebSiteName, string VirDirName)
        {
            using (ServerManager sm = new ServerManager())
            {
                Site site = sm.Sites[WebSiteName];
                string Application;
                bool boolReturn = false;

                if (site.Applications.Count > 0)
                {
                    foreach (Microsoft.Web.Administration.Application application in site.Applications)
                    {
                        // Application paths start with "/", so it is stripped before comparing.
                        // For example, "/TIWeb" matches VDIR=tiweb, and the root "/" becomes "",
                        // which never matches a non-empty name.
                        Application = application.Path;
                        if (Application.StartsWith("/"))
                            Application = Application.Remove(0, 1);
                        if (string.Equals(VirDirName, Application, StringComparison.OrdinalIgnoreCase))
                        {
                            boolReturn = true;
                            break;
                        }
                    }
                }

                return boolReturn;
            }
        }

        /// <summary>
        /// Prepares the shared pool and commits it, then adds four applications under the VDIR
        /// path. A fifth is added only when a password reset name is given. Each
        /// AddVirtualDirectory call commits on its own.
        /// </summary>
        static void CreateVirtualDirectories(string WebSiteName, string TIWebVirDirName, string PRVirDirName, string WebRootFolder)
        {
            using (ServerManager manager = new ServerManager())
            {
                ApplicationPool iisAppPoolForTrackItWeb = manager.ApplicationPools[TrackItWebApplicationPoolName];

                if (iisAppPoolForTrackItWeb == null)
                {
                    // An existing pool is reused, and the settings below overwrite its runtime,
                    // bitness, pipeline mode and identity.
                    iisAppPoolForTrackItWeb = manager.ApplicationPools.Add(TrackItWebApplicationPoolName);
                }

                iisAppPoolForTrackItWeb.ManagedRuntimeVersion = "v4.0";
                // On a 32-bit OS this setting is not touched, so an existing pool keeps its
                // current value.
                if (Environment.Is64BitOperatingSystem)
                {
                    iisAppPoolForTrackItWeb.Enable32BitAppOnWin64 = true;
                }
                iisAppPoolForTrackItWeb.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                // The identity is set only on this create path. UpdateVirtualDirectories leaves it
                // alone.
                iisAppPoolForTrackItWeb.ProcessModel.IdentityType = ProcessModelIdentityType.NetworkService;

                // Committing here saves the pool even if a later application add throws.
                manager.CommitChanges();

                // Create the TrackIt Web virtual directory
                AddVirtualDirectory(manager, Path.Combine(WebRootFolder, "Web"),
                                    WebSiteName, TIWebVirDirName,
                                    "Default.aspx", false, true);

                // Create the Self Service virtual directory under TrackIt Web virtual folder
                AddVirtualDirectory(manager, Path.Combine(WebRootFolder, "Self Service"),
                                    WebSiteName, TIWebVirDirName + "/SelfService",
                                    "Default.aspx", true, true);

                // Create the TrackIt Web Windows Auth virtual folder under TrackIt Web virtual folder
                AddVirtualDirectory(manager, Path.Combine(WebRootFolder, "TIWeb Windows Auth"),
                                    WebSiteName, TIWebVirDirName + "/Login",
                                    "Default.aspx", true, true);

                // Create the Self Service Windows Auth virtual folder under TrackIt Web\Self Service virtual folder
                AddVirtualDirectory(manager, Path.Combine(WebRootFolder, "Windows Auth"),
                                    WebSiteName, TIWebVirDirName + "/SelfService/Login",
                                    "Default.aspx", true, true);

                // To create the Password reset virtual directory
                if (!String.IsNullOrEmpty(PRVirDirName))
                {
                    // The verbatim subpath is joined onto the root. For example, "C:\T" becomes
                    // "C:\T\Password Reset\WebApplication". This application uses Default.htm and
                    // no Windows authentication.
                    AddVirtualDirectory(manager, Path.Combine(WebRootFolder, @"Password Reset\WebApplication"),
                                        WebSiteName, PRVirDirName,
                                        "Default.htm", false, true);
                }
            }
        }

        /// <summary>
        /// Adds an application at "/" + VirtualDirName, mapped to WebFolder and assigned to the
        /// shared pool. It then writes location-scoped defaultDocument and, optionally,
        /// windowsAuthentication settings for "site/VirtualDirName". When CommitChanges is false,
        /// nothing is saved until the caller commits the same manager.
        /// </summary>
        static void AddVirtualDirectory(ServerManager manager, string WebFolder, string WebSiteName, string VirtualDirName, string DefaultDocument,
                                        bool EnableWindowsAuthentication, bool CommitChanges = true)
        {
            // A site name that is not found gives null here, and the next line throws.
            Site webSite = manager.Sites[WebSiteName];
            // Example: VirtualDirName "TIWeb/SelfService" gives the application path
            // "/TIWeb/SelfService".
            Microsoft.Web.Administration.Application webApplication = webSite.Applications.Add("/" + VirtualDirName, WebFolder);

            webApplication.ApplicationPoolName = TrackItWebApplicationPoolName;

            if (CommitChanges)
            {
                manager.CommitChanges();
            }

            Configuration appHostConfig = manager.GetApplicationHostConfiguration();

            // deal with default document
            ConfigurationSection defaultDocumentSection = appHostConfig.GetSection("system.webServer/defaultDocument",
                                                                                   WebSiteName + "/" + VirtualDirName);
            defaultDocumentSection["enabled"] = true;
            ConfigurationElementCollection filesCollection = defaultDocumentSection.GetCollection("files");

            // add default document
            ConfigurationElement clearElement = filesCollection.CreateElement("clear");

            // The clear element goes in at index 0 first, then the document entry right after it,
            // so the inherited documents are cleared and this entry is the one left.
            filesCollection.AddAt(0, clearElement);
            ConfigurationElement fileElement = filesCollection.CreateElement("add");

            fileElement["value"] = DefaultDocument;
            filesCollection.AddAt(1, fileElement);

            if (EnableWindowsAuthentication)
            {
                // enable windows authentication
                ConfigurationSection windowsAuthSection = appHostConfig.GetSection("system.webServer/security/authentication/windowsAuthentication",
                                                                                   WebSiteName + "/" + VirtualDirName);
                // Only the windowsAuthentication section is switched on. Other authentication
                // sections at this location are left as they are.
                windowsAuthSection["enabled"] = true;
            }

            if (CommitChanges)
            {
                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Removes the nested applications deepest first, then the location settings written by
        /// AddVirtualDirectory, then the shared pool. Any application that is not found is skipped,
        /// but a site that is not found throws when its Applications are read.
        /// </summary>
        static void RemoveVirtualDirectories(string WebSiteName, string TIWebVirDirName, string PRVirDirName)
        {
            using (ServerManager manager = new ServerManager())
            {
                Site site = manager.Sites[WebSiteName];
                Microsoft.Web.Administration.Application app = site.Applications["/" + TIWebVirDirName + "/SelfService/Login"];

                if (app != null)
                {
                    site.Applications.Remove(app);
                }

                app = site.Applications["/" + TIWebVirDirName + "/Login"];

                if (app != null)
                {
                    site.Applications.Remove(app);
                }

                app = site.Applications["/" + TIWebVirDirName + "/SelfService"];

                if (app != null)
                {
                    site.Applications.Remove(app);
                }

                app = site.Applications["/" + TIWebVirDirName];

                if(app != null)
                {
                    site.Applications.Remove(app);
                }

                if (!string.IsNullOrEmpty(PRVirDirName))
                {
                    Microsoft.Web.Administration.Application PasswordResetApp = site.Applications["/" + PRVirDirName];

                    if (PasswordResetApp != null)
                    {
                        site.Applications.Remove(PasswordResetApp);
                    }
                }

                // These location paths match the ones AddVirtualDirectory writes, so its
                // defaultDocument and Windows authentication settings are removed along with the
                // applications.
                Configuration appHostConfig = manager.GetApplicationHostConfiguration();

                appHostConfig.RemoveLocationPath(WebSiteName + "/" + TIWebVirDirName + "/SelfService/Login");
                appHostConfig.RemoveLocationPath(WebSiteName + "/" + TIWebVirDirName + "/SelfService");
                appHostConfig.RemoveLocationPath(WebSiteName + "/" + TIWebVirDirName + "/Login");
                appHostConfig.RemoveLocationPath(WebSiteName + "/" + TIWebVirDirName);

                if (!string.IsNullOrEmpty(PRVirDirName))
                {
                    appHostConfig.RemoveLocationPath(WebSiteName + "/" + PRVirDirName);
                }

                // The pool is removed whether or not other applications still use it.
                ApplicationPool iisAppPoolForTrackItWeb = manager.ApplicationPools[TrackItWebApplicationPoolName];

                if (iisAppPoolForTrackItWeb != null)
                {
                    manager.ApplicationPools.Remove(iisAppPoolForTrackItWeb);
                }
                
                // This is the only commit, so nothing is saved if any earlier step throws.
                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Makes sure the shared pool exists with the runtime, bitness and pipeline settings, but
        /// not the identity, and commits it. It then points each existing application in the group
        /// at the pool. The Login application is created only when it is missing and the main
        /// application exists.
        /// </summary>
        static void UpdateVirtualDirectories(string WebSiteName, string TIWebVirDirName, string PRVirDirName)
        {
            using (ServerManager manager = new ServerManager())
            {
                ApplicationPool iisAppPoolForTrackItWeb = manager.ApplicationPools[TrackItWebApplicationPoolName];

                //Get any exiting pool for tiweb. This is to handle the upgrade case where users might
                //choose to overwrite their existing default appln pool's properties for tiweb later on
                if (iisAppPoolForTrackItWeb == null)
                {
                    // If a pool is created here, it keeps the default identity, because update
                    // never sets one.
                    iisAppPoolForTrackItWeb = manager.ApplicationPools.Add(TrackItWebApplicationPoolName);
                }

                //Ensure properties are as needed by tiweb
                iisAppPoolForTrackItWeb.ManagedRuntimeVersion = "v4.0";
                if (Environment.Is64BitOperatingSystem)
                {
                    iisAppPoolForTrackItWeb.Enable32BitAppOnWin64 = true;
                }
                iisAppPoolForTrackItWeb.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                //We are not updating the identity here as it might be different for different users

                manager.CommitChanges();

                Site webSite = manager.Sites[WebSiteName];

                //To update the trackiweb appl pool
                Microsoft.Web.Administration.Application app = webSite.Applications["/" + TIWebVirDirName];
                if(app != null)
                {
                    app.ApplicationPoolName = TrackItWebApplicationPoolName;
                }
                // Keeps the main application so its physical folder can locate the Login folder
                // below.
                Microsoft.Web.Administration.Application tiwebApp = app;

                //To update the trackiweb windows auth appl pool; 
                //To handle upgrade from older version, we need to create the virtual directory
                app = webSite.Applications["/" + TIWebVirDirName + "/Login"];
                if (app != null)
                {
                    app.ApplicationPoolName = TrackItWebApplicationPoolName;
                }
                else if (tiwebApp != null)
                {   // create TrackIt Web Windows Auth virtual folder under TrackIt Web virtual folder
                    // The Login folder is a sibling of the main application's root folder. For
                    // example, physical path "C:\T\Web" has parent "C:\T", which gives "C:\T\TIWeb
                    // Windows Auth". Passing false defers saving to the final commit.
                    DirectoryInfo dirInfo = new DirectoryInfo(tiwebApp.VirtualDirectories["/"].PhysicalPath);
                    AddVirtualDirectory(manager, Path.Combine(dirInfo.Parent.FullName, @"TIWeb Windows Auth"),
                                        WebSiteName, TIWebVirDirName + "/Login",
                                        "Default.aspx", true, false);
                }

                //To update the self service auth appl pool
                app = webSite.Applications["/" + TIWebVirDirName + "/SelfService"];
                if (app != null)
                {
                    app.ApplicationPoolName = TrackItWebApplicationPoolName;
                }

                //To update the self service windows auth appl pool
                app = webSite.Applications["/" + TIWebVirDirName + "/SelfService/Login"];
                if (app != null)
                {
                    app.ApplicationPoolName = TrackItWebApplicationPoolName;
                }

                //To update the password reset appl pool
                if (!string.IsNullOrEmpty(PRVirDirName))
                {
                    Microsoft.Web.Administration.Application PasswordResetApp = webSite.Applications["/" + PRVirDirName];
                    if (PasswordResetApp != null)
                    {
                        PasswordResetApp.ApplicationPoolName = TrackItWebApplicationPoolName;
                    }
                }

                // Saves the pool repointing, and any Login application added above, in one commit.
                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Returns the port of the first binding whose protocol is http, compared
        /// case-insensitively, and ignores https. If the site has no http binding, the result stays
        /// 80. Main uses the port as the exit code.
        /// </summary>
        static int GetWebSiteHTTPPort(string WebSiteName)
        {
            int IISWebSitePort = 80;

            using (ServerManager manager = new ServerManager())
            {
                Site webSite = manager.Sites[WebSiteName];

                foreach (Binding binding in webSite.Bindings)
                {
                    if (string.Equals(binding.Protocol, "http", StringComparison.OrdinalIgnoreCase))
                    {
                        IISWebSitePort = binding.EndPoint.Port;
                        break;
                    }
                }
            }

            return IISWebSitePort;
        }

        /// <summary>
        /// Deletes and recreates IIS7Tool.err beside the entry assembly, so the file only ever
        /// holds the last message. Every exception is swallowed, because this runs inside Main's
        /// catch, and a throw here would escape before the exit code is set.
        /// </summary>
        static void WriteToErrorFile(string Text)
        {
            string logFileFolder, logFile;

            try
            {
                logFileFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                logFile = Path.Combine(logFileFolder, "IIS7Tool.err");

                if (File.Exists(logFile))
                    File.Delete(logFile);

                using (StreamWriter SW = File.CreateText(logFile))
                {
                    SW.WriteLine(Text);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rewrites Websites.txt beside the entry assembly with the site names sorted, one per
        /// line, and returns the site count. With zero sites, the old file is still deleted, no new
        /// file is written, and the count is 0.
        /// </summary>
        static int GetLocalWebSites()
        {
            string logFileFolder, logFile;

            logFileFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            logFile = Path.Combine(logFileFolder, "Websites.txt");

            if (File.Exists(logFile))
                File.Delete(logFile);


            List<string> webSites = new List<string>();

            using (ServerManager SM = new ServerManager())
            {
                if (SM.Sites.Count > 0)
                {
                    foreach (Site site in SM.Sites)
                    {
                        webSites.Add(site.Name);
                    }

                    // List.Sort uses the default string comparer, which is culture-sensitive, so
                    // the order depends on the current culture.
                    webSites.Sort();

                    using (StreamWriter SW = File.CreateText(logFile))
                    {
                        foreach (string site in webSites)
                        {
                            SW.WriteLine(site);
                        }
                    }
                }

                return SM.Sites.Count;
            }
        }
    }
}
