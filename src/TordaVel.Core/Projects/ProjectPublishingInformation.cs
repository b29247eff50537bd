/*
 * Holds the publishing fields as one immutable record. The constructor insists on a non-null value
 * for every text field, while the approval date may be null. Empty supplies a starting value with
 * every text field blank and no date. Changes are made through with copies from an existing
 * instance.
 */
namespace TordaVel.Core.Projects;

/// <summary>
/// The publishing fields a project carries onto title blocks, sheets and reports. Text fields are
/// never null (blank means not set); a null approval date means not approved yet. A null text
/// field throws ArgumentNullException, which the project information window shows.
/// </summary>
public sealed record ProjectPublishingInformation
{
    /// <summary>
    /// The arguments are positional and must follow the constructor's order: the null in thirteenth
    /// place is the approval date, and the fifteen empty strings fill every text field.
    /// </summary>
    public static ProjectPublishingInformation Empty { get; } = new(
        string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, null, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// The parameter order here is the order Empty and every other positional call must follow. A
    /// mistake between two string parameters would not be caught by the compiler.
    /// </summary>
    public ProjectPublishingInformation(
        string projectName,
        string projectNumber,
        string projectDesignation,
        string siteAddress,
        string clientName,
        string firmName,
        string designerName,
        string checkerName,
        string architectEngineerName,
        string professionalLicenseNumber,
        string permitNumber,
        string jurisdictionReferenceNumber,
        DateOnly? approvalDate,
        string signatureImagePath,
        string sealImagePath,
        string copyrightNotice)
    {
        // Fields are checked in parameter order, so the exception names the first null argument,
        // and assignments made before it are discarded with the unfinished object.
        ProjectName = projectName ?? throw new ArgumentNullException(nameof(projectName));
        ProjectNumber = projectNumber ?? throw new ArgumentNullException(nameof(projectNumber));
        ProjectDesignation = projectDesignation ?? throw new ArgumentNullException(nameof(projectDesignation));
        SiteAddress = siteAddress ?? throw new ArgumentNullException(nameof(siteAddress));
        ClientName = clientName ?? throw new ArgumentNullException(nameof(clientName));
        FirmName = firmName ?? throw new ArgumentNullException(nameof(firmName));
        DesignerName = designerName ?? throw new ArgumentNullException(nameof(designerName));
        CheckerName = checkerName ?? throw new ArgumentNullException(nameof(checkerName));
        ArchitectEngineerName = architectEngineerName ?? throw new ArgumentNullException(nameof(architectEngineerName));
        ProfessionalLicenseNumber = professionalLicenseNumber ?? throw new ArgumentNullException(nameof(professionalLicenseNumber));
        PermitNumber = permitNumber ?? throw new ArgumentNullException(nameof(permitNumber));
        JurisdictionReferenceNumber = jurisdictionReferenceNumber ?? throw new ArgumentNullException(nameof(jurisdictionReferenceNumber));
        // The approval date is the only field with no null check, because null stands for not
        // approved.
        ApprovalDate = approvalDate;
        SignatureImagePath = signatureImagePath ?? throw new ArgumentNullException(nameof(signatureImagePath));
        SealImagePath = sealImagePath ?? throw new ArgumentNullException(nameof(sealImagePath));
        CopyrightNotice = copyrightNotice ?? throw new ArgumentNullException(nameof(copyrightNotice));
    }

    public string ProjectName { get; init; }

    public string ProjectNumber { get; init; }

    public string ProjectDesignation { get; init; }

    public string SiteAddress { get; init; }

    public string ClientName { get; init; }

    public string FirmName { get; init; }

    public string DesignerName { get; init; }

    public string CheckerName { get; init; }

    public string ArchitectEngineerName { get; init; }

    public string ProfessionalLicenseNumber { get; init; }

    public string PermitNumber { get; init; }

    public string JurisdictionReferenceNumber { get; init; }

    public DateOnly? ApprovalDate { get; init; }

    public string SignatureImagePath { get; init; }

    public string SealImagePath { get; init; }

    public string CopyrightNotice { get; init; }
}
