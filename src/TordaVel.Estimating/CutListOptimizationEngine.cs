/*
 * Plans stock usage for each material. Optimize checks the profile and any explicit cuts, then
 * uses explicit linear and sheet cuts when they are given and otherwise derives them from take-off
 * lines. It groups the cuts by material id, SKU and description and packs each group. Linear
 * pieces are packed longest first onto boards, with kerf between cuts. Sheet pieces are packed
 * largest first onto sheets by splitting free rectangles. Each group's report prices the packed
 * stock against buying the smallest fitting stock piece for every cut. The stock must be sorted by
 * NormalizeProfile first, because every later "smallest fitting stock" lookup depends on ascending
 * order.
 */
using TordaVel.Materials;

namespace TordaVel.Estimating;

/// <summary>Runs lightweight 1D and 2D cut-list optimization from cut demand or a quantity take-off.</summary>
public sealed class CutListOptimizationEngine : ICutListOptimizationEngine
{
    /// <summary>
    /// Returns one report per material group, sorted by SKU without regard to case and stamped with
    /// the current UTC time and the take-off currency. Explicit cuts replace derivation separately
    /// for each kind. A non-empty LinearCuts skips the derived linear cuts, but sheet cuts can
    /// still come from the take-off.
    /// </summary>
    public CutListOptimizationReport Optimize(CutListOptimizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.QuantityTakeoff);

        // All later steps use the normalized copy, whose stock options are sorted ascending; the
        // caller's profile object is not changed.
        var profile = NormalizeProfile(request.Profile);
        // Null cut lists count as empty, so a request may carry only a take-off.
        ValidateCuts(request.LinearCuts ?? []);
        ValidateCuts(request.SheetCuts ?? []);

        var linearCuts = ExpandLinearCuts(request, profile);
        var sheetCuts = ExpandSheetCuts(request, profile);

        // Grouping on the tuple gives separate reports to demands that share a SKU but differ in
        // MaterialId or description, yet both still look up their unit cost by SKU alone.
        var linearReports = linearCuts
            .GroupBy(cut => (cut.MaterialId, cut.MaterialSku, cut.Description))
            .Select(group => OptimizeLinearMaterial(group.Key.MaterialSku, group.Key.Description, group.ToArray(), profile, request.QuantityTakeoff))
            .ToArray();

        var sheetReports = sheetCuts
            .GroupBy(cut => (cut.MaterialId, cut.MaterialSku, cut.Description))
            .Select(group => OptimizeSheetMaterial(group.Key.MaterialSku, group.Key.Description, group.ToArray(), profile, request.QuantityTakeoff))
            .ToArray();

        return new CutListOptimizationReport(
            DateTimeOffset.UtcNow,
            request.QuantityTakeoff.CurrencyCode,
            linearReports.Concat(sheetReports).OrderBy(report => report.MaterialSku, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Rejects empty stock lists, a negative or non-finite kerf, offcut threshold or stock size,
    /// and any negative unit cost. It then returns a copy with stock lengths sorted by length and
    /// sheets sorted by area. That order lets the FirstOrDefault and First lookups elsewhere return
    /// the smallest option that fits.
    /// </summary>
    private static CutOptimizationProfile NormalizeProfile(CutOptimizationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(profile.StockLengths);
        ArgumentNullException.ThrowIfNull(profile.SheetStocks);
        if (profile.StockLengths.Count == 0)
        {
            throw new ArgumentException("At least one stock length is required.", nameof(profile));
        }

        if (profile.SheetStocks.Count == 0)
        {
            throw new ArgumentException("At least one sheet stock is required.", nameof(profile));
        }

        if (!double.IsFinite(profile.KerfMeters) || profile.KerfMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(profile));
        }

        if (!double.IsFinite(profile.MinimumReusableOffcutMeters) || profile.MinimumReusableOffcutMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(profile));
        }

        if (!double.IsFinite(profile.MinimumReusableSheetOffcutAreaSquareMeters) || profile.MinimumReusableSheetOffcutAreaSquareMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(profile));
        }

