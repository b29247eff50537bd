/*
 * Edits the sheets of a blueprint publishing workspace (title-block revisions, viewports,
 * annotations and schedules), along with its structural grid, project revisions and drawing
 * issues, and runs PDF export, printing and preflight over the whole sheet set. Every committed
 * edit builds new sheet, grid or issue-control values and hands before/after snapshots to the
 * command history. Changed events from the workspace then rebuild the bound collections. Revision
 * rows, viewport rows and grid-axis rows are staged editor copies: changing them alters nothing
 * until Apply Sheet, Apply Viewport or Apply Grid runs. Selecting a sheet reloads those staged
 * rows and re-evaluates which commands are enabled. Template, export, print and title-block
 * lookups are asynchronous services, and each call blocks until it completes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using TordaVel.Reporting.Blueprints;
using TordaVel.UI.Services;
using DrawingViewport = TordaVel.Reporting.Blueprints.DrawingViewport;

namespace TordaVel.UI.ViewModels;

public sealed class BlueprintSheetEditorViewModel : ObservableObject
{
    /// <summary>
    /// Single source of truth for sheets, grid, revisions and issues; the collections below are
    /// display copies rebuilt from it on every Changed event.
    /// </summary>
    private readonly BlueprintPublishingWorkspace workspace;
    private readonly IBlueprintTemplateRepository templates;
    private readonly IBlueprintSheetFactory sheetFactory;
    /// <summary>
    /// Every committed edit goes through this history as a command carrying before and after
    /// states, so the change can be undone.
    /// </summary>
    private readonly ICommandHistory history;
    private readonly BuildingModelDocument model;
    private readonly RoomModel roomModel;
    private readonly IBlueprintScheduleService scheduleService;
    private readonly IBlueprintIssueControlService issueControlService;
    private readonly IBlueprintExportService exportService;
    private readonly IFileDialogService fileDialogService;
    private readonly IBlueprintExportNotificationService exportNotificationService;
    private readonly IBlueprintPrintService printService;
    private readonly IBlueprintPreflightService preflightService;
    private readonly IAnalysisResultsService analysisResultsService;
    private readonly TordaVel.Core.Configuration.ApplicationPaths paths;

    /// <summary>
    /// The sheet that staged rows, sheet-level commands and content edits all act on; most commands
    /// are disabled while it is null.
    /// </summary>
    private BlueprintSheet? selectedSheet;
    private BlueprintSheetTemplate? selectedTemplate;
    private PrintStyle? selectedPrintStyle;
    private RevisionEditorRow? selectedRevision;
    private ViewportEditorRow? selectedViewport;
    private GridAxisEditorRow? selectedGridAxis;
    /// <summary>
    /// Shared by detail viewports and element-tag annotations, which both need a single model
    /// element to point at.
    /// </summary>
    private BuildingElement? selectedDetailElement;
    private AnnotationEditorItem? selectedAnnotation;
    private PlacedBlueprintSchedule? selectedSchedule;
    /// <summary>
    /// Chooses which annotation class AddAnnotation builds; the text, key and target-sheet fields
    /// are read differently for each kind.
    /// </summary>
    private AnnotationCreationKind annotationKind;
    private BlueprintRevision? selectedProjectRevision;
    private BlueprintDrawingIssue? selectedDrawingIssue;
    /// <summary>
    /// Status given to the next project revision; it is independent of issueStatus, which is used
    /// only for drawing issues.
    /// </summary>
    private DrawingIssueStatus revisionStatus;
    private DrawingIssueStatus issueStatus;
    private bool printSelectedSheetOnly;
    private GridDimensionUnit gridDimensionUnit;
    /// <summary>
    /// Editable copies of the selected sheet's number and title; LoadSelection fills them and
    /// ApplySheet writes them back.
    /// </summary>
    private string sheetNumber = "";
    private string drawingTitle = "";
    /// <summary>
    /// Status doubles as the user-facing result message; every command overwrites it with either
    /// its own name or a rejection reason.
    /// </summary>
    private string status = "Add a sheet to begin.";
    private string annotationText = "General note";
    private string annotationKey = "1";
    /// <summary>
    /// Sheet number written into elevation, section and detail reference annotations.
    /// </summary>
    private string annotationTargetSheet = "A1.01";
    /// <summary>
    /// Annotation and schedule placement is entered as text and parsed in AnnotationBounds: X and Y
    /// accept any finite number, width and height only positive ones.
    /// </summary>
    private string annotationX = "20";
    private string annotationY = "20";
    private string annotationWidth = "60";
    private string annotationHeight = "15";
    private BlueprintScheduleKind scheduleKind = BlueprintScheduleKind.Door;
    private string revisionDesignation = "1";
    private string revisionDescription = "Drawing revision";
    /// <summary>
    /// The author and issuer default to the current operating-system user name.
    /// </summary>
    private string revisionAuthor = Environment.UserName;
    private string revisionIssuedBy = Environment.UserName;
    /// <summary>
    /// Formatted with the same pattern and culture that AddProjectRevision uses for parsing, so the
    /// default always parses.
    /// </summary>
    private string revisionDate = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private string issueName = "Drawing Issue";
    private string issueReference = "";
    /// <summary>
    /// Passed as a print-request option; true by default.
    /// </summary>
    private bool printAtActualSize = true;
    /// <summary>
    /// Grid spacing stays text until GenerateGrid runs ParsePositive on it, so entry values that
    /// are not valid numbers are reported there rather than at binding.
    /// </summary>
    private string horizontalGridSpacing = "4";
    private string verticalGridSpacing = "4";

    public BlueprintSheetEditorViewModel(
        BlueprintPublishingWorkspace workspace,
        IBlueprintTemplateRepository templates,
        IBlueprintSheetFactory sheetFactory,
        ICommandHistory history,
        BuildingModelDocument model,
        RoomModel roomModel,
        IBlueprintScheduleService scheduleService,
        IBlueprintIssueControlService issueControlService,
        IBlueprintExportService exportService,
        IFileDialogService fileDialogService,
        IBlueprintExportNotificationService exportNotificationService,
        IBlueprintPrintService printService,
        IBlueprintPreflightService preflightService,
        IAnalysisResultsService analysisResultsService,
        TordaVel.Core.Configuration.ApplicationPaths paths)
    {
        // Every dependency is mandatory; a null is rejected at construction instead of failing
        // later inside a command.
        this.workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        this.templates = templates ?? throw new ArgumentNullException(nameof(templates));
        this.sheetFactory = sheetFactory ?? throw new ArgumentNullException(nameof(sheetFactory));
        this.history = history ?? throw new ArgumentNullException(nameof(history));
        this.model = model ?? throw new ArgumentNullException(nameof(model));
        this.roomModel = roomModel ?? throw new ArgumentNullException(nameof(roomModel));
        this.scheduleService = scheduleService ?? throw new ArgumentNullException(nameof(scheduleService));
        this.issueControlService = issueControlService ?? throw new ArgumentNullException(nameof(issueControlService));
        this.exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
        this.fileDialogService = fileDialogService ?? throw new ArgumentNullException(nameof(fileDialogService));
        this.exportNotificationService = exportNotificationService ?? throw new ArgumentNullException(nameof(exportNotificationService));
        this.printService = printService ?? throw new ArgumentNullException(nameof(printService));
        this.preflightService = preflightService ?? throw new ArgumentNullException(nameof(preflightService));
        this.analysisResultsService = analysisResultsService ?? throw new ArgumentNullException(nameof(analysisResultsService));
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));

        // Templates and print styles load once and block synchronously. They must exist before the
        // commands below, because AddSheet's predicate and several fallbacks read SheetTemplates.
        SheetTemplates = new ObservableCollection<BlueprintSheetTemplate>(templates.GetSheetTemplatesAsync().GetAwaiter().GetResult());
        PrintStyles = new ObservableCollection<PrintStyle>(templates.GetPrintStylesAsync().GetAwaiter().GetResult());
        // These setters run before ApplySheetCommand is assigned, which is why the
        // SelectedTemplate setter uses a null-conditional call on that command.
        SelectedTemplate = SheetTemplates.FirstOrDefault();
        SelectedPrintStyle = PrintStyles.FirstOrDefault();
        Sheets = new ObservableCollection<BlueprintSheet>();
        Revisions = new ObservableCollection<RevisionEditorRow>();
        Viewports = new ObservableCollection<ViewportEditorRow>();
        GridAxes = new ObservableCollection<GridAxisEditorRow>();
        Annotations = new ObservableCollection<AnnotationEditorItem>();
        Schedules = new ObservableCollection<PlacedBlueprintSchedule>();
        ProjectRevisionItems = new ObservableCollection<BlueprintRevision>();
        DrawingIssueItems = new ObservableCollection<BlueprintDrawingIssue>();
        // Each command's predicate mirrors the precondition its handler relies on. AddSheet, for
        // example, indexes SheetTemplates[0], and the sheet handlers dereference SelectedSheet
        // with the null-forgiving operator.
        AddSheetCommand = new RelayCommand(AddSheet, () => SheetTemplates.Count > 0);
        DuplicateSheetCommand = new RelayCommand(DuplicateSheet, () => SelectedSheet is not null);
        DeleteSheetCommand = new RelayCommand(DeleteSheet, () => SelectedSheet is not null);
        // Up moves toward the start of the list (offset -1) and down toward the end (offset +1);
        // CanMove rejects offsets that would leave the list.
        MoveSheetUpCommand = new RelayCommand(() => MoveSheet(-1), () => CanMove(-1));
        MoveSheetDownCommand = new RelayCommand(() => MoveSheet(1), () => CanMove(1));
        ApplySheetCommand = new RelayCommand(ApplySheet, () => SelectedSheet is not null && SelectedTemplate is not null);
        AddRevisionCommand = new RelayCommand(AddRevision, () => SelectedSheet is not null);
        DeleteRevisionCommand = new RelayCommand(DeleteRevision, () => SelectedRevision is not null);
        // Floor-plan, elevation and section viewports need model elements, because their bounds
        // calculations throw on an empty element set.
        AddViewportCommand = new RelayCommand(AddViewport, () => SelectedSheet is not null && model.Elements.Count > 0);
        AddElevationViewportCommand = new RelayCommand(() => AddOrthographicViewport(BlueprintViewKind.Elevation), () => SelectedSheet is not null && model.Elements.Count > 0);
        AddSectionViewportCommand = new RelayCommand(() => AddOrthographicViewport(BlueprintViewKind.Section), () => SelectedSheet is not null && model.Elements.Count > 0);
        // A detail viewport targets one element, so it is enabled only when a detail element is
        // selected.
        AddDetailViewportCommand = new RelayCommand(() => AddOrthographicViewport(BlueprintViewKind.Detail), () => SelectedSheet is not null && SelectedDetailElement is not null);
        DeleteViewportCommand = new RelayCommand(DeleteViewport, () => SelectedViewport is not null);
        ApplyViewportCommand = new RelayCommand(ApplyViewport, () => SelectedViewport is not null);
        GenerateGridCommand = new RelayCommand(GenerateGrid, () => model.Elements.Count > 0);
        // Built without a CanExecute predicate; applying an empty axis list is passed to the grid
        // constructor as is.
        ApplyGridCommand = new RelayCommand(ApplyGrid);
        // A new axis needs extents from either the model or the existing grid; BoundsFromGrid
        // throws when both are empty.
        AddGridAxisCommand = new RelayCommand(AddGridAxis, () => model.Elements.Count > 0 || workspace.StructuralGrid.Axes.Count > 0);
        DeleteGridAxisCommand = new RelayCommand(DeleteGridAxis, () => SelectedGridAxis is not null);
        AddAnnotationCommand = new RelayCommand(AddAnnotation, () => SelectedSheet is not null);
        DeleteAnnotationCommand = new RelayCommand(DeleteAnnotation, () => SelectedAnnotation is not null);
        AddScheduleCommand = new RelayCommand(AddSchedule, () => SelectedSheet is not null);
        DeleteScheduleCommand = new RelayCommand(DeleteSchedule, () => SelectedSchedule is not null);
        AddProjectRevisionCommand = new RelayCommand(AddProjectRevision, () => SelectedSheet is not null);
        DeleteProjectRevisionCommand = new RelayCommand(DeleteProjectRevision, () => SelectedProjectRevision is not null);
        CreateDrawingIssueCommand = new RelayCommand(CreateDrawingIssue, () => SelectedSheet is not null);
        DeleteDrawingIssueCommand = new RelayCommand(DeleteDrawingIssue, () => SelectedDrawingIssue is not null);
        // Export, print and preflight act on the whole workspace, so they depend on workspace
        // sheets and not on the current selection.
        ExportPdfCommand = new RelayCommand(ExportPdf, () => workspace.Sheets.Count > 0);
        PrintCommand = new RelayCommand(Print, () => workspace.Sheets.Count > 0);
        RunPreflightCommand = new RelayCommand(RunPreflight, () => workspace.Sheets.Count > 0);
        // Undo, redo and direct commits all surface here. The handler refreshes the sheet list and
        // the pass-through properties, then rebuilds the staged grid rows and the issue-control
        // lists from the workspace.
        workspace.Changed += (_, _) =>
        {
            ReloadSheets();
            OnPropertyChanged(nameof(ProjectInformation));
            OnPropertyChanged(nameof(StructuralGrid));
            OnPropertyChanged(nameof(ProjectRevisions));
            OnPropertyChanged(nameof(DrawingIssues));
            LoadGrid();
            LoadIssueControl();
        };
        // Initial population uses the same reload steps as the Changed handler, so the view starts
        // in sync with the workspace.
        ReloadSheets();
        LoadGrid();
        LoadIssueControl();
    }

    public ObservableCollection<BlueprintSheet> Sheets { get; }
    public ObservableCollection<BlueprintSheetTemplate> SheetTemplates { get; }
    public ObservableCollection<PrintStyle> PrintStyles { get; }
    public ObservableCollection<RevisionEditorRow> Revisions { get; }
    public ObservableCollection<ViewportEditorRow> Viewports { get; }
    public ObservableCollection<GridAxisEditorRow> GridAxes { get; }
    public ObservableCollection<AnnotationEditorItem> Annotations { get; }
    public ObservableCollection<PlacedBlueprintSchedule> Schedules { get; }
    /// <summary>
    /// The integer is the scale ratio implied by each label: at 1/16 inch per foot, 12 inches
    /// divided by 1/16 gives 192, and at 1/2 inch per foot, 12 / 0.5 gives 24.
    /// </summary>
    public IReadOnlyList<ViewportScale> AvailableScales { get; } = new[]
    {
        new ViewportScale(192, "1/16\" = 1'-0\""),
        new ViewportScale(96, "1/8\" = 1'-0\""), ViewportScale.ArchitecturalQuarterInch,
        new ViewportScale(24, "1/2\" = 1'-0\""), new ViewportScale(200, "1:200"),
        new ViewportScale(100, "1:100"), ViewportScale.MetricOneToFifty, new ViewportScale(20, "1:20")
    };

    /// <summary>
    /// Enum lists for pickers; each one includes every declared value of its enum.
    /// </summary>
    public IReadOnlyList<GridDimensionUnit> GridDimensionUnits { get; } = Enum.GetValues<GridDimensionUnit>();
    public IReadOnlyList<AnnotationCreationKind> AnnotationKinds { get; } = Enum.GetValues<AnnotationCreationKind>();
    public IReadOnlyList<BlueprintScheduleKind> ScheduleKinds { get; } = Enum.GetValues<BlueprintScheduleKind>();
    public ObservableCollection<BlueprintRevision> ProjectRevisionItems { get; }
    public IReadOnlyList<DrawingIssueStatus> DrawingIssueStatuses { get; } = Enum.GetValues<DrawingIssueStatus>();
    public ObservableCollection<BlueprintDrawingIssue> DrawingIssueItems { get; }

    /// <summary>
    /// Live views of the model and workspace. Change notifications are raised only for the four
    /// workspace properties, in the Changed handler.
    /// </summary>
    public IReadOnlyCollection<BuildingElement> ModelElements => model.Elements;
    public IReadOnlyList<BuildingLevel> BuildingLevels => model.Levels;
    public TordaVel.Core.Projects.ProjectPublishingInformation ProjectInformation => workspace.ProjectInformation;
    public StructuralGridSystem StructuralGrid => workspace.StructuralGrid;
    public IReadOnlyList<BlueprintRevision> ProjectRevisions => workspace.Revisions;
    public IReadOnlyList<BlueprintDrawingIssue> DrawingIssues => workspace.Issues;
    public BuildingElement? SelectedDetailElement
    {
        get => selectedDetailElement;
        set
        {
            // SetProperty returns false when the value is unchanged, so the command refresh is
            // skipped in that case.
            if (!SetProperty(ref selectedDetailElement, value)) return;
            ((RelayCommand)AddDetailViewportCommand).NotifyCanExecuteChanged();
        }
    }

    public ICommand AddSheetCommand { get; }
    public ICommand DuplicateSheetCommand { get; }
    public ICommand DeleteSheetCommand { get; }
    public ICommand MoveSheetUpCommand { get; }
    public ICommand MoveSheetDownCommand { get; }
    public ICommand ApplySheetCommand { get; }
    public ICommand AddRevisionCommand { get; }
    public ICommand DeleteRevisionCommand { get; }
    public ICommand AddViewportCommand { get; }
    public ICommand AddElevationViewportCommand { get; }
    public ICommand AddSectionViewportCommand { get; }
    public ICommand AddDetailViewportCommand { get; }
    public ICommand DeleteViewportCommand { get; }
    public ICommand ApplyViewportCommand { get; }
    public ICommand GenerateGridCommand { get; }
    public ICommand ApplyGridCommand { get; }
    public ICommand AddGridAxisCommand { get; }
    public ICommand DeleteGridAxisCommand { get; }
    public ICommand AddAnnotationCommand { get; }
    public ICommand DeleteAnnotationCommand { get; }
    public ICommand AddScheduleCommand { get; }
    public ICommand DeleteScheduleCommand { get; }
    public ICommand AddProjectRevisionCommand { get; }
    public ICommand DeleteProjectRevisionCommand { get; }
    public ICommand CreateDrawingIssueCommand { get; }
    public ICommand DeleteDrawingIssueCommand { get; }
    public ICommand ExportPdfCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand RunPreflightCommand { get; }

    /// <summary>
    /// Changing the sheet reloads all staged rows, which discards edits that have not been applied,
    /// and re-evaluates the commands that depend on the selection.
    /// </summary>
    public BlueprintSheet? SelectedSheet { get => selectedSheet; set { if (!SetProperty(ref selectedSheet, value)) return; LoadSelection(); NotifyCommandStates(); } }
    /// <summary>
    /// The null-conditional call is needed because the constructor assigns SelectedTemplate before
    /// ApplySheetCommand is created.
    /// </summary>
    public BlueprintSheetTemplate? SelectedTemplate { get => selectedTemplate; set { if (!SetProperty(ref selectedTemplate, value)) return; ((RelayCommand?)ApplySheetCommand)?.NotifyCanExecuteChanged(); } }
    public PrintStyle? SelectedPrintStyle { get => selectedPrintStyle; set => SetProperty(ref selectedPrintStyle, value); }
    public string SheetNumber { get => sheetNumber; set => SetProperty(ref sheetNumber, value); }
    public string DrawingTitle { get => drawingTitle; set => SetProperty(ref drawingTitle, value); }
    /// <summary>
    /// Only this view model writes Status; bindings can read it but not set it.
    /// </summary>
    public string Status { get => status; private set => SetProperty(ref status, value); }
    public string HorizontalGridSpacing { get => horizontalGridSpacing; set => SetProperty(ref horizontalGridSpacing, value); }
    public string VerticalGridSpacing { get => verticalGridSpacing; set => SetProperty(ref verticalGridSpacing, value); }
    public GridDimensionUnit GridDimensionUnit { get => gridDimensionUnit; set => SetProperty(ref gridDimensionUnit, value); }
    public AnnotationCreationKind AnnotationKind { get => annotationKind; set => SetProperty(ref annotationKind, value); }
    public string AnnotationText { get => annotationText; set => SetProperty(ref annotationText, value); }
    public string AnnotationKey { get => annotationKey; set => SetProperty(ref annotationKey, value); }
    public string AnnotationTargetSheet { get => annotationTargetSheet; set => SetProperty(ref annotationTargetSheet, value); }
    public string AnnotationX { get => annotationX; set => SetProperty(ref annotationX, value); }
    public string AnnotationY { get => annotationY; set => SetProperty(ref annotationY, value); }
    public string AnnotationWidth { get => annotationWidth; set => SetProperty(ref annotationWidth, value); }
    public string AnnotationHeight { get => annotationHeight; set => SetProperty(ref annotationHeight, value); }
    public BlueprintScheduleKind ScheduleKind { get => scheduleKind; set => SetProperty(ref scheduleKind, value); }
    public string RevisionDesignation { get => revisionDesignation; set => SetProperty(ref revisionDesignation, value); }
    public string RevisionDescription { get => revisionDescription; set => SetProperty(ref revisionDescription, value); }
    public string RevisionAuthor { get => revisionAuthor; set => SetProperty(ref revisionAuthor, value); }
    public string RevisionIssuedBy { get => revisionIssuedBy; set => SetProperty(ref revisionIssuedBy, value); }
    public string RevisionDate { get => revisionDate; set => SetProperty(ref revisionDate, value); }
    public DrawingIssueStatus RevisionStatus { get => revisionStatus; set => SetProperty(ref revisionStatus, value); }
    public string IssueName { get => issueName; set => SetProperty(ref issueName, value); }
    public string IssueReference { get => issueReference; set => SetProperty(ref issueReference, value); }
    public DrawingIssueStatus IssueStatus { get => issueStatus; set => SetProperty(ref issueStatus, value); }
    public bool PrintAtActualSize { get => printAtActualSize; set => SetProperty(ref printAtActualSize, value); }
    public bool PrintSelectedSheetOnly { get => printSelectedSheetOnly; set => SetProperty(ref printSelectedSheetOnly, value); }
    /// <summary>
    /// Each row-selection setter refreshes only the command that needs that row, so the delete and
    /// apply buttons follow the selection.
    /// </summary>
    public RevisionEditorRow? SelectedRevision { get => selectedRevision; set { if (!SetProperty(ref selectedRevision, value)) return; ((RelayCommand)DeleteRevisionCommand).NotifyCanExecuteChanged(); } }
    public ViewportEditorRow? SelectedViewport { get => selectedViewport; set { if (!SetProperty(ref selectedViewport, value)) return; ((RelayCommand)DeleteViewportCommand).NotifyCanExecuteChanged(); ((RelayCommand)ApplyViewportCommand).NotifyCanExecuteChanged(); } }
    public GridAxisEditorRow? SelectedGridAxis { get => selectedGridAxis; set { if (!SetProperty(ref selectedGridAxis, value)) return; ((RelayCommand)DeleteGridAxisCommand).NotifyCanExecuteChanged(); } }
    public AnnotationEditorItem? SelectedAnnotation { get => selectedAnnotation; set { if (!SetProperty(ref selectedAnnotation, value)) return; ((RelayCommand)DeleteAnnotationCommand).NotifyCanExecuteChanged(); } }
    public PlacedBlueprintSchedule? SelectedSchedule { get => selectedSchedule; set { if (!SetProperty(ref selectedSchedule, value)) return; ((RelayCommand)DeleteScheduleCommand).NotifyCanExecuteChanged(); } }
    public BlueprintRevision? SelectedProjectRevision { get => selectedProjectRevision; set { if (!SetProperty(ref selectedProjectRevision, value)) return; ((RelayCommand)DeleteProjectRevisionCommand).NotifyCanExecuteChanged(); } }
    public BlueprintDrawingIssue? SelectedDrawingIssue { get => selectedDrawingIssue; set { if (!SetProperty(ref selectedDrawingIssue, value)) return; ((RelayCommand)DeleteDrawingIssueCommand).NotifyCanExecuteChanged(); } }

    /// <summary>
    /// Uses the selected template, or the first one when none is selected; AddSheetCommand's
    /// predicate guarantees at least one exists.
    /// </summary>
    private void AddSheet()
    {
        var template = SelectedTemplate ?? SheetTemplates[0];
        var number = NextSheetNumber();
        // A new sheet always starts titled "Floor Plan", with the first free number from
        // NextSheetNumber.
        var sheet = sheetFactory.Create(template, Guid.NewGuid(), number, "Floor Plan");
        // The new sheet is appended at the end of the workspace list and becomes the selection.
        ExecuteChange("Add blueprint sheet", workspace.Sheets.Append(sheet), sheet.Id);
    }

    /// <summary>
    /// Copies the selected sheet under a new Id and the next free number, and appends " Copy" to
    /// its title.
    /// </summary>
    private void DuplicateSheet()
    {
        var source = SelectedSheet!;
        // Viewports are cloned with fresh Ids. Revisions, annotations and schedules are copied
        // into new arrays, but the items in them are the same objects with their existing Ids.
        var copy = new BlueprintSheet(Guid.NewGuid(), NextSheetNumber(), source.Title + " Copy", source.Size, source.Margins,
            source.TitleBlockId, source.PrintStyleId, source.Viewports.Select(CloneViewport).ToArray(), source.Revisions.ToArray(), source.Annotations.ToArray(), source.Schedules.ToArray());
        var next = workspace.Sheets.ToList();
        // Places the copy directly after its source. If IndexOf cannot find the source, it returns
        // -1 and the copy is inserted at the front.
        next.Insert(next.IndexOf(source) + 1, copy);
        ExecuteChange("Duplicate blueprint sheet", next, copy.Id);
    }

    private void DeleteSheet()
    {
        var deleted = SelectedSheet!;
        // Removes the sheet by Id and selects the first remaining sheet, or nothing when no sheets
        // remain.
        ExecuteChange("Delete blueprint sheet", workspace.Sheets.Where(sheet => sheet.Id != deleted.Id),
            workspace.Sheets.FirstOrDefault(sheet => sheet.Id != deleted.Id)?.Id);
    }

    /// <summary>
    /// Swaps the selected sheet with its neighbour. With three sheets and the first selected,
    /// moving up gives a target of -1, which CanMove has already rejected.
    /// </summary>
    private void MoveSheet(int offset)
    {
        var selected = SelectedSheet ?? throw new InvalidOperationException("No sheet is selected.");
        var sheets = workspace.Sheets.ToList();
        var index = sheets.FindIndex(sheet => sheet.Id == selected.Id);
        var target = index + offset;
        (sheets[index], sheets[target]) = (sheets[target], sheets[index]);
        // The moved sheet keeps its Id, so it stays selected at its new position.
        ExecuteChange("Reorder blueprint sheets", sheets, selected.Id);
    }

    /// <summary>
    /// Commits the staged number, title, template, print style, revision rows and viewport rows of
    /// the selected sheet as one history step.
    /// </summary>
    private void ApplySheet()
    {
        // Blank or whitespace-only values are refused before anything is built, and the sheet
        // stays unchanged.
        if (string.IsNullOrWhiteSpace(SheetNumber) || string.IsNullOrWhiteSpace(DrawingTitle))
        {
            Status = "Sheet number and drawing title are required.";
            return;
        }
        try
        {
            var sheet = SelectedSheet!;
            var template = SelectedTemplate!;
            // Converting staged rows can throw format or argument errors; the filter below catches
            // those together with the capacity check.
            var revisions = Revisions.Select(row => row.ToDomain()).ToArray();
            // A template that holds 3 title-block revisions rejects a fourth staged row, and the
            // whole apply is discarded.
            if (revisions.Length > template.RevisionCapacity)
                throw new InvalidOperationException($"The selected template permits {template.RevisionCapacity} title-block revisions.");
            var viewports = Viewports.Select(row => row.ToDomain()).ToArray();
            // Size, margins and title block come from the selected template, so switching
            // templates resizes the sheet. Annotations and schedules carry over from the current
            // sheet unchanged.
            var updated = new BlueprintSheet(sheet.Id, SheetNumber, DrawingTitle, template.Size, template.Margins,
                template.TitleBlock.Id, (SelectedPrintStyle ?? template.PrintStyle).Id, viewports, revisions, sheet.Annotations, sheet.Schedules);
            ReplaceSheet("Edit blueprint sheet", updated);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
            Status = "Sheet update rejected: " + ex.Message;
        }
    }

    /// <summary>
    /// Staged only. The designation counts on from the row count, so with two rows the new one is
    /// "3", dated today and authored by the current user.
    /// </summary>
    private void AddRevision()
    {
        Revisions.Add(new RevisionEditorRow((Revisions.Count + 1).ToString(CultureInfo.InvariantCulture),
            DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "Revision description", Environment.UserName));
        Status = "Revision added. Choose Apply Sheet to commit it.";
    }

    /// <summary>
    /// Removes only the staged row; the sheet keeps the revision until Apply Sheet commits the row
    /// list.
    /// </summary>
    private void DeleteRevision() { Revisions.Remove(SelectedRevision!); Status = "Revision removed. Choose Apply Sheet to commit it."; }

    /// <summary>
    /// Adds a floor-plan viewport at the top-left of the printable area and commits it at once,
    /// without staging.
    /// </summary>
    private void AddViewport()
    {
        try
        {
            var sheet = SelectedSheet!;
            // The template is matched by title block and size, falling back to the first template
            // when the sheet's combination matches none.
            var template = FindTemplate(sheet) ?? SheetTemplates[0];
            // Prefers the first Standard level, then any level. Without levels the level Id is
            // null and the bounds cover every element.
            var level = model.Levels.FirstOrDefault(candidate => candidate.LevelType == BuildingLevelType.Standard) ?? model.Levels.FirstOrDefault();
            var modelBounds = CalculateModelBounds(level?.Id);
            var printable = sheet.Margins.GetPrintableArea(sheet.Size);
            // The viewport is inset 10 mm, is at least 20 mm in each direction, and leaves room
            // for the title block. With printable 400 × 270 mm and a 40 mm title block, it is 380
            // mm wide and 200 mm high.
            var width = Math.Max(20, printable.WidthMillimeters - 20);
            var height = Math.Max(20, printable.HeightMillimeters - template.TitleBlock.Bounds.HeightMillimeters - 30);
            var bounds = new SheetRectangle(printable.XMillimeters + 10, printable.YMillimeters + 10, width, height);
            // Rotation is 0 and layer visibility is null; the four flags turn on the north arrow,
            // viewport title, dimensions and grid axes, and there are no orthographic settings.
            var viewport = new DrawingViewport(Guid.NewGuid(), "Floor Plan", BlueprintViewKind.FloorPlan, modelBounds, bounds, template.DefaultScale, 0, null, true, true, true, true, null, level?.Id);
            var sheetWithViewport = RecreateSheet(sheet, sheet.Viewports.Append(viewport).ToArray());
            ReplaceSheet("Add sheet viewport", sheetWithViewport);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Status = "Viewport creation rejected: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds an elevation, section or detail viewport looking North, then commits it at once.
    /// </summary>
    private void AddOrthographicViewport(BlueprintViewKind kind)
    {
        try
        {
            var sheet = SelectedSheet!;
            var template = FindTemplate(sheet) ?? SheetTemplates[0];
            var direction = OrthographicViewDirection.North;
            // A detail view targets only the selected element and throws if none is selected;
            // other kinds get an empty target list, which means the whole model.
            var targets = kind == BlueprintViewKind.Detail
                ? [SelectedDetailElement?.Id ?? throw new InvalidOperationException("Select a detail element first.")]
                : Array.Empty<Guid>();
            // If the detail element has left the model, the filtered source is empty and
            // CalculateOrthographicBounds throws, which the catch below turns into a status
            // message.
            var source = targets.Length == 0 ? model.Elements
                : model.Elements.Where(element => targets.Contains(element.Id)).ToArray();
            // The section cut is the mean of element Y midpoints. Elements spanning Y 0–2 and 4–10
            // have midpoints 1 and 7, giving a cut at 4.
            var cut = kind == BlueprintViewKind.Section ? source.Average(element => (element.Geometry.Bounds.Minimum.Y + element.Geometry.Bounds.Maximum.Y) / 2) : (double?)null;
            var settings = new OrthographicViewSettings(direction, cut, targets);
            // Titles follow the kind, and details use a fixed 1:10 scale. These views turn off the
            // north arrow and grid axes but keep the title and dimensions.
            var viewport = new DrawingViewport(Guid.NewGuid(), kind == BlueprintViewKind.Elevation ? "North Elevation" : kind == BlueprintViewKind.Section ? "Building Section" : SelectedDetailElement.Name + " Detail", kind, CalculateOrthographicBounds(source, direction), DefaultViewportBounds(sheet, template), kind == BlueprintViewKind.Detail ? new ViewportScale(10, "1:10") : template.DefaultScale, 0, null, false, true, true, false, settings);
            ReplaceSheet($"Add {kind} viewport", RecreateSheet(sheet, sheet.Viewports.Append(viewport).ToArray()));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            Status = $"{kind} creation rejected: {exception.Message}";
        }
    }

    /// <summary>
    /// Removes the selected viewport by Id directly from the committed sheet, not from the staged
    /// rows.
    /// </summary>
    private void DeleteViewport()
    {
        var sheet = SelectedSheet!;
        var updated = RecreateSheet(sheet, sheet.Viewports.Where(viewport => viewport.Id != SelectedViewport!.Id).ToArray());
        ReplaceSheet("Delete sheet viewport", updated);
    }

    /// <summary>
    /// Commits one staged viewport row back into the sheet, matched by Id. Other viewports keep
    /// their position in the list.
    /// </summary>
    private void ApplyViewport()
    {
        try
        {
            var row = SelectedViewport!;
            var sheet = SelectedSheet!;
            var updatedViewport = row.ToDomain();
            // If no viewport has the row's Id, the list is unchanged but a history step is still
            // recorded.
            var updated = RecreateSheet(sheet, sheet.Viewports.Select(viewport => viewport.Id == updatedViewport.Id ? updatedViewport : viewport).ToArray());
            ReplaceSheet("Edit sheet viewport", updated);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException)
        {
            Status = "Viewport update rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Replaces the whole structural grid with one generated over the full model extent using the
    /// parsed spacings and the chosen dimension unit.
    /// </summary>
    private void GenerateGrid()
    {
        try
        {
            var horizontal = ParsePositive(HorizontalGridSpacing, "horizontal grid spacing");
            var vertical = ParsePositive(VerticalGridSpacing, "vertical grid spacing");
            // Bounds here ignore levels, so the grid covers elements on every level.
            var grid = new StructuralGridService().Generate(new StructuralGridGenerationRequest(CalculateModelBounds(), horizontal, vertical, 1, GridDimensionUnit));
            ExecuteGridChange("Generate structural grid", grid);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            Status = "Grid generation rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Commits the staged axis rows as a new grid with the selected unit, keeping the current
    /// grid's spacing-dimension setting.
    /// </summary>
    private void ApplyGrid()
    {
        try
        {
            var grid = new StructuralGridSystem(GridAxes.Select(axis => axis.ToDomain()).ToArray(), GridDimensionUnit,
                workspace.StructuralGrid.ShowSpacingDimensions);
            ExecuteGridChange("Edit structural grid", grid);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            Status = "Grid update rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Stages a vertical axis at the left edge of the model, or of the existing grid, spanning its
    /// full Y range.
    /// </summary>
    private void AddGridAxis()
    {
        var bounds = model.Elements.Count > 0 ? CalculateModelBounds() : BoundsFromGrid();
        var direction = GridAxisDirection.Vertical;
        // Designations are checked against the staged rows, so an axis that is staged but not yet
        // applied still reserves its number.
        var designation = NextGridDesignation(direction);
        GridAxes.Add(new GridAxisEditorRow(new GridAxis(Guid.NewGuid(), designation, direction, bounds.MinimumX,
            bounds.MinimumY, bounds.MaximumY, true, true, true)));
        Status = "Grid axis added. Choose Apply Grid to commit it.";
    }

    /// <summary>
    /// Only the staged row is removed; the workspace grid changes when Apply Grid runs.
    /// </summary>
    private void DeleteGridAxis()
    {
        GridAxes.Remove(SelectedGridAxis!);
        Status = "Grid axis removed. Choose Apply Grid to commit it.";
    }

    /// <summary>
    /// Builds one annotation of the selected kind inside the entered bounds and commits it to the
    /// sheet.
    /// </summary>
    private void AddAnnotation()
    {
        try
        {
            var sheet = SelectedSheet!;
            var bounds = AnnotationBounds();
            var id = Guid.NewGuid();
            // Parse failures in AnnotationBounds and in the numeric kinds throw ArgumentException
            // and are reported as rejections.
            BlueprintAnnotation annotation = AnnotationKind switch
            {
                AnnotationCreationKind.Note => new TextNoteAnnotation(id, bounds, AnnotationText),
                AnnotationCreationKind.Leader => new LeaderAnnotation(id, bounds, AnnotationText, new SheetPoint(
                    Math.Max(sheet.Margins.LeftMillimeters, bounds.XMillimeters - 10), bounds.BottomMillimeters)),
                AnnotationCreationKind.Keynote => new KeynoteAnnotation(id, bounds, AnnotationKey, AnnotationText),
                AnnotationCreationKind.ElementTag => new ElementTagAnnotation(id, bounds,
                    SelectedDetailElement?.Id ?? throw new InvalidOperationException("Select an element before adding a tag."), AnnotationText),
                AnnotationCreationKind.ElevationReference => new ViewReferenceAnnotation(id, bounds, BlueprintReferenceKind.Elevation, AnnotationText, AnnotationTargetSheet),
                AnnotationCreationKind.SectionReference => new ViewReferenceAnnotation(id, bounds, BlueprintReferenceKind.Section, AnnotationText, AnnotationTargetSheet),
                AnnotationCreationKind.DetailReference => new ViewReferenceAnnotation(id, bounds, BlueprintReferenceKind.Detail, AnnotationText, AnnotationTargetSheet),
                AnnotationCreationKind.ScaleBar => new ScaleBarAnnotation(id, bounds, ParsePositive(AnnotationText, "represented scale-bar length")),
                AnnotationCreationKind.MaterialHatch => new MaterialHatchAnnotation(id, bounds, ParsePositive(AnnotationText, "hatch spacing"), 45),
                AnnotationCreationKind.RevisionCloud => new RevisionCloudAnnotation(id, bounds, AnnotationKey, 4),
                _ => throw new ArgumentOutOfRangeException(),
            };
            // Annotations are committed at once; the sheet's schedules pass through unchanged.
            ReplaceSheetContent("Add sheet annotation", sheet.Annotations.Append(annotation).ToArray(), sheet.Schedules);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Status = "Annotation rejected: " + ex.Message;
        }
    }

    private void DeleteAnnotation()
    {
        var sheet = SelectedSheet!;
        // Editor items wrap domain annotations, so the match is on the wrapped Domain.Id.
        ReplaceSheetContent("Delete sheet annotation", sheet.Annotations.Where(annotation => annotation.Id != SelectedAnnotation!.Domain.Id).ToArray(), sheet.Schedules);
    }

    /// <summary>
    /// Places a generated schedule of the chosen kind, using the same position and size fields as
    /// annotations.
    /// </summary>
    private void AddSchedule()
    {
        try
        {
            // Rooms are refreshed first so that room data passed to the schedule reflects the
            // model as it is now.
            roomModel.Refresh();
            var sheet = SelectedSheet!;
            var schedule = scheduleService.Create(ScheduleKind, AnnotationBounds(), model.Elements, roomModel.Rooms);
            ReplaceSheetContent("Add sheet schedule", sheet.Annotations, sheet.Schedules.Append(schedule).ToArray());
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            Status = "Schedule rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Removes the selected schedule by Id and keeps the annotations as they are.
    /// </summary>
    private void DeleteSchedule()
    {
        var sheet = SelectedSheet!;
        ReplaceSheetContent("Delete sheet schedule", sheet.Annotations,
            sheet.Schedules.Where(schedule => schedule.Id != SelectedSchedule!.Id).ToArray());
    }

    /// <summary>
    /// Adds a project-level revision that affects the selected sheet and links that sheet's
    /// matching revision clouds.
    /// </summary>
    private void AddProjectRevision()
    {
        try
        {
            // Requires the exact pattern: a four-digit year and two-digit month and day separated
            // by hyphens. Single-digit parts fail and the revision is rejected.
            if (!DateOnly.TryParseExact(RevisionDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                throw new ArgumentException("Revision date must use YYYY-MM-DD format.");
            var sheet = SelectedSheet!;
            // Clouds are searched only on the selected sheet and matched to the designation
            // ignoring case, so "a" links clouds keyed "A".
            var clouds = sheet.Annotations.OfType<RevisionCloudAnnotation>()
                .Where(cloud => string.Equals(cloud.RevisionDesignation, RevisionDesignation, StringComparison.OrdinalIgnoreCase))
                .Select(cloud => cloud.Id).ToArray();
            var revision = new BlueprintRevision(Guid.NewGuid(), RevisionDesignation, date, RevisionDescription,
                RevisionAuthor, RevisionIssuedBy, RevisionStatus, [sheet.Id], clouds);
            // Drawing issues pass through unchanged; revisions and issues are always recorded
            // together as one issue-control step.
            ExecuteIssueControlChange("Add document revision", ProjectRevisions.Append(revision).ToArray(), DrawingIssues);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            Status = "Revision rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Deleting a revision also removes every drawing issue that lists it, so no issue is left
    /// pointing at a missing revision.
    /// </summary>
    private void DeleteProjectRevision()
    {
        var revision = SelectedProjectRevision!;
        ExecuteIssueControlChange("Delete document revision",
            ProjectRevisions.Where(item => item.Id != revision.Id).ToArray(),
            DrawingIssues.Where(issue => !issue.RevisionIds.Contains(revision.Id)).ToArray());
    }

    /// <summary>
    /// Creates an issue for the selected sheet that includes every project revision affecting that
    /// sheet, dated today.
    /// </summary>
    private void CreateDrawingIssue()
    {
        try
        {
            var sheet = SelectedSheet!;
            var revisions = ProjectRevisions.Where(revision => revision.AffectedSheetIds.Contains(sheet.Id)).Select(revision => revision.Id).ToArray();
            // The issuer is taken from the revision issuer field. The service receives all sheets
            // and revisions, presumably to validate the references it is given.
            var issue = issueControlService.CreateIssue(IssueName, DateOnly.FromDateTime(DateTime.Today),
                IssueStatus, RevisionIssuedBy, [sheet.Id], revisions, workspace.Sheets, ProjectRevisions, IssueReference);
            ExecuteIssueControlChange("Create drawing issue", ProjectRevisions, DrawingIssues.Append(issue).ToArray());
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            Status = "Drawing issue rejected: " + exception.Message;
        }
    }

    /// <summary>
    /// Only the issue list changes; revisions are kept.
    /// </summary>
    private void DeleteDrawingIssue()
    {
        ExecuteIssueControlChange("Delete drawing issue", ProjectRevisions,
            DrawingIssues.Where(issue => issue.Id != SelectedDrawingIssue!.Id).ToArray());
    }

    /// <summary>
    /// Asks for a save path, then exports every workspace sheet as a single PDF.
    /// </summary>
    private void ExportPdf()
    {
        try
        {
            // The default folder is created first, so the save dialog can open in it.
            Directory.CreateDirectory(paths.ExportsDirectory);
            var name = string.IsNullOrWhiteSpace(workspace.ProjectInformation.ProjectName) ? "TordaVel-Blueprints" : workspace.ProjectInformation.ProjectName;
            // Each character that is invalid in a file name becomes "-", so a project named "A/B"
            // suggests "A-B-Blueprints.pdf". The document keeps the raw name.
            var safeName = string.Concat(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '-' : character));
            var path = fileDialogService.SelectBlueprintPdfSavePath(paths.ExportsDirectory, safeName + "-Blueprints.pdf");
            // A null path means the dialog was cancelled; nothing is exported and the status is
            // left as it was.
            if (path is null) return;
            var document = CreatePublishingDocument(name);
            var result = exportService.ExportAsync(new BlueprintExportRequest(document, path, BlueprintExportFormat.Pdf,
                null, model.Elements, workspace.ProjectInformation, DateOnly.FromDateTime(DateTime.Today))).GetAwaiter().GetResult();
            Status = $"Exported {result.SheetCount} blueprint sheet(s) to {result.OutputPath}.";
            // The notification is raised only after a successful export and receives the path the
            // service reports.
            exportNotificationService.Notify(result.OutputPath);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Status = "Blueprint PDF export failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Prints the whole sheet set, or only the selected sheet when that option is on and a sheet is
    /// selected.
    /// </summary>
    private void Print()
    {
        try
        {
            var name = string.IsNullOrWhiteSpace(workspace.ProjectInformation.ProjectName) ? "TordaVel Project" : workspace.ProjectInformation.ProjectName;
            var document = CreatePublishingDocument(name);
            // The sheet-Id list is null in every other case, including when the option is on but
            // no sheet is selected.
            var sheetIds = PrintSelectedSheetOnly && SelectedSheet is not null ? new[] { SelectedSheet.Id } : null;
            var result = printService.PrintAsync(new BlueprintPrintRequest(document, "", 1, true, PrintAtActualSize, sheetIds,
                model.Elements, workspace.ProjectInformation, DateOnly.FromDateTime(DateTime.Today))).GetAwaiter().GetResult();
            // A result of zero sheets is reported as a cancellation, not as an error.
            Status = result.SheetCount == 0 ? "Printing cancelled." : $"Sent {result.SheetCount} blueprint sheet(s) to the printer.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.Printing.PrintSystemException)
        {
            Status = "Blueprint printing failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Validates the publishing document, shows each issue in the results window and puts the error
    /// and warning counts in the status.
    /// </summary>
    private void RunPreflight()
    {
        try
        {
            var name = string.IsNullOrWhiteSpace(workspace.ProjectInformation.ProjectName) ? "TordaVel Project" : workspace.ProjectInformation.ProjectName;
            var report = preflightService.Validate(CreatePublishingDocument(name), workspace.ProjectInformation);
            var errors = report.Issues.Count(issue => issue.Severity == BlueprintPreflightSeverity.Error);
            var warnings = report.Issues.Count(issue => issue.Severity == BlueprintPreflightSeverity.Warning);
            // Each issue shows its severity, code and message. Issues tied to a sheet also name it
            // by number, or by its Guid when that sheet no longer exists.
            var text = report.Issues.Count == 0 ? "Blueprint preflight passed with no issues." : string.Join(Environment.NewLine + Environment.NewLine,
                report.Issues.Select(issue => $"[{issue.Severity}] {issue.Code}\n{issue.Message}" +
                    (issue.SheetId is Guid sheetId ? "\nSheet: " + (workspace.Sheets.FirstOrDefault(sheet => sheet.Id == sheetId)?.Number ?? sheetId.ToString()) : "")));
            analysisResultsService.Show("Blueprint Preflight", text);
            Status = $"Blueprint preflight: {errors} error(s), {warnings} warning(s).";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            Status = "Blueprint preflight failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Packages the current workspace for export, print or preflight with a fresh document Id on
    /// each call.
    /// </summary>
    private BlueprintDocument CreatePublishingDocument(string name)
    {
        // Title blocks and print styles are loaded again on each call and cut down to those that
        // some sheet references, so unused ones are left out.
        var blocks = templates.GetTitleBlocksAsync().GetAwaiter().GetResult();
        var styles = templates.GetPrintStylesAsync().GetAwaiter().GetResult();
        var blockIds = workspace.Sheets.Select(sheet => sheet.TitleBlockId).ToHashSet();
        var styleIds = workspace.Sheets.Select(sheet => sheet.PrintStyleId).ToHashSet();
        return new BlueprintDocument(Guid.NewGuid(), name, workspace.Sheets,
            blocks.Where(block => blockIds.Contains(block.Id)).ToArray(), styles.Where(style => styleIds.Contains(style.Id)).ToArray(),
            workspace.StructuralGrid, workspace.Revisions, workspace.Issues);
    }

    /// <summary>
    /// Records both lists as before/after pairs, so undoing one step restores revisions and issues
    /// together.
    /// </summary>
    private void ExecuteIssueControlChange(string name, IReadOnlyList<BlueprintRevision> revisions,
        IReadOnlyList<BlueprintDrawingIssue> issues)
    {
        history.Execute(new IssueControlWorkspaceCommand(name, workspace, workspace.Revisions, workspace.Issues, revisions, issues));
        Status = name;
    }

    /// <summary>
    /// Rebuilds the display lists from the workspace. Clearing first means the current selection in
    /// each list may no longer be in it.
    /// </summary>
    private void LoadIssueControl()
    {
        ProjectRevisionItems.Clear();
        foreach (var revision in workspace.Revisions) ProjectRevisionItems.Add(revision);
        DrawingIssueItems.Clear();
        foreach (var issue in workspace.Issues) DrawingIssueItems.Add(issue);
    }

    /// <summary>
    /// Rebuilds the selected sheet with new annotations and schedules, keeping every other
    /// property, and commits it.
    /// </summary>
    private void ReplaceSheetContent(string commandName, IReadOnlyList<BlueprintAnnotation> annotations,
        IReadOnlyList<PlacedBlueprintSchedule> schedules)
    {
        var sheet = SelectedSheet!;
        var updated = new BlueprintSheet(sheet.Id, sheet.Number, sheet.Title, sheet.Size, sheet.Margins, sheet.TitleBlockId,
            sheet.PrintStyleId, sheet.Viewports, sheet.Revisions, annotations, schedules);
        ReplaceSheet(commandName, updated);
    }

    /// <summary>
    /// X and Y may be zero or negative, but width and height must be positive. Any parse failure
    /// throws ArgumentException.
    /// </summary>
    private SheetRectangle AnnotationBounds()
    {
        return new SheetRectangle(ParseNumber(AnnotationX, "annotation X"), ParseNumber(AnnotationY, "annotation Y"),
            ParsePositive(AnnotationWidth, "annotation width"), ParsePositive(AnnotationHeight, "annotation height"));
    }

    /// <summary>
    /// Before and after grids are recorded whole, so undo restores every axis and setting at once.
    /// </summary>
    private void ExecuteGridChange(string name, StructuralGridSystem grid)
    {
        history.Execute(new StructuralGridWorkspaceCommand(name, workspace, workspace.StructuralGrid, grid));
        Status = name;
    }

    /// <summary>
    /// Replacing the rows discards staged axis edits, and the dimension unit picker is reset to the
    /// workspace grid's unit.
    /// </summary>
    private void LoadGrid()
    {
        GridAxes.Clear();
        foreach (var axis in workspace.StructuralGrid.Axes) GridAxes.Add(new GridAxisEditorRow(axis));
        GridDimensionUnit = workspace.StructuralGrid.DimensionUnit;
    }

    /// <summary>
    /// Swaps in the updated sheet by Id, keeping its position in the list and keeping it selected.
    /// </summary>
    private void ReplaceSheet(string commandName, BlueprintSheet updated)
    {
        ExecuteChange(commandName, workspace.Sheets.Select(sheet => sheet.Id == updated.Id ? updated : sheet), updated.Id);
    }

    /// <summary>
    /// Commits a whole new sheet list as one undoable step and then selects the requested sheet by
    /// Id.
    /// </summary>
    private void ExecuteChange(string name, IEnumerable<BlueprintSheet> next, Guid? selection)
    {
        var before = workspace.Sheets.ToArray();
        // The next sequence is often a lazy query over workspace.Sheets. Materialising it before
        // Execute means it is read from the pre-change list.
        var after = next.ToArray();
        history.Execute(new BlueprintWorkspaceCommand(name, workspace, before, after));
        // The lookup reads Sheets and not the workspace, so it finds the changed sheet only once
        // the Changed handler has already reloaded Sheets.
        SelectedSheet = selection is null ? null : Sheets.FirstOrDefault(sheet => sheet.Id == selection);
        Status = name;
    }

    /// <summary>
    /// Sheet instances are replaced on each edit, so the selection is kept by Id and falls back to
    /// the first sheet when the old one is gone.
    /// </summary>
    private void ReloadSheets()
    {
        var selected = SelectedSheet?.Id;
        Sheets.Clear();
        foreach (var sheet in workspace.Sheets) Sheets.Add(sheet);
        SelectedSheet = selected is null ? Sheets.FirstOrDefault() : Sheets.FirstOrDefault(sheet => sheet.Id == selected) ?? Sheets.FirstOrDefault();
        NotifyCommandStates();
    }

    /// <summary>
    /// Rebuilds the staged editors from the selected sheet, discarding any edits that were not
    /// applied.
    /// </summary>
    private void LoadSelection()
    {
        Revisions.Clear();
        Viewports.Clear();
        Annotations.Clear();
        Schedules.Clear();
        if (SelectedSheet is null)
        {
            SheetNumber = "";
            DrawingTitle = "";
            // With no sheet selected, the existing template and style choices are kept and empty
            // ones are filled with the first available item.
            SelectedTemplate ??= SheetTemplates.FirstOrDefault();
            SelectedPrintStyle ??= PrintStyles.FirstOrDefault();
            return;
        }
        SheetNumber = SelectedSheet.Number;
        DrawingTitle = SelectedSheet.Title;
        // Null when no template matches the sheet's title block and size, which disables Apply
        // Sheet until one is chosen.
        SelectedTemplate = FindTemplate(SelectedSheet);
        // Null when the sheet's print style is not in the loaded list; ApplySheet then falls back
        // to the template's style.
        SelectedPrintStyle = PrintStyles.FirstOrDefault(style => style.Id == SelectedSheet.PrintStyleId);
        foreach (var revision in SelectedSheet.Revisions) Revisions.Add(new RevisionEditorRow(revision));
        foreach (var viewport in SelectedSheet.Viewports) Viewports.Add(new ViewportEditorRow(viewport, model.Levels));
        foreach (var annotation in SelectedSheet.Annotations) Annotations.Add(new AnnotationEditorItem(annotation));
        foreach (var schedule in SelectedSheet.Schedules) Schedules.Add(schedule);
    }

    /// <summary>
    /// A template matches only when both its title block Id and its sheet size equal the sheet's.
    /// </summary>
    private BlueprintSheetTemplate? FindTemplate(BlueprintSheet sheet)
    {
        return SheetTemplates.FirstOrDefault(template => template.TitleBlock.Id == sheet.TitleBlockId && template.Size == sheet.Size);
    }

    /// <summary>
    /// The target index must stay in range: moving down from index 2 of 3 sheets gives 3, which is
    /// out of range.
    /// </summary>
    private bool CanMove(int offset)
    {
        if (SelectedSheet is null) return false;
        var index = workspace.Sheets.ToList().FindIndex(sheet => sheet.Id == SelectedSheet.Id);
        return index >= 0 && index + offset >= 0 && index + offset < workspace.Sheets.Count;
    }

    /// <summary>
    /// Re-evaluates the commands whose predicates read the selected sheet or the workspace sheet
    /// count.
    /// </summary>
    private void NotifyCommandStates()
    {
        foreach (var command in new ICommand[] { DuplicateSheetCommand, DeleteSheetCommand, MoveSheetUpCommand, MoveSheetDownCommand,
            ApplySheetCommand, AddRevisionCommand, AddViewportCommand, AddElevationViewportCommand, AddSectionViewportCommand, AddDetailViewportCommand, ExportPdfCommand, PrintCommand, RunPreflightCommand,
            AddAnnotationCommand, AddScheduleCommand, AddProjectRevisionCommand, CreateDrawingIssueCommand }.OfType<RelayCommand>())
            command.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns the first free number of the form A1.NN, compared ignoring case. With A1.01 and
    /// A1.03 taken, it returns A1.02; past 99 the number grows to three digits.
    /// </summary>
    private string NextSheetNumber()
    {
        string candidate;
        var index = 1;
        do candidate = $"A1.{index++:00}";
        while (workspace.Sheets.Any(sheet => string.Equals(sheet.Number, candidate, StringComparison.OrdinalIgnoreCase)));
        return candidate;
    }

    /// <summary>
    /// Vertical axes are numbered 1, 2, 3 and horizontal ones G1, G2, G3. The first number not yet
    /// used in that direction is returned.
    /// </summary>
    private string NextGridDesignation(GridAxisDirection direction)
    {
        var index = 1;
        while (true)
        {
            var candidate = direction == GridAxisDirection.Vertical ? index.ToString(CultureInfo.InvariantCulture) : $"G{index}";
            if (!GridAxes.Any(axis => axis.Direction == direction && string.Equals(axis.Designation, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
            index++;
        }
    }

    /// <summary>
    /// Derives a plan extent from the existing grid: X comes from vertical axis positions and Y
    /// from horizontal ones.
    /// </summary>
    private ModelViewBounds BoundsFromGrid()
    {
        var axes = workspace.StructuralGrid.Axes;
        if (axes.Count == 0) throw new InvalidOperationException("A model or existing grid is required.");
        // When no vertical axes exist, the X range falls back to the smallest and largest axis
        // extents across all axes; Y does the same for horizontal axes.
        var minX = axes.Where(axis => axis.Direction == GridAxisDirection.Vertical).Select(axis => axis.PositionMeters).DefaultIfEmpty(axes.Min(axis => axis.MinimumExtentMeters)).Min();
        var maxX = axes.Where(axis => axis.Direction == GridAxisDirection.Vertical).Select(axis => axis.PositionMeters).DefaultIfEmpty(axes.Max(axis => axis.MaximumExtentMeters)).Max();
        var minY = axes.Where(axis => axis.Direction == GridAxisDirection.Horizontal).Select(axis => axis.PositionMeters).DefaultIfEmpty(axes.Min(axis => axis.MinimumExtentMeters)).Min();
        var maxY = axes.Where(axis => axis.Direction == GridAxisDirection.Horizontal).Select(axis => axis.PositionMeters).DefaultIfEmpty(axes.Max(axis => axis.MaximumExtentMeters)).Max();
        // A zero-width range is widened by one unit. A single vertical axis at 5 gives an X range
        // of 5 to 6.
        if (maxX <= minX) maxX = minX + 1;
        if (maxY <= minY) maxY = minY + 1;
        return new ModelViewBounds(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Parses with the invariant culture, so "4.5" is accepted but "4,5" fails. NaN, infinity, zero
    /// and negative values are also rejected.
    /// </summary>
    private static double ParsePositive(string text, string name)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value <= 0)
            throw new ArgumentException(name + " must be a positive number.");
        return value;
    }

    /// <summary>
    /// Like ParsePositive but allows zero and negative values; only non-numbers and non-finite
    /// values are rejected.
    /// </summary>
    private static double ParseNumber(string text, string name)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            throw new ArgumentException(name + " must be a number.");
        return value;
    }

    /// <summary>
    /// Plan extent of the elements on a level, or of all elements when no level is given, padded by
    /// half a unit on every side.
    /// </summary>
    private ModelViewBounds CalculateModelBounds(Guid? levelId = null)
    {
        // Besides elements on the level, this includes elements with no level and vertical
        // connectors that start or end on the level.
        var elements = model.Elements.Where(element => !levelId.HasValue || !element.LevelId.HasValue || element.LevelId == levelId ||
            element is VerticalConnectorElement connection && (connection.SourceLevelId == levelId || connection.TargetLevelId == levelId)).ToArray();
        if (elements.Length == 0) throw new InvalidOperationException("The building model is empty.");
        var minX = elements.Min(element => element.Geometry.Bounds.Minimum.X);
        var minY = elements.Min(element => element.Geometry.Bounds.Minimum.Y);
        var maxX = elements.Max(element => element.Geometry.Bounds.Maximum.X);
        var maxY = elements.Max(element => element.Geometry.Bounds.Maximum.Y);
        // A flat extent is widened to one unit before padding, so X 0–10 becomes -0.5 to 10.5, and
        // a single point at 3 becomes 2.5 to 4.5.
        if (maxX - minX <= 1e-9) maxX = minX + 1;
        if (maxY - minY <= 1e-9) maxY = minY + 1;
        return new ModelViewBounds(minX - 0.5, minY - 0.5, maxX + 0.5, maxY + 0.5);
    }

    /// <summary>
    /// Extent of the elements as seen from one direction: the horizontal axis is along the facade
    /// and the vertical axis is Z.
    /// </summary>
    private static ModelViewBounds CalculateOrthographicBounds(IEnumerable<BuildingElement> source, OrthographicViewDirection direction)
    {
        var elements = source.ToArray();
        if (elements.Length == 0) throw new InvalidOperationException("No elements are available for this view.");
        // South and West views negate coordinates to mirror the facade, so X 2–6 seen from the
        // South spans -6 to -2.
        double Horizontal(BuildingElement element) => direction switch
        {
            OrthographicViewDirection.North => element.Geometry.Bounds.Minimum.X,
            OrthographicViewDirection.South => -element.Geometry.Bounds.Maximum.X,
            OrthographicViewDirection.East => element.Geometry.Bounds.Minimum.Y,
            OrthographicViewDirection.West => -element.Geometry.Bounds.Maximum.Y,
            _ => throw new ArgumentOutOfRangeException(nameof(direction))
        };
        double HorizontalEnd(BuildingElement element) => direction switch
        {
            OrthographicViewDirection.North => element.Geometry.Bounds.Maximum.X,
            OrthographicViewDirection.South => -element.Geometry.Bounds.Minimum.X,
            OrthographicViewDirection.East => element.Geometry.Bounds.Maximum.Y,
            OrthographicViewDirection.West => -element.Geometry.Bounds.Minimum.Y,
            _ => throw new ArgumentOutOfRangeException(nameof(direction))
        };
        var minimumX = elements.Min(Horizontal);
        var maximumX = elements.Max(HorizontalEnd);
        var minimumZ = elements.Min(element => element.Geometry.Bounds.Minimum.Z);
        var maximumZ = elements.Max(element => element.Geometry.Bounds.Maximum.Z);
        // Flat extents are widened to one unit and then padded by half a unit, the same as the
        // plan bounds.
        if (maximumX - minimumX <= 1e-9) maximumX = minimumX + 1;
        if (maximumZ - minimumZ <= 1e-9) maximumZ = minimumZ + 1;
        return new ModelViewBounds(minimumX - 0.5, minimumZ - 0.5, maximumX + 0.5, maximumZ + 0.5);
    }

    /// <summary>
    /// The same placement as AddViewport: inset 10 mm, at least 20 mm each way, and kept clear of
    /// the title block height plus 30 mm.
    /// </summary>
    private static SheetRectangle DefaultViewportBounds(BlueprintSheet sheet, BlueprintSheetTemplate template)
    {
        var printable = sheet.Margins.GetPrintableArea(sheet.Size);
        return new SheetRectangle(printable.XMillimeters + 10, printable.YMillimeters + 10,
            Math.Max(20, printable.WidthMillimeters - 20), Math.Max(20, printable.HeightMillimeters - template.TitleBlock.Bounds.HeightMillimeters - 30));
    }

    /// <summary>
    /// Copies every viewport property except the Id, which is regenerated so the copy can be edited
    /// or deleted on its own.
    /// </summary>
    private static DrawingViewport CloneViewport(DrawingViewport source)
    {
        return new DrawingViewport(Guid.NewGuid(), source.Title, source.ViewKind, source.ModelBounds, source.SheetBounds,
            source.Scale, source.RotationDegrees, source.LayerVisibility, source.ShowNorthArrow, source.ShowViewportTitle,
            source.ShowDimensions, source.ShowGridAxes, source.OrthographicSettings, source.LevelId);
    }

    /// <summary>
    /// Rebuilds a sheet with a new viewport list and keeps all other properties, including Id,
    /// number and contents.
    /// </summary>
    private static BlueprintSheet RecreateSheet(BlueprintSheet sheet, IReadOnlyList<DrawingViewport> viewports)
    {
        return new BlueprintSheet(sheet.Id, sheet.Number, sheet.Title, sheet.Size, sheet.Margins, sheet.TitleBlockId,
            sheet.PrintStyleId, viewports, sheet.Revisions, sheet.Annotations, sheet.Schedules);
    }
}
