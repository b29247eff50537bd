/*
 * Holds project publishing details as editable strings for a window and turns them back into a
 * ProjectPublishingInformation on request. The constructor copies each value from an existing
 * record and renders the optional approval date as yyyy-MM-dd text. TryCreate is the only way
 * back. It parses the date text, passes every field to the record's constructor, and reports any
 * rejection through Status instead of throwing. Callers check the return value and show Status
 * when it is false.
 */
using System.Globalization;

using TordaVel.Core.Projects;

namespace TordaVel.UI.ViewModels;

public sealed class ProjectInformationWindowViewModel : ObservableObject
{
    private string projectName;
    private string projectNumber;
    private string projectDesignation;
    private string siteAddress;
    private string clientName;
    private string firmName;
    private string designerName;
    private string checkerName;
    private string architectEngineerName;
    private string professionalLicenseNumber;
    private string permitNumber;
    private string jurisdictionReferenceNumber;
    private string approvalDate;
    private string signatureImagePath;
    private string sealImagePath;
    private string copyrightNotice;
    /// <summary>
    /// Starts empty so no message shows until TryCreate fails. It is the only field not filled from
    /// the record.
    /// </summary>
    private string status = "";

    public ProjectInformationWindowViewModel(ProjectPublishingInformation information)
    {
        ArgumentNullException.ThrowIfNull(information);
        projectName = information.ProjectName;
        projectNumber = information.ProjectNumber;
        projectDesignation = information.ProjectDesignation;
        siteAddress = information.SiteAddress;
        clientName = information.ClientName;
        firmName = information.FirmName;
        designerName = information.DesignerName;
        checkerName = information.CheckerName;
        architectEngineerName = information.ArchitectEngineerName;
        professionalLicenseNumber = information.ProfessionalLicenseNumber;
        permitNumber = information.PermitNumber;
        jurisdictionReferenceNumber = information.JurisdictionReferenceNumber;
        // A missing date becomes an empty string. The invariant culture and the same yyyy-MM-dd
        // pattern that TryCreate parses let an unedited date pass that parse unchanged.
        approvalDate = information.ApprovalDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        signatureImagePath = information.SignatureImagePath;
        sealImagePath = information.SealImagePath;
        copyrightNotice = information.CopyrightNotice;
    }

    public string ProjectName
    {
        get => projectName;
        set => SetProperty(ref projectName, value);
    }

    public string ProjectNumber
    {
        get => projectNumber;
        set => SetProperty(ref projectNumber, value);
    }

    public string ProjectDesignation
    {
        get => projectDesignation;
        set => SetProperty(ref projectDesignation, value);
    }

    public string SiteAddress
    {
        get => siteAddress;
        set => SetProperty(ref siteAddress, value);
    }

    public string ClientName
    {
        get => clientName;
        set => SetProperty(ref clientName, value);
    }

    public string FirmName
    {
        get => firmName;
        set => SetProperty(ref firmName, value);
    }

    public string DesignerName
    {
        get => designerName;
        set => SetProperty(ref designerName, value);
    }

    public string CheckerName
    {
        get => checkerName;
        set => SetProperty(ref checkerName, value);
    }

    public string ArchitectEngineerName
    {
        get => architectEngineerName;
        set => SetProperty(ref architectEngineerName, value);
    }

    public string ProfessionalLicenseNumber
    {
        get => professionalLicenseNumber;
        set => SetProperty(ref professionalLicenseNumber, value);
    }

    public string PermitNumber
    {
        get => permitNumber;
        set => SetProperty(ref permitNumber, value);
    }

    public string JurisdictionReferenceNumber
    {
        get => jurisdictionReferenceNumber;
        set => SetProperty(ref jurisdictionReferenceNumber, value);
    }

    /// <summary>
    /// Kept as free text so the window can hold partial or invalid input; it is checked only when
    /// TryCreate runs.
    /// </summary>
    public string ApprovalDate
    {
        get => approvalDate;
        set => SetProperty(ref approvalDate, value);
    }

    public string SignatureImagePath
    {
        get => signatureImagePath;
        set => SetProperty(ref signatureImagePath, value);
    }

    public string SealImagePath
    {
        get => sealImagePath;
        set => SetProperty(ref sealImagePath, value);
    }

    public string CopyrightNotice
    {
        get => copyrightNotice;
        set => SetProperty(ref copyrightNotice, value);
    }

    public string Status
    {
        get => status;
        // Only TryCreate writes the message, so the view can read it but not set it.
        private set => SetProperty(ref status, value);
    }

    public bool TryCreate(out ProjectPublishingInformation information)
    {
        // Blank or whitespace-only date text means no approval date rather than an error.
        DateOnly? approval = null;
        if (!string.IsNullOrWhiteSpace(ApprovalDate))
        {
            // Surrounding spaces are trimmed, but the pattern is exact, so text with one-digit
            // months or slashes fails here.
            if (!DateOnly.TryParseExact(
                    ApprovalDate.Trim(),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsedApproval))
            {
                Status = "Approval date must use YYYY-MM-DD format.";
                // The out value gets the Empty instance on every failure path, so callers must use
                // it only when the method returns true.
                information = ProjectPublishingInformation.Empty;
                return false;
            }

            approval = parsedApproval;
        }

        try
        {
            // The other fields are passed exactly as typed, untrimmed, and any checking of them is
            // left to the record's constructor.
            information = new ProjectPublishingInformation(
                ProjectName,
                ProjectNumber,
                ProjectDesignation,
                SiteAddress,
                ClientName,
                FirmName,
                DesignerName,
                CheckerName,
                ArchitectEngineerName,
                ProfessionalLicenseNumber,
                PermitNumber,
                JurisdictionReferenceNumber,
                approval,
                SignatureImagePath,
                SealImagePath,
                CopyrightNotice);
            // Clears a message left by an earlier failed attempt.
            Status = "";
            return true;
        }
        catch (ArgumentException exception)
        {
            // Only an ArgumentException from the constructor becomes the status text; other
            // exception types are not caught and reach the caller.
            Status = exception.Message;
            information = ProjectPublishingInformation.Empty;
            return false;
        }
    }
}
