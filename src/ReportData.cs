/// <summary>
/// Holds identifiers and recording timing for a report; the constructor sets every string property
/// to empty so none starts as null, while the doubles start at zero.
/// </summary>
public class ReportData
{

    public ReportData()
    {
        PatientID = string.Empty;
        StudyID = string.Empty;
        DeviceID = string.Empty;
        IDList = string.Empty;
    }
    public string PatientID { get; set; }

    public string StudyID { get; set; }
    public string DeviceID { get; set; }
    public string IDList { get; set; }
    public double TotalRecordingTime { get; set; }
    public double PhysicalStartDateEncoded { get; set; }
    public double PhysicalEndDateEncoded { get; set; }
}
