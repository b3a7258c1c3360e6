// The import page's jobs, run through the site as start.sh starts it (on its own port) and read back from its database.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using SpreadsheetGear;
using Xunit;

// The site on port 8181 with a new database (the one in App_Data, which the tests empty), stopped afterwards.
public class CImportSite : IDisposable
{
    /// <summary>
    /// Both the readiness poll and every test post go to this page, and its port 8181 must match
    /// the PORT variable given to start.sh below.
    /// </summary>
    public const string Page = "http://127.0.0.1:8181/pages/home/index/import.file.aspx";
    /// <summary>
    /// Five levels up from the test binary's directory, taken as the folder holding start.sh, src
    /// and tests; the database, the script and the test files are all found from it.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    /// <summary>
    /// The fixture and every test of the class share this one client.
    /// </summary>
    public readonly HttpClient Client = new HttpClient();
    private readonly Process m_oSite;

    public CImportSite()
    {
        // The database file is removed before the site starts, so the site runs on a new one;
        // File.Delete does nothing when the file is not there.
        File.Delete(Path.Combine(Root, "src/base/src/App_Data/project865.db"));
        // UseShellExecute must be false for EnvironmentVariables to reach the child process.
        ProcessStartInfo oStart = new ProcessStartInfo("bash", Path.Combine(Root, "start.sh")) { UseShellExecute = false };
        oStart.EnvironmentVariables["PORT"] = "8181";
        m_oSite = Process.Start(oStart);
        // Polls the page until it answers. Each failed GET surfaces as an AggregateException from
        // Wait, which is caught while i < 300, with a 500 ms sleep after each. That gives 301
        // tries and about 150 seconds in all; on the last failure the filter is false, the
        // exception leaves the constructor, and the fixture fails.
        for (int i = 0; ; i++)
        {
            try
            {
                Client.GetStringAsync(Page).Wait();
                return;
            }
            catch (AggregateException) when (i < 300)
            {
                Thread.Sleep(500);
            }
        }
    }

    public void Dispose()
    {
        // The script's process gets SIGTERM through the kill command, and the fixture then waits
        // for that process to end before it is disposed.
        Process.Start("kill", "-TERM " + m_oSite.Id).WaitForExit();
        m_oSite.WaitForExit();
    }
}

/// <summary>
/// xUnit builds one CImportSite for all tests of this class and disposes it after them, while this
/// constructor runs before each test.
/// </summary>
public class CImportPageTests : IClassFixture<CImportSite>
{
    private const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    private readonly CImportSite m_oSite;

    public CImportPageTests(CImportSite oSite)
    {
        m_oSite = oSite;
        // Empties every table before each test and keeps the schema. Query joins its rows with
        // ';', so splitting on ';' gives back one table name per row.
        foreach (string sTable in Query("SELECT name FROM sqlite_master WHERE type = 'table'").Split(';'))
        {
            Query("DELETE FROM " + sTable);
        }
    }

    [Fact]
    public void TemplateButtonSendsTheTemplateWorkbook()
    {
        // No file is sent; only the template button and its text are posted.
        HttpResponseMessage oReply = Post("TemplateDL", "Download template", null, null);

        Assert.Equal("attachment", oReply.Content.Headers.ContentDisposition.DispositionType);
        Assert.Equal("import_template.xlsx", oReply.Content.Headers.ContentDisposition.FileName);
        // The reply's bytes go to a temp file, and the workbook is opened from that path.
        string sPath = Path.GetTempFileName();
        File.WriteAllBytes(sPath, oReply.Content.ReadAsByteArrayAsync().Result);
        Assert.Equal("Welravia Welnetix Excel Template", Factory.GetWorkbook(sPath).Worksheets["Estimates"].Cells[0, 0].Text);
    }

