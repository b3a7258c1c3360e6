/*
 * Imports facility cost data from an uploaded Excel workbook into the data services, and serves
 * the blank template for download. Page_Load wires the button and upload handlers. The template
 * button streams a fixed file. The upload button saves the posted file under a server folder,
 * opens it with SpreadsheetGear and checks for the two expected sheets and a marker cell. It then
 * reads the Group Listings sheet row by row into group estimate records, and the Estimates sheet
 * row by row into states, cities, facilities, per-DRG estimates, cost group estimates and a
 * general estimate. Lists loaded once with GetAll are used to match existing records on key fields
 * and copy their TransactionID, and every outcome is reported through StatusLabel.
 */
using Welravia.Library.Utils;
using Project865.Business.Entities;
using Project865.Business.Entities.Generated;
using Project865.Service.Client;
using Project865.Service.Client.Generated;
using SpreadsheetGear;
using System;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;


using System.Web;


public partial class home_import_file : Page
{

    /// <summary>
    /// Handlers are attached on every request, postbacks included, because handlers attached in
    /// code are not kept between requests. Click events are raised after Load, so the upload and
    /// template handlers registered here still fire on the same postback. Status starts hidden on
    /// each request, and only the upload path makes it visible again.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        UploadButton.Click += new EventHandler(UploadButton_Click);
        TemplateDL.Click += new EventHandler(TemplateDL_Click);
        FileUploadControl.DataBinding += new EventHandler(FileUploadControl_DataBinding);
        Status.Visible = false;
    }
    /// <summary>
    /// Hides the status area whenever the upload control data binds. The upload click is what shows
    /// it again.
    /// </summary>
    protected void FileUploadControl_DataBinding(object sender, EventArgs e)
    {
        Status.Visible = false;
    }
    /// <summary>
    /// Converts a cell value to text for the string fields. The loops below treat a null array
    /// entry as an empty cell, and this turns that case into an empty string instead of throwing.
    /// </summary>
    private string safeToString(Object obj) {
        if (obj == null)
        {
            return "";
        }
        return obj.ToString();
    }
    int userID()
    {
        return CLibraryUtils.ForceInt(Session["UserID"],0);
    }
    /// <summary>
    /// Sends the stored template workbook as a download named import_template.xlsx instead of
    /// rendering the page.
    /// </summary>
    protected void TemplateDL_Click(object sender, System.EventArgs e)
    {
        Response.ContentType = "application/vnd.ms-excel";
        Response.AppendHeader("Content-Disposition", "attachment; filename=import_template.xlsx");
        // TransmitFile writes the file from disk to the response without first loading it into
        // memory.
        Response.TransmitFile(Server.MapPath("~/resources/private/865/template/import_template.xlsx"));
        Response.Flush();
        // SuppressContent keeps the page's own rendered HTML from being appended after the file
        // bytes.
        Response.SuppressContent = true;
        // CompleteRequest jumps to the end of the request pipeline without the
        // ThreadAbortException that Response.End raises.
        System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
    }

    /// <summary>
    /// Holds the workbook opened from the saved upload. It is assigned and read only inside
    /// UploadButton_Click.
    /// </summary>
    private IWorkbook _wb;
    /// <summary>
    /// A toggle that is read at the start of each import. It decides whether this click runs the
    /// import or only disables the controls and returns.
    /// </summary>
    private Boolean bSwitch;

    /// <summary>
    /// Checks run in a fixed order before any data is written: a file is present, the MIME type is
    /// allowed, the size is under the limit, the toggle allows it, the extension is allowed, the
    /// save path stays inside the folder, and the workbook has the expected sheets and marker. Only
    /// then are the two sheets imported, Group Listings first and Estimates second.
    /// </summary>
    protected void UploadButton_Click(Object sender, EventArgs e)
    {

        // When no file was posted, nothing is processed and the controls are simply re-enabled at
        // the end.
        if (FileUploadControl.HasFile)
        {
            try
            {
                // The status area is shown for any posted file, so that whichever message is set
                // below is visible.
                Status.Visible = true;

                // The MIME type comes from the browser's request. Only the xlsx type and the
                // legacy xls type pass here, and the file extension is checked again separately
                // once the file name has been read.
                if (FileUploadControl.PostedFile.ContentType == "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" || FileUploadControl.PostedFile.ContentType == "application/vnd.ms-excel")
                {
                    // ContentLength is in bytes, so a file of exactly 20,000,000 bytes is rejected
                    // and a file of 19,999,999 bytes passes.
                    if (FileUploadControl.PostedFile.ContentLength < 20000000)
                    {
                        // If bSwitch is already true, it is cleared and the import goes ahead.
                        // Otherwise both controls are disabled, bSwitch is set, and the handler
                        // returns at once. That return skips the re-enable at the end of the
                        // method, so the controls stay disabled in that response.
                        if (bSwitch)
                        {
                            bSwitch = false;
                        }
                        else
                        {
                            UploadButton.Enabled = false;
                            FileUploadControl.Enabled = false;
                            bSwitch = true;
                            return;
                        }



                        // Save Excel upload file
                        String filename = Path.GetFileName(FileUploadControl.FileName);
                        // Path.GetFileName drops any directory part sent with the name, so only
                        // the bare file name is joined to the save folder. ToLowerInvariant lets
                        // an extension such as ".XLSX" match.
                        String extension = Path.GetExtension(filename).ToLowerInvariant();
                        String savePath = Server.MapPath("~/resources/private/865/models/");
                        // GetFullPath resolves any ".." segments before the prefix check below, so
                        // the check compares the real destination.
                        String tempPath = Path.GetFullPath(Path.Combine(savePath, filename));
                        // The folder path is normalised to end in exactly one separator, so the
                        // prefix check compares whole folder names. For example, ".../models/" is
                        // not a prefix of ".../models2/a.xlsx".
                        String baseFolder = Path.GetFullPath(savePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                        // A wrong extension and a path outside the folder get the same message.
                        // The controls are re-enabled here because this return skips the re-enable
                        // at the end of the method.
                        if ((extension != ".xlsx" && extension != ".xls") || !tempPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            StatusLabel.ControlStyle.ForeColor = Color.Red;
                            StatusLabel.Text = "Rejected. Only XLSX/XLS files are accepted!";

                            UploadButton.Enabled = true;
                            FileUploadControl.Enabled = true;
                            return;
                        }

                        // The upload is written to disk first because the workbook is opened from
                        // that path. An upload with the same name as an earlier one goes to the
                        // same path.
                        FileUploadControl.SaveAs(tempPath);
                        _wb = SpreadsheetGear.Factory.GetWorkbook(tempPath);

                        // The conditions are tested left to right, so a missing sheet is caught
                        // before Estimates cell A1 (Cells[0, 0]) is read; a workbook without that
                        // sheet is rejected instead of throwing. The marker text in A1 must match
                        // exactly, including case.
                        if (_wb.Worksheets["Estimates"] == null || _wb.Worksheets["Group Listings"] == null || _wb.Worksheets["Estimates"].Cells[0, 0].Text != "Welravia Welnetix Excel Template")
                        {
                            StatusLabel.ControlStyle.ForeColor = Color.Red;
                            StatusLabel.Text = "Rejected. Please use the provided Excel Template";

                            UploadButton.Enabled = true;
                            FileUploadControl.Enabled = true;
                            return;
                        }

                        // Group Listings data starts on row 3. pos holds the number of the next
                        // row to read, so after row 3 the loop reads rows 4, 5 and so on.
                        IWorksheet ws = _wb.Worksheets["Group Listings"];
                        int pos = 4;
                        // The row range covers columns A through AN, so activeValues indices 0 to
                        // 39 are those columns in order. Index 0 is column A and index 5 is column
                        // F.
                        IRange active = ws.Range.EntireRow["A3:AN3"];
                        Boolean bTest = false;

                        // Loaded once before the loop, and matching is done in memory against this
                        // list. Its TransactionID values are increased as rows match, so two rows
                        // in one file for the same key get successive values.
                        CEDRGTypeGroupEstimate865s allDRGTypeGroupEstimate = CSCDRGTypeGroupEstimate865.Instance().GetAll();

                        // Keep inserting group data until we find the end
                        do
                        {
                            // For a range one row tall, Value gives an object[1, n] array, so the
                            // row index is always 0.
                            object[,] activeValues = (object[,])active.Value;
                            // In this loop bTest means the row is completely empty. It starts
                            // true, any non-null cell clears it, and the do-while stops at the
                            // first fully empty row.
                            bTest = true;

                            // Run until all cells are empty
                            for (int j = 0; j < active.CellCount; j++)
                            {
                                if (activeValues[0, j] != null)
                                {
                                    bTest = false;
                                }
                            }

                            // The next row is loaded only inside this branch. An empty row ends
                            // the loop, so no further row is needed in that case.
                            if (!bTest)
                            {
                                CEDRGTypeGroupEstimate865 group = new CEDRGTypeGroupEstimate865();

                                // Goes to column 2
                                group.MedicareProviderID = safeToString(activeValues[0, 1]);

                                // A row with a blank provider ID in column B is skipped, but the
                                // loop still moves on to the next row.
                                if (group.MedicareProviderID != null && group.MedicareProviderID != "")
                                {
                                    // Goes to column 1
                                    int type = 0;


                                    // Maps the label in column A to DRGTypeID 1 to 20 by exact,
                                    // case-sensitive match. For example, "HIP/KNEE" gives 4, while
                                    // "Hip/Knee" or a label with a trailing space leaves type at
                                    // 0.
                                    switch (safeToString(activeValues[0, 0]))
                                    {
                                        case "DRG 470":
                                            type = 1;
                                            break;
                                        case "HIP":
                                            type = 2;
                                            break;
                                        case "KNEE":
                                            type = 3;
                                            break;
                                        case "HIP/KNEE":
                                            type = 4;
                                            break;
                                        case "DRG 484":
                                            type = 5;
                                            break;
                                        case "SHOULDER":
                                            type = 6;
                                            break;
                                        case "DRG 484+470":
                                            type = 7;
                                            break;
                                        case "HIP KNEE SHOULDER":
                                            type = 8;
                                            break;
                                        case "DRG 460":
                                            type = 9;
                                            break;
                                        case "LUMBAR":
                                            type = 10;
                                            break;
                                        case "DRG 473":
                                            type = 11;
                                            break;
                                        case "CERVICAL":
                                            type = 12;
                                            break;
                                        case "DRG 460+473":
                                            type = 13;
                                            break;
                                        case "LUMBAR CERVICAL":
                                            type = 14;
                                            break;
                                        case "DRG 466":
                                            type = 15;
                                            break;
                                        case "DRG 467":
                                            type = 16;
                                            break;
                                        case "DRG 468":
                                            type = 17;
                                            break;
                                        case "DRG 481":
                                            type = 18;
                                            break;
                                        case "DRG 482":
                                            type = 19;
                                            break;
                                        case "DRG 483":
                                            type = 20;
                                            break;
                                    }

                                    // A type of 0 means the label was not recognised. Such a row
                                    // is skipped without any message.
                                    if (type != 0)
                                    {

                                        group.DRGTypeID = type;

                                        // Goes to column 5
                                        group.NumDischarges = CLibraryUtils.ForceInt(activeValues[0, 5]);

                                        // Goes to column 6
                                        group.LOS = Convert.ToDecimal(activeValues[0, 6]);

                                        // Goes to column 7
                                        group.RoomBoardCost = Convert.ToDecimal(activeValues[0, 7]);

                                        // Goes to column 8
                                        group.ICUCost = Convert.ToDecimal(activeValues[0, 8]);

                                        // Goes to column 9
                                        group.CCUCost = Convert.ToDecimal(activeValues[0, 9]);

                                        // Goes to column 10
                                        group.OtherCost = Convert.ToDecimal(activeValues[0, 10]);

                                        // Goes to column 11
                                        group.PharmacyCost = Convert.ToDecimal(activeValues[0, 11]);

                                        // Goes to column 12
                                        group.SurgSupplyCost = Convert.ToDecimal(activeValues[0, 12]);

                                        // Goes to column 13
                                        group.DMECost = Convert.ToDecimal(activeValues[0, 13]);

                                        // Goes to column 14
                                        group.UsedDMECost = Convert.ToDecimal(activeValues[0, 14]);

                                        // Goes to column 15
                                        group.PhysicalTherapyCost = Convert.ToDecimal(activeValues[0, 15]);

                                        // Goes to column 16
                                        group.OccupationalTherapyCost = Convert.ToDecimal(activeValues[0, 16]);

                                        // Goes to column 17
                                        group.SpeechTherapyCost = Convert.ToDecimal(activeValues[0, 17]);

                                        // Goes to column 18
                                        group.InhalationCost = Convert.ToDecimal(activeValues[0, 18]);

                                        // Goes to column 19
                                        group.BloodCost = Convert.ToDecimal(activeValues[0, 19]);

                                        // Goes to column 20
                                        group.BloodAdminCost = Convert.ToDecimal(activeValues[0, 20]);

                                        // Goes to column 21
                                        group.OperatingRoomCost = Convert.ToDecimal(activeValues[0, 21]);

                                        // Goes to column 22
                                        group.LithographyCost = Convert.ToDecimal(activeValues[0, 22]);

                                        // Goes to column 23
                                        group.CardiologyCost = Convert.ToDecimal(activeValues[0, 23]);

                                        // Goes to column 24
                                        group.AnesthesiaCost = Convert.ToDecimal(activeValues[0, 24]);

                                        // Goes to column 25
                                        group.LabCost = Convert.ToDecimal(activeValues[0, 25]);

                                        // Goes to column 26
                                        group.RadiologyCost = Convert.ToDecimal(activeValues[0, 26]);

                                        // Goes to column 27
                                        group.MRICost = Convert.ToDecimal(activeValues[0, 27]);

                                        // Goes to column 28
                                        group.OutpatientServiceCost = Convert.ToDecimal(activeValues[0, 28]);

                                        // Goes to column 29
                                        group.ERCost = Convert.ToDecimal(activeValues[0, 29]);

                                        // Goes to column 30
                                        group.AmbulanceCost = Convert.ToDecimal(activeValues[0, 30]);

                                        // Goes to column 31
                                        group.ProfessionalFeeCost = Convert.ToDecimal(activeValues[0, 31]);

                                        // Goes to column 32
                                        group.OrganAcquisitionCost = Convert.ToDecimal(activeValues[0, 32]);

                                        // Goes to column 33
                                        group.ESRDCost = Convert.ToDecimal(activeValues[0, 33]);

                                        // Goes to column 34
                                        group.ClinicCost = Convert.ToDecimal(activeValues[0, 34]);

                                        // Goes to column 35
                                        group.ImplantCost = Convert.ToDecimal(activeValues[0, 35]);

                                        // Goes to column 36
                                        group.TotalCost = Convert.ToDecimal(activeValues[0, 36]);

                                        // Goes to column 37
                                        group.ReimbursedAmount = Convert.ToDecimal(activeValues[0, 37]);

                                        // Goes to column 38
                                        group.ReimbursedAmountNonZero = Convert.ToDecimal(activeValues[0, 38]);

                                        // Goes to column 39
                                        group.ProfitLoss = Convert.ToDecimal(activeValues[0, 39]);

                                        // Looks for a stored record with the same DRG type and
                                        // provider; if several match, the last one wins. The row
                                        // takes that record's TransactionID, then the cached value
                                        // is increased by one. Example: a stored value of 3 gives
                                        // this row 3 and leaves the cache at 4, so a second
                                        // matching row gets 4. A stored null gives this row null,
                                        // which becomes 0 below, and leaves the cache at 1.
                                        foreach (CEDRGTypeGroupEstimate865 group1 in allDRGTypeGroupEstimate)
                                        {
                                            if (group.DRGTypeID == group1.DRGTypeID && group.MedicareProviderID == group1.MedicareProviderID)
                                            {
                                                group.TransactionID = group1.TransactionID;

                                                if (group1.TransactionID == null)
                                                {
                                                    group1.TransactionID = 0;
                                                }

                                                group1.TransactionID = group1.TransactionID + 1;

                                            }

                                        }

                                        // A row with no match, or whose match held a null
                                        // TransactionID, is saved with 0.
                                        if (group.TransactionID == null)
                                        {
                                            group.TransactionID = 0;
                                        }

                                        // A failed save stops the whole import at this row. It
                                        // reports the message and re-enables the controls, and
                                        // rows saved earlier are not undone here.
                                        try
                                        {
                                            CSCDRGTypeGroupEstimate865.Instance().Save(CAppManager.AppSettings, group, "");
                                        }
                                        catch (Exception ex)
                                        {
                                            StatusLabel.ControlStyle.ForeColor = Color.Red;
                                            StatusLabel.Text = "Upload status: The file could not be uploaded. The following error occured: " + ex.Message;

                                            UploadButton.Enabled = true;
                                            FileUploadControl.Enabled = true;
                                            return;
                                        }
                                    }
                                    // End of uploading group
                                }

                                active = ws.Range.EntireRow["A" + pos + ":AN" + pos];
                                pos++;
                            }
                        } while (bTest == false);
                        // End of group loop





                        {
                            // All seven lists are loaded once before the facility loop. New
                            // states, cities and facilities are added to their lists as they are
                            // created, so later rows in the same file match them instead of
                            // creating them again.
                            var allDRGType = CSCFacilityDRGType865.Instance().GetAll();
                            var allFacility = CSCFacility865.Instance().GetAll();
                            var allCity = CSCCity865.Instance().GetAll();
                            var allDRGTypeEstimate = CSCFacilityDRGTypeEstimate865.Instance().GetAll();
                            var allState = CSCState865.Instance().GetAll();
                            var allFacilityCostGroupEstimate = CSCFacilityCostGroupEstimate865.Instance().GetAll();
                            var allFacilityGeneralEstimate = CSCFacilityGeneralEstimate865.Instance().GetAll();

                            // Row 3 of Estimates is the header row and supplies a year for each
                            // data column. headValues[0, c] is read as the year for data column c.
                            ws = _wb.Worksheets["Estimates"];
                            active = ws.Range.EntireRow["A3:FS3"];
                            object[,] headValues = (object[,])active.Value;

                            // Data starts on row 4. pos starts at 4 and is increased at the top of
                            // each pass before it is used, so after row 4 the loop loads rows 5, 6
                            // and so on.
                            active = ws.Range.EntireRow["A4:FS4"];
                            bTest = false;
                            pos = 4;

                            //Loop for each facility
                            do
                            {
                                pos++;
                                // In this loop bTest has the opposite meaning from the group loop:
                                // it means the row has at least one value. The loop continues
                                // while the row just read had data, and it stops after the first
                                // row that is empty from A to FS.
                                bTest = false;
                                object[,] activeValues = (object[,])active.Value;

                                // Loop through items for this one facility row
                                for (int j = 0; j < active.CellCount; j++)
                                {
                                    if (activeValues[0, j] != null)
                                    {
                                        bTest = true;
                                    }
                                }

                                Boolean bNotEmpty = true;

                                // Check if there are any values from this entire row... checks if its blank, if not then skip this insert of data like a "goto next"
                                if (activeValues[0, 0] == null && activeValues[0, 1] == null && activeValues[0, 2] == null)
                                {
                                    bNotEmpty = false;
                                }

                                if (bNotEmpty == true)
                                {

                                    // The facility name is read from column E, the old name from
                                    // D, the city from G and the state from H.
                                    string facilityName = safeToString(activeValues[0, 4]);
                                    string facilityNameOld = safeToString(activeValues[0, 3]);
                                    string stateName = safeToString(activeValues[0, 7]);
                                    string cityName = safeToString(activeValues[0, 6]);

                                    // Creates new state if it does not exist
                                    // Also creates a new city
                                    CEState865 state = null;

                                    // States are matched on exact name; if several match, the last
                                    // one wins. A new state takes its acronym from column I. The
                                    // object returned by Save replaces the local one, so its
                                    // StateID is what the new city uses.
                                    foreach (CEState865 state1 in allState)
                                    {
                                        if (state1.Name == stateName)
                                        {
                                            state = state1;
                                        }
                                    }

                                    if (state == null)
                                    {
                                        state = new CEState865();
                                        state.Name = stateName;
                                        state.Acronym = safeToString(activeValues[0, 8]);

                                        state = CSCState865.Instance().Save(CAppManager.AppSettings, state, "New State - " + stateName);

                                        allState.Add(state);
                                    }

                                    CECity865 city = null;

                                    // Cities are matched on both state name and city name, so the
                                    // same city name in two states stays two records.
                                    foreach (CECity865 city1 in allCity)
                                    {
                                        if (city1.StateIDName == stateName && cityName == city1.Name)
                                        {
                                            city = city1;
                                        }
                                    }

                                    if (city == null)
                                    {
                                        city = new CECity865();
                                        city.Name = cityName;
                                        city.StateID = state.StateID;

                                        // A new city is appended to the state's Cities array by
                                        // copying into an array one element longer. The state is
                                        // saved first and then the city, which already carries
                                        // state.StateID.
                                        CECity865[] citiesElements = new CECity865[state.Cities.Length + 1];
                                        state.Cities.CopyTo(citiesElements, 0);
                                        citiesElements[state.Cities.Length] = city;
                                        state.Cities = citiesElements;

                                        state = CSCState865.Instance().Save(CAppManager.AppSettings, state, "Update State - " + stateName);
                                        city = CSCCity865.Instance().Save(CAppManager.AppSettings, city, "New City - " + cityName);

                                        allCity.Add(city);
                                    }


                                    // Creates a facility for this estimate
                                    CEFacility865 fac = null;
                                    // Facilities are matched on both the new name and the old
                                    // name. A change in either one leads to a new facility being
                                    // created.
                                    foreach (CEFacility865 fac1 in allFacility)
                                    {
                                        if (facilityName == fac1.Name && facilityNameOld == fac1.NameOld)
                                        {
                                            fac = fac1;
                                        }
                                    }

                                    // Only a new facility takes its IDs, address, city and state
                                    // from the row. A matched facility keeps its stored values and
                                    // only receives CustomerIDNote from column J.
                                    if (fac == null)
                                    {
                                        fac = new CEFacility865();

                                        // Goes to column 1
                                        fac.MedicareID = safeToString(activeValues[0, 0]);

                                        // Goes to column 2
                                        fac.CustomerID = safeToString(activeValues[0, 1]);

                                        // Goes to column 3
                                        fac.CustomerIDFinal = safeToString(activeValues[0, 2]);

                                        // Goes to column 4
                                        fac.NameOld = facilityNameOld;

                                        // Goes to column 5
                                        fac.Name = facilityName;

                                        // Goes to column 6
                                        fac.Address = safeToString(activeValues[0, 5]);

                                        // Goes to column 7
                                        fac.City = city;
                                        fac.CityID = city.CityID;

                                        fac.State = state;

                                        // The object returned by Save replaces fac, and its
                                        // FacilityID is copied into every estimate record built
                                        // below.
                                        fac = CSCFacility865.Instance().Save(CAppManager.AppSettings, fac, "New Facility - " + facilityName);
                                        allFacility.Add(fac);
                                    }

                                    fac.CustomerIDNote = safeToString(activeValues[0, 9]);


                                    CEFacilityGeneralEstimate865 drgGeneral = new CEFacilityGeneralEstimate865();
                                    
                                    drgGeneral.FacilityID = fac.FacilityID;
                                    // The general estimate's year comes from header index 159, the
                                    // same year used for the second record of each cost group
                                    // pair.
                                    drgGeneral.Year = CLibraryUtils.ForceInt(headValues[0, 159]);
                                    decimal dshAdjustment;
                                    // The DSH adjustment at index 173 is parsed with
                                    // decimal.TryParse using the current culture. Blank or
                                    // non-numeric text stores null instead of throwing, unlike the
                                    // Convert.ToDecimal reads elsewhere.
                                    Boolean successfulParse = decimal.TryParse(safeToString(activeValues[0, 173]), out dshAdjustment);

                                    if (successfulParse)
                                    {
                                        drgGeneral.DSHAdjustment = dshAdjustment;
                                    }
                                    else
                                    {
                                        drgGeneral.DSHAdjustment = null;
                                    }

                                    // 20 DRG types times 4 years gives 80 estimate slots. The slot
                                    // for type index k and year i is k*4+i; for example, k=3 and
                                    // i=2 is slot 14.
                                    CEFacilityDRGType865[] drg = new CEFacilityDRGType865[20];
                                    CEFacilityDRGTypeEstimate865[] estimateMany = new CEFacilityDRGTypeEstimate865[80];

                                    // Loops through each DRG (1 to 20), and finds its respective data
                                    for (int k = 0; k < 20; k++)
                                    {

                                        // Starts with a fresh record for type k+1 and replaces it
                                        // with any stored record for the same facility and type.
                                        // If several stored records match, the last one wins.
                                        drg[k] = new CEFacilityDRGType865();
                                        drg[k].DRGTypeID = k + 1;
                                        drg[k].FacilityID = fac.FacilityID;

                                        foreach (CEFacilityDRGType865 drgDes in allDRGType)
                                        {
                                            if (drgDes.FacilityID == drg[0].FacilityID && drgDes.DRGTypeID == drg[k].DRGTypeID)
                                            {
                                                drg[k] = drgDes;
                                            }

                                        }

                                        // A new DRG type gets its key before its estimates take it
                                        CSCFacilityDRGType865.Instance().Save(CAppManager.AppSettings, drg[k], "", true);

                                        // Each DRG type has four adjacent year columns starting at
                                        // its own offset, and the year is read from the header
                                        // cell over the cost column. Example: k=1 (type 2) with
                                        // i=0 reads cost from index 16, units from index 31 and
                                        // the year from headValues[0, 16]. Only types 2, 3, 4, 6,
                                        // 8, 10, 12 and 14 read a units column; the others store
                                        // null.
                                        for (int i = 0; i < 4; i++)
                                        {
                                            estimateMany[k * 4 + i] = new CEFacilityDRGTypeEstimate865();
                                            // Copies drg[k].FacilityDRGTypeID right after the save
                                            // above, so every estimate refers to the type record
                                            // of this facility.
                                            estimateMany[k * 4 + i].FacilityDRGTypeID = drg[k].FacilityDRGTypeID;

                                            switch (k + 1)
                                            {
                                                case 1:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 10 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 10 + i]);
                                                    break;
                                                case 2:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 16 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = CLibraryUtils.ForceInt(activeValues[0, 31 + i]);
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 16 + i]);
                                                    break;
                                                case 3:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 21 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = CLibraryUtils.ForceInt(activeValues[0, 36 + i]);
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 21 + i]);
                                                    break;
                                                case 4:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 26 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = CLibraryUtils.ForceInt(activeValues[0, 41 + i]);
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 26 + i]);
                                                    break;
                                                case 5:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 46 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 46 + i]);
                                                    break;
                                                case 6:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 52 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = CLibraryUtils.ForceInt(activeValues[0, 57 + i]);
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 52 + i]);
                                                    break;
                                                case 7:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 62 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 62 + i]);
                                                    break;
                                                case 8:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 68 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = CLibraryUtils.ForceInt(activeValues[0, 73 + i]);
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 68 + i]);
                                                    break;
                                                case 9:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 78 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 78 + i]);
                                                    break;
                                                case 10:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 84 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = CLibraryUtils.ForceInt(activeValues[0, 89 + i]);
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 84 + i]);
                                                    break;
                                                case 11:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 94 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 94 + i]);
                                                    break;
                                                case 12:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 100 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = CLibraryUtils.ForceInt(activeValues[0, 105 + i]);
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 100 + i]);
                                                    break;
                                                case 13:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 110 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 110 + i]);
                                                    break;
                                                case 14:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 115 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = CLibraryUtils.ForceInt(activeValues[0, 120 + i]);
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 115 + i]);
                                                    break;
                                                case 15:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 125 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 125 + i]);
                                                    break;
                                                case 16:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 131 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 131 + i]);
                                                    break;
                                                case 17:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 137 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 137 + i]);
                                                    break;
                                                case 18:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 143 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 143 + i]);
                                                    break;
                                                case 19:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 149 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 149 + i]);
                                                    break;
                                                case 20:
                                                    estimateMany[k * 4 + i].AverageCost = Convert.ToDecimal(activeValues[0, 155 + i]);
                                                    estimateMany[k * 4 + i].UnitSold = null;
                                                    estimateMany[k * 4 + i].Year = CLibraryUtils.ForceInt(headValues[0, 155 + i]);
                                                    break;

                                            }
                                        }
                                        // Sets the Drg Note for this DRG
                                        if (drg[k].DRGTypeID == 1)
                                        {
                                            drg[k].Note = safeToString(activeValues[0, 15]);
                                        }
                                        else if (k == 14)
                                        {
                                            drg[k].Note = safeToString(activeValues[0, 130]);
                                        }
                                        else if (k > 14)
                                        {
                                            drg[k].Note = safeToString(activeValues[0, 136 + 6 * (k - 15)]);
                                        }
                                        else if (k > 5)
                                        {
                                            drg[k].Note = safeToString(activeValues[0, 51 + (k - 6) * 16]);
                                        }
                                        else
                                        {
                                            drg[k].Note = null;
                                        }

                                    }
                                    // End of one DRG loop

                                    //Finding the cost groups
                                    CEFacilityCostGroupEstimate865[] cost = new CEFacilityCostGroupEstimate865[4];
                                    for (int i = 0; i < 4; i++)
                                    {
                                        cost[i] = new CEFacilityCostGroupEstimate865();
                                    }

                                    // Builds four cost group records: groups 1 and 2, each for the
                                    // two header years at indices 158 and 159. Each pair reads
                                    // adjacent columns. Group 1 uses adjustment 161/162, rank
                                    // 163/164 and quartile 165/166. Group 2 uses 167/168, 169/170
                                    // and 171/172.
                                    cost[0].CostGroupID = 1;
                                    cost[0].Adjustment = Convert.ToDecimal(activeValues[0, 161]);
                                    cost[0].Year = CLibraryUtils.ForceInt(headValues[0, 158]);
                                    cost[0].Rank = CLibraryUtils.ForceInt(activeValues[0, 163]);
                                    cost[0].Quartile = safeToString(activeValues[0, 165]);
                                    cost[0].FacilityID = fac.FacilityID;

                                    cost[1].CostGroupID = 1;
                                    cost[1].Adjustment = Convert.ToDecimal(activeValues[0, 162]);
                                    cost[1].Year = CLibraryUtils.ForceInt(headValues[0, 159]);
                                    cost[1].Rank = CLibraryUtils.ForceInt(activeValues[0, 164]);
                                    cost[1].Quartile = safeToString(activeValues[0, 166]);
                                    cost[1].FacilityID = fac.FacilityID;

                                    cost[2].CostGroupID = 2;
                                    cost[2].Adjustment = Convert.ToDecimal(activeValues[0, 167]);
                                    cost[2].Year = CLibraryUtils.ForceInt(headValues[0, 158]);
                                    cost[2].Rank = CLibraryUtils.ForceInt(activeValues[0, 169]);
                                    cost[2].Quartile = safeToString(activeValues[0, 171]);
                                    cost[2].FacilityID = fac.FacilityID;

                                    cost[3].CostGroupID = 2;
                                    cost[3].Adjustment = Convert.ToDecimal(activeValues[0, 168]);
                                    cost[3].Year = CLibraryUtils.ForceInt(headValues[0, 159]);
                                    cost[3].Rank = CLibraryUtils.ForceInt(activeValues[0, 170]);
                                    cost[3].Quartile = safeToString(activeValues[0, 172]);
                                    cost[3].FacilityID = fac.FacilityID;


                                    // Updates estimates if already exist
                                    for (int k = 0; k < 80; k++)
                                    {
                                        // Each slot takes the TransactionID of a stored estimate
                                        // with the same year and FacilityDRGTypeID; if several
                                        // match, the last one wins. A slot with no match keeps its
                                        // default before being saved.
                                        foreach (CEFacilityDRGTypeEstimate865 estimateOld in allDRGTypeEstimate)
                                        {
                                            if (estimateMany[k].Year == estimateOld.Year && estimateMany[k].FacilityDRGTypeID == estimateOld.FacilityDRGTypeID)
                                            {
                                                estimateMany[k].TransactionID = estimateOld.TransactionID;
                                            }
                                        }
                                        CSCFacilityDRGTypeEstimate865.Instance().Save(CAppManager.AppSettings, estimateMany[k], "",true);
                                    }


                                    // Updates cost groups if already exist
                                    for (int i = 0; i < 4; i++)
                                    {
                                        // Cost groups are matched on facility, year and group ID
                                        // before each one is saved.
                                        foreach (CEFacilityCostGroupEstimate865 costOld in allFacilityCostGroupEstimate)
                                        {
                                            if (costOld.FacilityID == cost[i].FacilityID && costOld.Year == cost[i].Year && costOld.CostGroupID == cost[i].CostGroupID)
                                            {
                                                cost[i].TransactionID = costOld.TransactionID;
                                            }
                                        }
                                        CSCFacilityCostGroupEstimate865.Instance().Save(CAppManager.AppSettings, cost[i], "",true);
                                    }

                                    // Saves all DRGs under facility
                                    for (int k = 0; k < 20; k++)
                                    {
                                        // This second save of each DRG type writes the notes that
                                        // were set after the first save in the DRG loop.
                                        CSCFacilityDRGType865.Instance().Save(CAppManager.AppSettings, drg[k], "",true);
                                    }

                                    // Saves the Ratios
                                    foreach (CEFacilityGeneralEstimate865 drgGeneralOld in allFacilityGeneralEstimate)
                                    {
                                        // The general estimate is matched on facility and year,
                                        // and it takes the stored TransactionID.
                                        if (drgGeneral.FacilityID == drgGeneralOld.FacilityID && drgGeneral.Year == drgGeneralOld.Year)
                                        {
                                            drgGeneral.TransactionID = drgGeneralOld.TransactionID;
                                        }
                                    }


                                    // The new child records are attached to the facility before it
                                    // is saved. The general estimate is saved on its own first,
                                    // then the facility.
                                    fac.Estimates = estimateMany;
                                    fac.FacilityDRG_Types = drg;
                                    fac.CostGroupEstimates = cost;
                                    fac.GeneralEstimate = drgGeneral;

                                    CSCFacilityGeneralEstimate865.Instance().Save(CAppManager.AppSettings, drgGeneral, "");
                                    CSCFacility865.Instance().Save(CAppManager.AppSettings, fac, "Facility Update - " + fac.Name);

                                    // End of one facility
                                }

                                // The next row is loaded only while the current row had data. pos
                                // was already increased at the top of the pass.
                                if (bTest == true)
                                {
                                    active = ws.Range.EntireRow["A" + pos + ":FS" + pos];
                                }
                            } while (bTest == true);
                            // End of loop of all facilities


                            StatusLabel.ControlStyle.ForeColor = Color.White;
                            StatusLabel.Text = "File Uploaded, Database Updated.";
                        }
                    }
                    else
                        StatusLabel.Text = "Rejected. Files must be under 20MB.";
                }
                else
                {
                    StatusLabel.ControlStyle.ForeColor = Color.Red;
                    StatusLabel.Text = "Rejected. Only XLSX/XLS files are accepted!";
                }
            }
            catch (Exception ex)
            {
                StatusLabel.ControlStyle.ForeColor = Color.Red;
                StatusLabel.Text = "Error: The file could not be uploaded. The following error occured: " + ex.Message;
            }

        }

        // Re-enables both controls on every path that reaches the end of the method. The toggle
        // return and the other early returns skip this line.
        UploadButton.Enabled = true;
        FileUploadControl.Enabled = true;

    }

    /// <summary>
    /// Controls bound by ID to the page markup. The code reads and changes them directly.
    /// </summary>
    protected global::System.Web.UI.WebControls.Button TemplateDL;

    protected global::System.Web.UI.WebControls.FileUpload FileUploadControl;

    protected global::System.Web.UI.WebControls.Button UploadButton;

    protected global::System.Web.UI.WebControls.Label StatusLabel;

    /// <summary>
    /// Wraps the status area. Its visibility is switched while StatusLabel carries the text and
    /// colour.
    /// </summary>
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl Status;

    protected global::System.Web.UI.HtmlControls.HtmlForm modelImport;
}