        foreach (var option in profile.StockLengths)
        {
            if (!double.IsFinite(option.LengthMeters) || option.LengthMeters <= 0 || option.UnitCost < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(profile));
            }
        }

        foreach (var option in profile.SheetStocks)
        {
            if (!double.IsFinite(option.WidthMeters) || option.WidthMeters <= 0 ||
                !double.IsFinite(option.LengthMeters) || option.LengthMeters <= 0 || option.UnitCost < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(profile));
            }
        }

        // A with-expression on the record makes a copy; only the two stock lists are replaced.
        return profile with
        {
            StockLengths = profile.StockLengths.OrderBy(option => option.LengthMeters).ToArray(),
            SheetStocks = profile.SheetStocks.OrderBy(option => option.Area).ToArray()
        };
    }

    /// <summary>
    /// Each cut needs a SKU and description that are not blank, a positive finite length and a
    /// quantity of at least one. The first cut that breaks a rule throws, and nothing is packed.
    /// </summary>
    private static void ValidateCuts(IEnumerable<LinearCutDemand> cuts)
    {
        foreach (var cut in cuts)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(cut.MaterialSku);
            ArgumentException.ThrowIfNullOrWhiteSpace(cut.Description);
            if (!double.IsFinite(cut.LengthMeters) || cut.LengthMeters <= 0 || cut.Quantity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(cuts));
            }
        }
    }

    /// <summary>
    /// Same rules as the linear check, applied to both width and length.
    /// </summary>
    private static void ValidateCuts(IEnumerable<SheetCutDemand> cuts)
    {
        foreach (var cut in cuts)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(cut.MaterialSku);
            ArgumentException.ThrowIfNullOrWhiteSpace(cut.Description);
            if (!double.IsFinite(cut.WidthMeters) || cut.WidthMeters <= 0 ||
                !double.IsFinite(cut.LengthMeters) || cut.LengthMeters <= 0 || cut.Quantity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(cuts));
            }
        }
    }

    /// <summary>
    /// Derived pieces are capped at the longest stock length, so every derived cut fits some board.
    /// Explicit cuts are not capped, and one longer than every stock length throws later in
    /// OptimizeLinearMaterial.
    /// </summary>
    private static IReadOnlyList<LinearCutDemand> ExpandLinearCuts(CutListOptimizationRequest request, CutOptimizationProfile profile)
    {
        if (request.LinearCuts is { Count: > 0 })
        {
            return request.LinearCuts.ToArray();
        }

        // Max cannot fail here, because NormalizeProfile has already rejected an empty stock list.
        var maximumStockLength = profile.StockLengths.Max(option => option.LengthMeters);
        return request.QuantityTakeoff.Lines
            .Where(IsLinearOptimizable)
            .SelectMany(line => CreateAggregateLinearCuts(line, maximumStockLength))
            .ToArray();
    }

    /// <summary>
    /// Derived sheet cuts are sized from the profile's smallest sheet stock, so every derived cut
    /// fits some sheet.
    /// </summary>
    private static IReadOnlyList<SheetCutDemand> ExpandSheetCuts(CutListOptimizationRequest request, CutOptimizationProfile profile)
    {
        if (request.SheetCuts is { Count: > 0 })
        {
            return request.SheetCuts.ToArray();
        }

        return request.QuantityTakeoff.Lines
            .Where(IsSheetOptimizable)
            .SelectMany(line => CreateAggregateSheetCuts(line, profile.SheetStocks[0]))
            .ToArray();
    }

    /// <summary>
    /// Only lines measured in linear meters and in one of these framing-type categories are split
    /// into board cuts.
    /// </summary>
    private static bool IsLinearOptimizable(QuantityTakeoffLine line) =>
        line.Unit == MeasurementUnit.LinearMeter &&
        line.Category is QuantityTakeoffCategory.Plates or QuantityTakeoffCategory.Trim or QuantityTakeoffCategory.Headers or
            QuantityTakeoffCategory.Rafters or QuantityTakeoffCategory.Joists or QuantityTakeoffCategory.Studs;

    /// <summary>
    /// An area line qualifies by its category or by a case-insensitive keyword in its description,
    /// so a plywood line in any category is included.
    /// </summary>
    private static bool IsSheetOptimizable(QuantityTakeoffLine line) =>
        line.Unit == MeasurementUnit.SquareMeter &&
        (line.Category is QuantityTakeoffCategory.Drywall or QuantityTakeoffCategory.Roofing or QuantityTakeoffCategory.Flooring ||
            line.Description.Contains("plywood", StringComparison.OrdinalIgnoreCase) ||
            line.Description.Contains("osb", StringComparison.OrdinalIgnoreCase) ||
            line.Description.Contains("subfloor", StringComparison.OrdinalIgnoreCase) ||
            line.Description.Contains("drywall", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Splits the line's base quantity evenly across its sources, then cuts each share into pieces
    /// no longer than the longest stock. Example: 14 m over two sources with 6 m maximum stock
    /// gives each source 7 m, emitted as 6 m and 1 m, so four cuts in all. A line with no sources
    /// is treated as one aggregate source.
    /// </summary>
    private static IEnumerable<LinearCutDemand> CreateAggregateLinearCuts(QuantityTakeoffLine line, double maximumStockLength)
    {
        var pieceCount = Math.Max(1, line.Sources.Count);
        var pieceLength = line.BaseQuantity / pieceCount;
        // A zero or negative quantity yields no cuts.
        if (pieceLength <= 0)
        {
            yield break;
        }

        foreach (var source in line.Sources.DefaultIfEmpty(
            new QuantityTakeoffSource(Guid.Empty, "Aggregate", "Aggregate takeoff", 0, 0)))
        {
            var remaining = pieceLength;
            // The tolerance stops floating-point residue from emitting a near-zero final cut.
            while (remaining > 0.000000001)
            {
                var cutLength = Math.Min(remaining, maximumStockLength);
                yield return new LinearCutDemand(
                    line.MaterialSku,
                    line.Description,
                    cutLength,
                    1,
                    line.MaterialId,
                    $"{source.ElementName}: {source.Source}");
                remaining -= cutLength;
            }
        }
    }

    /// <summary>
    /// Turns an area into whole sheets plus one partial cut for the rest. Example with a 1.2 m by
    /// 2.4 m sheet (2.88 m²) and 7 m²: two full sheets cover 5.76 m². The remaining 1.24 m² becomes
    /// one cut 1.2 m wide and about 1.033 m long.
    /// </summary>
    private static IEnumerable<SheetCutDemand> CreateAggregateSheetCuts(QuantityTakeoffLine line, SheetStockOption sheet)
    {
        if (line.BaseQuantity <= 0)
        {
            yield break;
        }

        var fullSheets = (int)Math.Floor(line.BaseQuantity / sheet.Area);
        for (var index = 0; index < fullSheets; index++)
        {
            yield return new SheetCutDemand(line.MaterialSku, line.Description, sheet.WidthMeters, sheet.LengthMeters, 1, line.MaterialId, "Full sheet area");
        }

        var remainingArea = line.BaseQuantity - fullSheets * sheet.Area;
        if (remainingArea > 0.000000001)
        {
            var width = sheet.WidthMeters;
            // The partial cut keeps the full sheet width. Its length is area divided by width, at
            // least 0.01 m and at most the sheet length.
            var length = Math.Min(sheet.LengthMeters, Math.Max(remainingArea / width, 0.01));
            yield return new SheetCutDemand(line.MaterialSku, line.Description, width, length, 1, line.MaterialId, "Remaining sheet area");
        }
    }

    /// <summary>
    /// Expands demands into single pieces sorted longest first. Each piece goes on the open board
    /// that would have the least length left after it (best-fit decreasing). A new board is opened
    /// only when no open board fits, using the shortest stock length that holds the piece. Demand,
    /// stock, waste and both costs are summed over the results.
    /// </summary>
    private static MaterialCutOptimization OptimizeLinearMaterial(
        string sku,
        string description,
        IReadOnlyCollection<LinearCutDemand> demands,
        CutOptimizationProfile profile,
        QuantityTakeoffReport takeoff)
    {
        var cuts = demands
            .SelectMany(demand => Enumerable.Range(0, demand.Quantity).Select(_ => new AssignedLinearCut(demand.LengthMeters, demand.Source ?? demand.Description)))
            .OrderByDescending(cut => cut.LengthMeters)
            .ToArray();
        var builders = new List<LinearStockBoardBuilder>();
        foreach (var cut in cuts)
        {
            var builder = builders
                .Where(board => board.CanFit(cut, profile.KerfMeters))
                .OrderBy(board => board.RemainingAfter(cut, profile.KerfMeters))
                .FirstOrDefault();
            if (builder is null)
            {
                // Because stock lengths are sorted ascending, this is the shortest option that
                // fits. The 1e-9 tolerance lets a cut equal to a stock length still match it after
                // rounding.
                var stock = profile.StockLengths.FirstOrDefault(option => option.LengthMeters + 1e-9 >= cut.LengthMeters)
                    ?? throw new InvalidOperationException($"Cut {cut.LengthMeters:0.###}m exceeds the longest configured stock length.");
                builder = new LinearStockBoardBuilder(stock.LengthMeters);
                builders.Add(builder);
            }

            builder.Add(cut, profile.KerfMeters);
        }

        // Boards are numbered from 1 in the order they were opened.
        var boards = builders.Select((board, index) => board.ToBoard(index + 1, sku, profile)).ToArray();
        var linearDemand = cuts.Sum(cut => cut.LengthMeters);
        var linearStock = boards.Sum(board => board.StockLengthMeters);
        var linearWaste = boards.Sum(board => board.WasteLengthMeters);
        // Example at a unit cost of 10 with stock of 2.4 m and 3.6 m: pieces of 1.8 m and 1.5 m
        // each need a 2.4 m board when bought alone, so the naive cost is 48. Packed together on
        // one 3.6 m board, they cost 36, for a saving of 12.
        var naiveCost = CalculateNaiveLinearCost(cuts, profile, UnitCost(takeoff, sku));
        var optimizedCost = CalculateOptimizedLinearCost(boards, profile, UnitCost(takeoff, sku));
        return new MaterialCutOptimization(
            sku,
            description,
            CutOptimizationMaterialKind.LinearStock,
            linearDemand,
            linearStock,
            linearWaste,
            Percentage(linearWaste, linearStock),
            naiveCost,
            optimizedCost,
            naiveCost is null || optimizedCost is null ? null : naiveCost.Value - optimizedCost.Value,
            boards,
            []);
    }

    /// <summary>
    /// Uses the same greedy scheme as the linear path, but in two dimensions. Pieces are sorted
    /// largest area first. Each goes on the open sheet with the least free area left after it. A
    /// new sheet uses the smallest-area stock that holds the piece in either orientation.
    /// </summary>
    private static MaterialCutOptimization OptimizeSheetMaterial(
        string sku,
        string description,
        IReadOnlyCollection<SheetCutDemand> demands,
        CutOptimizationProfile profile,
        QuantityTakeoffReport takeoff)
    {
        // Each demand becomes Quantity copies with quantity 1, so the packer places exactly one
        // piece per entry.
        var cuts = demands
            .SelectMany(demand => Enumerable.Range(0, demand.Quantity).Select(_ => new SheetCutDemand(demand.MaterialSku, demand.Description, demand.WidthMeters, demand.LengthMeters, 1, demand.MaterialId, demand.Source)))
            .OrderByDescending(cut => cut.WidthMeters * cut.LengthMeters)
            .ToArray();
        var builders = new List<SheetStockPanelBuilder>();
        foreach (var cut in cuts)
        {
            var panel = builders
                .Where(sheet => sheet.CanFit(cut))
                .OrderBy(sheet => sheet.RemainingAreaAfter(cut))
                .FirstOrDefault();
            if (panel is null)
            {
                // Sheet stock is sorted by area, so this picks the smallest sheet the piece fits,
                // allowing rotation.
                var sheetStock = profile.SheetStocks.FirstOrDefault(option => Fits(option, cut))
                    ?? throw new InvalidOperationException($"Panel cut {cut.WidthMeters:0.###}m x {cut.LengthMeters:0.###}m exceeds configured sheet stock.");
                panel = new SheetStockPanelBuilder(sheetStock.WidthMeters, sheetStock.LengthMeters);
                builders.Add(panel);
            }

            panel.Add(cut);
        }

        var sheets = builders.Select((sheet, index) => sheet.ToSheet(index + 1, sku, profile)).ToArray();
        var demandArea = cuts.Sum(cut => cut.WidthMeters * cut.LengthMeters);
        var stockArea = sheets.Sum(sheet => sheet.Area);
        var wasteArea = sheets.Sum(sheet => sheet.WasteArea);
        var unitCost = UnitCost(takeoff, sku);
        // Both sheet costs multiply stock area by the take-off unit cost. The naive cost prices
        // the smallest fitting sheet for each piece on its own.
        var naiveCost = unitCost is null ? (decimal?)null : cuts.Sum(cut => (decimal)SmallestSheet(profile, cut).Area * unitCost.Value);
        var optimizedCost = unitCost is null ? (decimal?)null : sheets.Sum(sheet => (decimal)sheet.Area * unitCost.Value);
        return new MaterialCutOptimization(
            sku,
            description,
            CutOptimizationMaterialKind.SheetGood,
            demandArea,
            stockArea,
            wasteArea,
            Percentage(wasteArea, stockArea),
            naiveCost,
            optimizedCost,
            naiveCost is null || optimizedCost is null ? null : naiveCost.Value - optimizedCost.Value,
            [],
            sheets);
    }

    /// <summary>
    /// Returns null without a unit cost; otherwise it prices each piece as if it were bought on its
    /// own shortest fitting stock length.
    /// </summary>
    private static decimal? CalculateNaiveLinearCost(IReadOnlyCollection<AssignedLinearCut> cuts, CutOptimizationProfile profile, decimal? unitCost)
    {
        if (unitCost is null)
        {
            return null;
        }

        return cuts.Sum(cut => (decimal)SmallestStock(profile, cut.LengthMeters).LengthMeters * unitCost.Value);
    }

    /// <summary>
    /// Prices only the stock lengths actually opened, whatever is cut from them.
    /// </summary>
    private static decimal? CalculateOptimizedLinearCost(IReadOnlyCollection<LinearStockBoard> boards, CutOptimizationProfile profile, decimal? unitCost)
    {
        if (unitCost is null)
        {
            return null;
        }

        return boards.Sum(board => (decimal)board.StockLengthMeters * unitCost.Value);
    }

    /// <summary>
    /// First throws if nothing is long enough; it is only reached for pieces that already passed
    /// the same check during placement.
    /// </summary>
    private static StockLengthOption SmallestStock(CutOptimizationProfile profile, double length) =>
        profile.StockLengths.First(option => option.LengthMeters + 1e-9 >= length);

    private static SheetStockOption SmallestSheet(CutOptimizationProfile profile, SheetCutDemand cut) =>
        profile.SheetStocks.First(option => Fits(option, cut));

    /// <summary>
    /// Accepts the cut as given or turned 90 degrees, with the same 1e-9 tolerance on each side.
    /// </summary>
    private static bool Fits(SheetStockOption stock, SheetCutDemand cut) =>
        (cut.WidthMeters <= stock.WidthMeters + 1e-9 && cut.LengthMeters <= stock.LengthMeters + 1e-9) ||
        (cut.LengthMeters <= stock.WidthMeters + 1e-9 && cut.WidthMeters <= stock.LengthMeters + 1e-9);

    /// <summary>
    /// Takes the unit cost from the first take-off line with a matching SKU, ignoring case. When no
    /// line matches, the result is null, and every cost in that material's report becomes null.
    /// </summary>
    private static decimal? UnitCost(QuantityTakeoffReport takeoff, string sku) =>
        takeoff.Lines.FirstOrDefault(line => string.Equals(line.MaterialSku, sku, StringComparison.OrdinalIgnoreCase))?.UnitCost;

    /// <summary>
    /// The share of the total as a fraction (0.05 is 5%), as the report and the results window read
    /// it. A total of zero or less gives 0 instead of dividing by zero.
    /// </summary>
    private static double Percentage(double value, double total) => total <= 1e-9 ? 0 : value / total;

    /// <summary>
    /// Tracks one stock board. The kerf is added before every cut except the first, so kerf appears
    /// only between cuts. Example: on a 2.4 m board with 0.003 m kerf, 1.2 m and then 1.197 m fill
    /// it exactly.
    /// </summary>
    private sealed class LinearStockBoardBuilder(double stockLength)
    {
        private readonly double stockLength = stockLength;
        private readonly List<AssignedLinearCut> cuts = [];
        private double used;

        public bool CanFit(AssignedLinearCut cut, double kerf)
        {
            var requiredKerf = cuts.Count == 0 ? 0 : kerf;
            return used + requiredKerf + cut.LengthMeters <= stockLength + 1e-9;
        }

        public double RemainingAfter(AssignedLinearCut cut, double kerf)
        {
            var requiredKerf = cuts.Count == 0 ? 0 : kerf;
            return stockLength - used - requiredKerf - cut.LengthMeters;
        }

        /// <summary>
        /// Rechecks the fit so the used length can never exceed the stock length beyond the
        /// tolerance.
        /// </summary>
        public void Add(AssignedLinearCut cut, double kerf)
        {
            if (!CanFit(cut, kerf))
            {
                throw new InvalidOperationException("Cut does not fit on this board.");
            }

            if (cuts.Count > 0)
            {
                used += kerf;
            }

            cuts.Add(cut);
            used += cut.LengthMeters;
        }

        /// <summary>
        /// The unused tail becomes a single offcut, marked reusable when it reaches the profile
        /// minimum; a fully used board has no offcut. Kerf loss counts one kerf per gap between
        /// cuts, which matches how the used length was built up.
        /// </summary>
        public LinearStockBoard ToBoard(int number, string sku, CutOptimizationProfile profile)
        {
            var remainder = Math.Max(0, stockLength - used);
            var offcuts = remainder <= 1e-9
                ? Array.Empty<LinearOffcut>()
                : [new LinearOffcut(remainder, remainder >= profile.MinimumReusableOffcutMeters)];
            return new LinearStockBoard(number, sku, stockLength, cuts.ToArray(), offcuts)
            {
                KerfLossMeters = Math.Max(0, (cuts.Count - 1) * profile.KerfMeters)
            };
        }
    }

    /// <summary>
    /// Models one sheet as a list of free rectangles that starts as the whole sheet. Each placed
    /// cut replaces its chosen rectangle with at most two smaller ones, so the free rectangles
    /// never overlap. Their total area is always the sheet area minus the placed area. No kerf is
    /// applied to sheets.
    /// </summary>
    private sealed class SheetStockPanelBuilder
    {
        private readonly double width;
        private readonly double length;
        private readonly List<PanelPlacement> placements = [];
        private readonly List<FreeRectangle> free;

        public SheetStockPanelBuilder(double width, double length)
        {
            this.width = width;
            this.length = length;
            free = [new FreeRectangle(0, 0, width, length)];
        }

        public bool CanFit(SheetCutDemand cut) => FindPlacement(cut) is not null;

        /// <summary>
        /// This ignores fit and only ranks sheets that CanFit has already accepted. Its value
        /// equals the sheet's free area minus the cut area.
        /// </summary>
        public double RemainingAreaAfter(SheetCutDemand cut) =>
            free.Sum(rectangle => rectangle.Area) - cut.WidthMeters * cut.LengthMeters;

        public void Add(SheetCutDemand cut)
        {
            var placement = FindPlacement(cut) ?? throw new InvalidOperationException("Cut does not fit on this sheet.");
            // Removing by index is valid because FindPlacement has just run against the current
            // list.
            free.RemoveAt(placement.FreeIndex);
            placements.Add(new PanelPlacement(placement.Rectangle.X, placement.Rectangle.Y, placement.Width, placement.Length, cut.Source ?? cut.Description));
            SplitFreeRectangle(placement.Rectangle, placement.Width, placement.Length);
        }

        public SheetStockPanel ToSheet(int number, string sku, CutOptimizationProfile profile)
        {
            var offcuts = free
                .Where(rectangle => rectangle.Area > 1e-9)
                .Select(rectangle => new SheetOffcut(rectangle.Width, rectangle.Length, rectangle.Area >= profile.MinimumReusableSheetOffcutAreaSquareMeters))
                .ToArray();
            return new SheetStockPanel(number, sku, width, length, placements.ToArray(), offcuts);
        }

        /// <summary>
        /// Scores every free rectangle in both orientations by the area it would leave over and
        /// keeps the lowest score. On a tie the earlier candidate stays, so the unrotated
        /// orientation and the lower index win.
        /// </summary>
        private Placement? FindPlacement(SheetCutDemand cut)
        {
            Placement? best = null;
            void Try(FreeRectangle rectangle, int freeIndex, double cutWidth, double cutLength)
            {
                if (cutWidth > rectangle.Width + 1e-9 || cutLength > rectangle.Length + 1e-9)
                {
                    return;
                }

                var score = rectangle.Area - cutWidth * cutLength;
                if (best is null || score < best.Score)
                {
                    best = new Placement(freeIndex, rectangle, cutWidth, cutLength, score);
                }
            }

            for (var index = 0; index < free.Count; index++)
            {
                var rectangle = free[index];
                Try(rectangle, index, cut.WidthMeters, cut.LengthMeters);
                Try(rectangle, index, cut.LengthMeters, cut.WidthMeters);
            }

            return best;
        }

        /// <summary>
        /// Makes a guillotine split. The strip to the right of the cut spans only the cut's length,
        /// and the strip above spans the full rectangle width. Example: a 0.5 by 1.0 cut in a 1.2
        /// by 2.4 rectangle leaves 0.7 by 1.0 on the right and 1.2 by 1.4 above. Strips of 1e-9 or
        /// less are dropped.
        /// </summary>
        private void SplitFreeRectangle(FreeRectangle usedRectangle, double usedWidth, double usedLength)
        {
            var rightWidth = usedRectangle.Width - usedWidth;
            var topLength = usedRectangle.Length - usedLength;
            if (rightWidth > 1e-9)
            {
                free.Add(new FreeRectangle(usedRectangle.X + usedWidth, usedRectangle.Y, rightWidth, usedLength));
            }

            if (topLength > 1e-9)
            {
                free.Add(new FreeRectangle(usedRectangle.X, usedRectangle.Y + usedLength, usedRectangle.Width, topLength));
            }
        }

        /// <summary>
        /// Width and Length hold the cut as oriented for this placement, which may be rotated from
        /// the demand.
        /// </summary>
        private sealed record Placement(int FreeIndex, FreeRectangle Rectangle, double Width, double Length, double Score);

        private sealed record FreeRectangle(double X, double Y, double Width, double Length)
        {
            public double Area => Width * Length;
        }
    }
}