    [Fact]
    public void UploadRejectsOtherFilesAndLeavesTheDatabase()
    {
        // The name is right but the content type is text/plain, so the type check rejects it; the
        // next upload has the right type but a file that is not the template. Neither reply may
        // contain a disabled control.
        string sPage = Upload("estimates.xlsx", "text/plain");
        Assert.Equal("Rejected. Only XLSX/XLS files are accepted!", Status(sPage));
        Assert.DoesNotContain("disabled", sPage);

        sPage = Upload("other.xlsx", Xlsx);
        Assert.Equal("Rejected. Please use the provided Excel Template", Status(sPage));
        Assert.DoesNotContain("disabled", sPage);

        // The three counts come back as one row, so "0|0|0" means none of the three tables gained
        // a row.
        Assert.Equal("0|0|0", Query("SELECT (SELECT COUNT(*) FROM History865), (SELECT COUNT(*) FROM Facility865), (SELECT COUNT(*) FROM DRGTypeGroupEstimate865)"));
    }

    [Fact]
    public void GroupListingsSavesKnownDRGTypesAndUpdatesThemOnTheNextUpload()
    {
        // A second upload of the same file must leave the same rows, so an upload updates rows and
        // does not add duplicates.
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal("File Uploaded, Database Updated.", Status(Upload("groups.xlsx", Xlsx)));

            // The third row's "ELBOW" is no DRG type
            Assert.Equal("1|100001|110|100.5|105.5|133.5;2|100002|210|200.5|205.5|233.5",
                Query("SELECT DRGTypeID, MedicareProviderID, NumDischarges, LOS, PharmacyCost, ProfitLoss FROM DRGTypeGroupEstimate865 ORDER BY DRGTypeID"));
        }
    }

    [Fact]
    public void EstimatesSavesFacilitiesWithTheirEstimatesAndUpdatesThemOnTheNextUpload()
    {
        for (int i = 0; i < 2; i++)
        {
            // Expected counts: 2 facilities, 40 facility DRG types and 160 estimates. 160 distinct
            // type-year pairs means one estimate per type per year, even after the second upload.
            Assert.Equal("File Uploaded, Database Updated.", Status(Upload("estimates.xlsx", Xlsx)));

            // Both facilities are in Springfield, Illinois
            Assert.Equal("1|1|2|40|160|160|8|2", Query("SELECT (SELECT COUNT(*) FROM State865), (SELECT COUNT(*) FROM City865), (SELECT COUNT(*) FROM Facility865), " +
                "(SELECT COUNT(*) FROM FacilityDRGType865), (SELECT COUNT(*) FROM FacilityDRGTypeEstimate865), " +
                "(SELECT COUNT(DISTINCT d.FacilityDRGTypeID || '-' || e.Year) FROM FacilityDRGTypeEstimate865 e JOIN FacilityDRGType865 d ON d.FacilityDRGTypeID = e.FacilityDRGTypeID), " +
                "(SELECT COUNT(*) FROM FacilityCostGroupEstimate865), (SELECT COUNT(*) FROM FacilityGeneralEstimate865)"));
            // Facility 2 is found by its old name, and each joined table is pinned by its key: DRG
            // type 2, year 2020, cost group 2, year 2022.
            Assert.Equal("Facility 2|Springfield|Illinois|IL|2020|2011.25|202|2023|0.25|2022|2.2|22|Q3",
                Query("SELECT f.Name, c.Name, s.Name, s.Acronym, e.Year, e.AverageCost, e.UnitSold, g.Year, g.DSHAdjustment, o.Year, o.Adjustment, o.Rank, o.Quartile " +
                    "FROM Facility865 f JOIN City865 c ON c.CityID = f.CityID JOIN State865 s ON s.StateID = c.StateID " +
                    "JOIN FacilityDRGType865 d ON d.FacilityID = f.FacilityID AND d.DRGTypeID = 2 JOIN FacilityDRGTypeEstimate865 e ON e.FacilityDRGTypeID = d.FacilityDRGTypeID AND e.Year = 2020 " +
                    "JOIN FacilityGeneralEstimate865 g ON g.FacilityID = f.FacilityID JOIN FacilityCostGroupEstimate865 o ON o.FacilityID = f.FacilityID AND o.CostGroupID = 2 AND o.Year = 2022 " +
                    "WHERE f.NameOld = 'Old Facility 2'"));
            // Only DRG types 15, 16 and 20 are checked, each with its note.
            Assert.Equal("15|drg note 2-15;16|drg note 2-16;20|drg note 2-20", Query("SELECT d.DRGTypeID, d.Note FROM FacilityDRGType865 d JOIN Facility865 f ON f.FacilityID = d.FacilityID " +
                "WHERE f.NameOld = 'Old Facility 2' AND d.DRGTypeID IN (15, 16, 20) ORDER BY d.DRGTypeID"));
        }
    }

    private string Upload(string sFile, string sContentType)
    {
        // Returns the page HTML, which Status reads.
        return Post("UploadButton", "Upload", sFile, sContentType).Content.ReadAsStringAsync().Result;
    }

    // Posts the page's form, as a browser does after loading it, with the button and the file of the tests' data
    private HttpResponseMessage Post(string sButton, string sText, string sFile, string sContentType)
    {
        // A fresh GET before each post supplies the page's current hidden __ fields. The regex
        // only matches inputs written as name, then id, then value.
        string sForm = m_oSite.Client.GetStringAsync(CImportSite.Page).Result;
        MultipartFormDataContent oContent = new MultipartFormDataContent();
        foreach (Match oField in Regex.Matches(sForm, "name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
        {
            oContent.Add(new StringContent(oField.Groups[2].Value), oField.Groups[1].Value);
        }
        // The clicked button is sent by its name with its text as the value, as a browser sends
        // it.
        oContent.Add(new StringContent(sText), sButton);
        if (sFile != null)
        {
            ByteArrayContent oFile = new ByteArrayContent(File.ReadAllBytes(Path.Combine(CImportSite.Root, "tests/Import.Tests/data", sFile)));
            oFile.Headers.ContentType = new MediaTypeHeaderValue(sContentType);
            // The file name is passed already quoted for the part's Content-Disposition header.
            oContent.Add(oFile, "FileUploadControl", "\"" + sFile + "\"");
        }
        HttpResponseMessage oReply = m_oSite.Client.PostAsync(CImportSite.Page, oContent).Result;
        // A non-success status throws, which fails the test.
        oReply.EnsureSuccessStatusCode();
        return oReply;
    }

    private static string Status(string sPage)
    {
        // Gives "" when the page has no StatusLabel span.
        return Regex.Match(sPage, "<span id=\"StatusLabel\"[^>]*>([^<]*)</span>").Groups[1].Value;
    }

    // The rows of a query on the site's database, as "value|value;value|value"
    private static string Query(string sQuery)
    {
        // Looking the factory up by invariant name needs Mono.Data.Sqlite registered as a data
        // provider.
        DbProviderFactory oFactory = DbProviderFactories.GetFactory("Mono.Data.Sqlite");
        using (DbConnection oConnection = oFactory.CreateConnection())
        {
            // The same file the site writes to; every call opens its own connection.
            oConnection.ConnectionString = "Data Source=" + Path.Combine(CImportSite.Root, "src/base/src/App_Data/project865.db");
            oConnection.Open();
            DbCommand oCommand = oConnection.CreateCommand();
            oCommand.CommandText = sQuery;
            List<string> oRows = new List<string>();
            using (DbDataReader oReader = oCommand.ExecuteReader())
            {
                while (oReader.Read())
                {
                    string[] oValues = new string[oReader.FieldCount];
                    for (int i = 0; i < oValues.Length; i++)
                    {
                        // Invariant culture keeps decimals as "100.5"; a DBNull becomes "".
                        oValues[i] = Convert.ToString(oReader.GetValue(i), CultureInfo.InvariantCulture);
                    }
                    oRows.Add(string.Join("|", oValues));
                }
            }
            // A query with no rows gives "".
            return string.Join(";", oRows);
        }
    }
}
