/*
 * These tests run the IIS7Tool exe under mono inside xvfb-run, with windir pointing at a temporary
 * folder where WriteConfig places the applicationHost.config that the tool loads. Each test writes
 * a small config, runs one command line, and checks the exit status. Most tests then reload the
 * saved file and query it with XPath through Find, App and Location. Exit statuses are compared as
 * Linux reports them, so -1 and -9 appear as 255 and 247.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

// Websites.txt and IIS7Tool.err land beside the one exe, so the tests run one at a time (one class).
public class IIS7ToolTests : IDisposable
{
    /// <summary>
    /// The exe path comes from an assembly metadata attribute keyed "IIS7ToolExe"; Single throws
    /// during type initialization if that attribute is missing or appears twice.
    /// </summary>
    static readonly string Exe = typeof(IIS7ToolTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                                                      .Single(a => a.Key == "IIS7ToolExe").Value;
    static readonly string ExeFolder = Path.GetDirectoryName(Exe);

    const string DefaultSite = @"<site name=""Default Web Site"" id=""1"">
        <application path=""/"" applicationPool=""DefaultAppPool""><virtualDirectory path=""/"" physicalPath=""/www"" /></application>
        <bindings><binding protocol=""https"" bindingInformation=""*:443:"" /><binding protocol=""http"" bindingInformation=""*:81:"" />
                  <binding protocol=""http"" bindingInformation=""*:82:"" /></bindings></site>";

    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own fresh windir folder, which
    /// Dispose deletes with everything in it.
    /// </summary>
    readonly string _windir = Directory.CreateTempSubdirectory("iis7tool").FullName;

    string ConfigFile => Path.Combine(_windir, "system32", "inetsrv", "config", "applicationHost.config");

    public void Dispose() => Directory.Delete(_windir, true);

    /// <summary>
    /// The pools and sites fragments are spliced in as raw XML text. The directory chain is created
    /// first because the temporary folder starts empty.
    /// </summary>
    void WriteConfig(string pools, string sites)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        File.WriteAllText(ConfigFile, $"<configuration><system.applicationHost><applicationPools>{pools}</applicationPools>" +
                                      $"<sites>{sites}</sites></system.applicationHost></configuration>");
    }

    // The exit status as Linux gives it: the low 8 bits, so -1 is 255 and -9 is 247.
    int Run(params string[] words)
    {
        // ArgumentList passes each word as one argument, so a value such as WEBFOLDER="/srv/track
        // it" reaches the tool with its quotes and space intact.
        var start = new ProcessStartInfo("xvfb-run") { UseShellExecute = false };
        foreach (string arg in new[] { "-a", "mono", Exe }.Concat(words))
            start.ArgumentList.Add(arg);
        // windir is replaced only in the child's environment, which is how the tool is pointed at
        // the test's config file.
        start.Environment["windir"] = _windir;
        using var process = Process.Start(start);
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Find reloads the file on every call so that it sees what the tool saved, and gives null when
    /// nothing matches.
    /// </summary>
    XElement Find(string xpath) => XDocument.Load(ConfigFile).XPathSelectElement(xpath);

    XElement App(string path) => Find($"//site[@name='Default Web Site']/application[@path='{path}']");

    /// <summary>
    /// Location("/TIWeb") selects the system.webServer element under the location whose path is
    /// "Default Web Site/TIWeb".
    /// </summary>
    XElement Location(string path) => Find($"/configuration/location[@path='Default Web Site{path}']/system.webServer");

    [Fact]
    public void GetWebSitesWritesTheSortedNamesAndReturnsTheirCount()
    {
        // The sites are written as Intranet before Extranet, so the file checks sorting, and the
        // exit status 3 is the site count.
        WriteConfig("", DefaultSite + @"<site name=""Intranet"" id=""3"" /><site name=""Extranet"" id=""2"" />");
        Assert.Equal(3, Run("getwebsites"));
        Assert.Equal(new[] { "Default Web Site", "Extranet", "Intranet" }, File.ReadAllLines(Path.Combine(ExeFolder, "Websites.txt")));

        // With no sites the status is 0, and the Websites.txt left by the first run must be gone;
        // this run also uses the command word in upper case.
        WriteConfig("", "");
        Assert.Equal(0, Run("GETWEBSITES"));
        Assert.False(File.Exists(Path.Combine(ExeFolder, "Websites.txt")));
    }

    [Fact]
    public void GetHttpPortReturnsTheFirstHttpBindingsPortOr80()
    {
        // In the default site the https binding on 443 comes first, so the first http binding is
        // *:81. The Secure site has only https, so the tool falls back to 80.
        WriteConfig("", DefaultSite + @"<site name=""Secure"" id=""2""><bindings><binding protocol=""https"" bindingInformation=""*:443:"" /></bindings></site>");
        Assert.Equal(81, Run("GETHTTPPORT"));
        Assert.Equal(80, Run("GETHTTPPORT", "WEBSITE=Secure"));
    }

    [Fact]
    public void VdirAloneTellsWhetherTheApplicationExists()
    {
        // A lowercase "tiweb/login" still finds the application /TIWeb/Login (status 1), while
        // "Login" alone does not (status 0).
        WriteConfig("", DefaultSite.Replace("</bindings>", @"</bindings><application path=""/TIWeb/Login"" />"));
        Assert.Equal(1, Run("vdir=tiweb/login"));
        Assert.Equal(0, Run("VDIR=Login"));
    }

    [Fact]
    public void CreateAddsThePoolTheApplicationsAndTheirSections()
    {
        WriteConfig(@"<add name=""DefaultAppPool"" />", DefaultSite);
        Assert.Equal(1, Run("CREATE", "VDIR=TIWeb", "WEBFOLDER=\"/srv/track it\"", "PRVDIR=PR"));

        // The new pool's expected settings are v4.0, Integrated, 32-bit enabled, and the
        // NetworkService identity.
        XElement pool = Find("//applicationPools/add[@name='TrackItWeb']");
        Assert.Equal(("v4.0", "Integrated", "true", "NetworkService"),
                     ((string)pool.Attribute("managedRuntimeVersion"), (string)pool.Attribute("managedPipelineMode"),
                      (string)pool.Attribute("enable32BitAppOnWin64"), (string)pool.Element("processModel").Attribute("identityType")));

        // Each tuple holds an application path, its folder under WEBFOLDER, its default document,
        // and whether Windows authentication is on. For example, /PR expects "/srv/track
        // it/Password Reset\WebApplication" with the backslash kept as written.
        foreach (var (path, folder, document, windowsAuth) in new[] {
            ("/TIWeb", "Web", "Default.aspx", false), ("/TIWeb/SelfService", "Self Service", "Default.aspx", true),
            ("/TIWeb/Login", "TIWeb Windows Auth", "Default.aspx", true), ("/TIWeb/SelfService/Login", "Windows Auth", "Default.aspx", true),
            ("/PR", @"Password Reset\WebApplication", "Default.htm", false) })
        {
            Assert.Equal("TrackItWeb", (string)App(path).Attribute("applicationPool"));
            Assert.Equal("/srv/track it/" + folder, (string)App(path).Element("virtualDirectory").Attribute("physicalPath"));
            Assert.Equal("true", (string)Location(path).Element("defaultDocument").Attribute("enabled"));
            // The clear element has no value attribute, so it yields its local name; the expected
            // order is therefore the clear element followed by the single document.
            Assert.Equal(new[] { "clear", document }, Location(path).XPathSelectElements("defaultDocument/files/*")
                                                          .Select(file => (string)file.Attribute("value") ?? file.Name.LocalName));
            Assert.Equal(windowsAuth, Location(path).XPathSelectElement("security/authentication/windowsAuthentication[@enabled='true']") != null);
        }
    }

    [Fact]
    public void DeleteRemovesThemAndSkipsWhatIsMissing()
    {
        WriteConfig(@"<add name=""DefaultAppPool"" />", DefaultSite);
        Assert.Equal(1, Run("CREATE", "VDIR=TIWeb", "WEBFOLDER=/srv", "PRVDIR=PR"));
        // After create then delete, only the root application is left, with no location section
        // and no TrackItWeb pool.
        Assert.Equal(1, Run("DELETE", "VDIR=TIWeb", "PRVDIR=PR"));

        Assert.Equal(new[] { "/" }, XDocument.Load(ConfigFile).Descendants("application").Select(a => (string)a.Attribute("path")));
        Assert.Null(Find("//location"));
        Assert.Null(Find("//applicationPools/add[@name='TrackItWeb']"));

        // Deleting again when nothing is there still returns 1.
        Assert.Equal(1, Run("DELETE", "VDIR=TIWeb", "PRVDIR=PR"));
    }

    [Fact]
    public void UpdateMovesTheApplicationsIntoThePoolAndAddsLogin()
    {
        // The TrackItWeb pool already exists with old settings. UPDATE raises its runtime and
        // pipeline mode but leaves the LocalSystem identity untouched.
        WriteConfig(@"<add name=""TrackItWeb"" managedRuntimeVersion=""v2.0"" managedPipelineMode=""Classic""><processModel identityType=""LocalSystem"" /></add>",
                    DefaultSite.Replace("</bindings>", @"</bindings>
                        <application path=""/TIWeb"" applicationPool=""DefaultAppPool""><virtualDirectory path=""/"" physicalPath=""/old/Web"" /></application>
                        <application path=""/TIWeb/SelfService"" applicationPool=""DefaultAppPool""><virtualDirectory path=""/"" physicalPath=""/old/Self Service"" /></application>"));
        Assert.Equal(1, Run("UPDATE", "VDIR=TIWeb", "PRVDIR=PR"));

        XElement pool = Find("//applicationPools/add[@name='TrackItWeb']");
        Assert.Equal(("v4.0", "Integrated", "LocalSystem"),
                     ((string)pool.Attribute("managedRuntimeVersion"), (string)pool.Attribute("managedPipelineMode"),
                      (string)pool.Element("processModel").Attribute("identityType")));
        Assert.Equal("TrackItWeb", (string)App("/TIWeb").Attribute("applicationPool"));
        Assert.Equal("TrackItWeb", (string)App("/TIWeb/SelfService").Attribute("applicationPool"));
        Assert.Equal("TrackItWeb", (string)App("/TIWeb/Login").Attribute("applicationPool"));
        // The new Login application's folder sits beside the folder of /TIWeb's "/old/Web", giving
        // "/old/TIWeb Windows Auth".
        Assert.Equal("/old/TIWeb Windows Auth", (string)App("/TIWeb/Login").Element("virtualDirectory").Attribute("physicalPath"));
        Assert.NotNull(Location("/TIWeb/Login").XPathSelectElement("security/authentication/windowsAuthentication[@enabled='true']"));
        // UPDATE does not create the PRVDIR application.
        Assert.Null(App("/PR"));
    }

    [Fact]
    public void CommandWithoutUsableActionReturnsMinus1()
    {
        WriteConfig("", DefaultSite);
        // Both a run with no arguments and a CREATE without VDIR give -1 (255).
        Assert.Equal(255, Run());
        Assert.Equal(255, Run("CREATE", "WEBFOLDER=/srv"));
    }

    [Fact]
    public void FailureReturnsMinus9AndWritesTheMessage()
    {
        string errorFile = Path.Combine(ExeFolder, "IIS7Tool.err");
        WriteConfig(@"<add name=""DefaultAppPool"" />", DefaultSite);
        File.Delete(errorFile);
        // An unknown website gives -9 (247) and a non-empty IIS7Tool.err.
        Assert.Equal(247, Run("VDIR=TIWeb", "WEBSITE=Nowhere"));
        Assert.NotEmpty(File.ReadAllText(errorFile).Trim());

        Assert.Equal(1, Run("CREATE", "VDIR=TIWeb", "WEBFOLDER=/srv"));
        File.Delete(errorFile);
        // Creating the same VDIR a second time fails, and the message written names /TIWeb.
        Assert.Equal(247, Run("CREATE", "VDIR=TIWeb", "WEBFOLDER=/srv"));
        Assert.Contains("/TIWeb", File.ReadAllText(errorFile));
    }
}
