/*
 * Runs an interactive shaft placement preview in Revit and, once the user confirms, creates the
 * real model elements. The Start overloads all go through StartInternal. StartInternal checks the
 * bottom floor, builds the helper services for the active document, resets the per-run state and
 * attaches OnIdling to the application's Idling event. On each idle tick, OnIdling polls the
 * keyboard and mouse and rotates the footprint in quarter turns on Space. It maps the cursor to a
 * world point, builds a rectangle, resolves a vertical span and redraws the preview only when
 * something changed. Selecting the preview wire or face clears the preview and, inside one
 * transaction group, creates shaft openings, bus ducts, branch boxes, brackets and supports, then
 * groups them. Esc clears the preview and cancels, and Cleanup detaches the handler and fires the
 * completion callback once.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ObteRo.Models.EPSAutoModeling;
using ObteRo.Services.Preview;
using ObteRo.Utils;
using ExternalDefinition = Autodesk.Revit.DB.ExternalDefinition;
using Level = Autodesk.Revit.DB.Level;
using Opening = Autodesk.Revit.DB.Opening;
using Point = Autodesk.Revit.DB.Point;

namespace ObteRo.Services.EPSAutoModeling.Preview;

/// <summary>
/// EPSオートモデリングを描画するクラス。
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class EPSAutoModelingPreviewFactory
{
    /// <summary>
    /// Preview width in millimetres, used only when no modeling context is given. With a context,
    /// the width is instead pitch × (systems − 1) + 2 × _shaftMarginMm.
    /// </summary>
    private readonly double _defaultWidthMm;
    /// <summary>
    /// Fixed short side of the shaft rectangle in millimetres. BuildRect swaps it with the width on
    /// odd rotation steps.
    /// </summary>
    private readonly double _shaftDepthMm;
    private readonly double _shaftMarginMm;
    /// <summary>
    /// Minimum number of milliseconds between two preview refreshes. A fresh Esc, Space or
    /// preview-selection edge bypasses this limit.
    /// </summary>
    private readonly int _updateIntervalMs;
    /// <summary>
    /// Screen margin in pixels, passed to PreviewCursorWorldService when it is built in
    /// StartInternal.
    /// </summary>
    private readonly int _viewMarginPx;
    /// <summary>
    /// Thickness of the highlight face, passed to PreviewElementController.
    /// </summary>
    private readonly double _highlightFaceThicknessMm;
    /// <summary>
    /// Key codes that OnIdling passes to NativeInput.IsKeyDown on every tick.
    /// </summary>
    private readonly int _vkLButton;
    private readonly int _vkEscape;
    private readonly int _vkSpace;
    private readonly NativeInput _input;
    /// <summary>
    /// Time source for the refresh throttle. It is restarted in StartInternal and stopped in
    /// Cleanup, so elapsed times are relative to the current run.
    /// </summary>
    private readonly Stopwatch _stopwatch;

    /// <summary>
    /// Set by the constructor and reassigned in StartInternal. Cleanup and OnIdling dereference it
    /// to detach and reattach the Idling handler.
    /// </summary>
    private UIApplication? _uiapp;
    private UIDocument? _uidoc;
    private Document? _doc;

    /// <summary>
    /// Helper services rebuilt on every StartInternal from the active document, so they always
    /// operate on the _doc of the current run.
    /// </summary>
    private PreviewCursorWorldService? _cursorWorldService;
    private LevelSpanResolver? _levelSpanResolver;
    private PreviewElementController? _previewController;
    private BusDuctRiserFactory? _busDuctRiserFactory;
    private BranchBoxPlacementService? _branchBoxPlacementService;
    private FloorSupportMaterialFactory? _floorSupportFactory;
    private FloorSupportBracketFactory? _floorSupportBracketFactory;
    private EpsAutoModelingModelingContext? _modelingContext;
    /// <summary>
    /// Raw notification callback. ShowWarningsIfAny sends the collected warnings through it, and
    /// nothing is reported when it is null.
    /// </summary>
    private Action<EpsAutoModelingNotification>? _notify;
    /// <summary>
    /// Adapter that turns a (title, message, level) triple into an EpsAutoModelingNotification for
    /// _notify. It is null whenever _notify is null.
    /// </summary>
    private Action<string, string, EpsAutoModelingNotificationLevel>? _notifyMessage;
    /// <summary>
    /// One-shot callbacks: each is copied to a local and nulled before it is invoked, so it fires
    /// at most once per run.
    /// </summary>
    private Action? _onCompleted;
    private Action? _onCanceled;
    /// <summary>
    /// True between StartInternal and Cleanup. It blocks a second Start and makes OnIdling do
    /// nothing after the run ends.
    /// </summary>
    private bool _running;

    /// <summary>
    /// Quarter-turn count kept in the range 0..3. Space advances it and wraps 3 back to 0.
    /// </summary>
    private int _rotationStep;
    /// <summary>
    /// Key and selection states from the previous tick. Comparing them with the current states
    /// turns a held key into a single press edge.
    /// </summary>
    private bool _lastLDown;
    private bool _lastEsc;
    private bool _lastSpace;
    private bool _lastPreviewSelected;
    /// <summary>
    /// Center and vertical span of the last drawn preview. A null center forces the first draw, and
    /// OnIdling redraws only when these differ from the new values.
    /// </summary>
    private XYZ? _lastCenter;
    private double _lastZBottom;
    private double _lastZTop;
    /// <summary>
    /// Forces a redraw after a rotation even when the cursor and span have not moved.
    /// </summary>
    private bool _dirtyRotation;
    /// <summary>
    /// Stopwatch time of the last processed tick, compared with _updateIntervalMs for throttling.
    /// </summary>
    private long _lastUpdateMs;

    /// <summary>
    /// EPSAutoModelingPreviewFactory のインスタンスを初期化します。
    /// </summary>
    /// <param name="application">Revitアプリケーション</param>
    public EPSAutoModelingPreviewFactory(UIApplication application)
    {
        _defaultWidthMm = 3000;
        _shaftDepthMm = 310;
        _shaftMarginMm = 65;
        _updateIntervalMs = 40;
        _viewMarginPx = 80;
        _highlightFaceThicknessMm = 1.0;
        _vkLButton = 0x01;
        _vkEscape = 0x1B;
        _vkSpace = 0x20;

        _input = new NativeInput();
        _stopwatch = new Stopwatch();

        // The application is required up front. StartInternal still reads RevitApi.Uiapp if _uiapp
        // is null at that point.
        _uiapp = application ?? throw new ArgumentNullException(nameof(application));
        // NaN marks "nothing drawn yet", so ResolvePreviewCursorPlaneZ skips the cached bottom
        // until the first successful draw.
        _lastZBottom = double.NaN;
        _lastZTop = double.NaN;
    }

    /// <summary>
    /// EPSオートモデリング開始
    /// </summary>
    public void Start()
    {
        // Without a context, the preview uses the fixed default width, and the vertical span comes
        // from the document's levels alone.
        StartInternal(
            context: null,
            notify: null,
            onCompleted: null,
            onCanceled: null);
    }

    /// <summary>
    /// 調整パッドの入力内容を反映したコンテキストでプレビューを開始します。
    /// </summary>
    /// <param name="context">プレビュー適用済み入力値コンテキスト</param>
    /// <exception cref="Exception">必要な前提データが不足している場合</exception>
    public void Start(EpsAutoModelingModelingContext context)
    {
        // A null context is only reachable through the parameterless overload; here it throws
        // ArgumentNullException instead.
        ArgumentNullException.ThrowIfNull(context);
        StartInternal(
            context: context,
            notify: null,
            onCompleted: null,
            onCanceled: null);
    }

    /// <summary>
    /// 調整パッドの入力内容を反映したコンテキストでプレビューを開始し、通知コールバックを設定します。
    /// </summary>
    /// <param name="context">プレビュー適用済み入力値コンテキスト</param>
    /// <param name="notify">通知メッセージを受け取るコールバック</param>
    /// <exception cref="Exception">必要な前提データが不足している場合</exception>
    public void Start(EpsAutoModelingModelingContext context, Action<EpsAutoModelingNotification>? notify)
    {
        ArgumentNullException.ThrowIfNull(context);
        StartInternal(
            context: context,
            notify: notify,
            onCompleted: null,
            onCanceled: null);
    }

    /// <summary>
    /// 調整パッドの入力内容を反映したコンテキストでプレビューを開始し、完了/キャンセル時コールバックを設定します。
    /// </summary>
    /// <param name="context">プレビュー適用済み入力値コンテキスト</param>
    /// <param name="notify">通知メッセージを受け取るコールバック</param>
    /// <param name="onCompleted">作図完了時に呼ばれるコールバック</param>
    /// <param name="onCanceled">Escでキャンセルされた時に呼ばれるコールバック</param>
    /// <exception cref="Exception">必要な前提データが不足している場合</exception>
    public void Start(
        EpsAutoModelingModelingContext context,
        Action<EpsAutoModelingNotification>? notify,
        Action? onCompleted,
        Action? onCanceled)
    {
        ArgumentNullException.ThrowIfNull(context);
        StartInternal(
            context: context,
            notify: notify,
            onCompleted: onCompleted,
            onCanceled: onCanceled);
    }

    private void StartInternal(
        EpsAutoModelingModelingContext? context,
        Action<EpsAutoModelingNotification>? notify,
        Action? onCompleted,
        Action? onCanceled)
    {
        // Falls back to RevitApi.Uiapp only when the stored application is null, and throws if
        // both are null.
        var uiapp = _uiapp ?? RevitApi.Uiapp
            ?? throw new InvalidOperationException("RevitApi.Uiapp is null.");

        // Checked before _running, so a missing active document throws even while a run is already
        // in progress.
        if (uiapp.ActiveUIDocument is null)
        {
            throw new InvalidOperationException("ActiveUIDocument is null.");
        }

        // A Start call during a run is ignored: the new context and callbacks are dropped, and the
        // current run keeps its own.
        if (_running)
        {
            return;
        }

        _uiapp = uiapp;
        _uidoc = uiapp.ActiveUIDocument;
        _doc = _uidoc.Document;
        _modelingContext = context;
        _notify = notify;
        // Wraps notify so that callers with a (title, message, level) triple can use the same
        // sink.
        _notifyMessage = notify is null
            ? null
            : (title, message, level) => notify(new EpsAutoModelingNotification(level, title, message));
        _onCompleted = onCompleted;
        _onCanceled = onCanceled;
        // Runs after _doc is assigned but before _running is set and before the Idling handler is
        // attached. A validation throw therefore leaves no live session behind.
        ValidateBottomFloorObjectAvailability(context);

        // Lowest level elevation, or NaN when the document has no levels. It becomes the cursor
        // service's initial plane height.
        var z0 = GetGlobalLowestLevelZ(_doc);
        _cursorWorldService = new PreviewCursorWorldService(_uidoc, _doc, _input, _viewMarginPx, z0);
        _levelSpanResolver = new LevelSpanResolver(_doc);
        _previewController = new PreviewElementController(_doc, _highlightFaceThicknessMm);
        _busDuctRiserFactory = new BusDuctRiserFactory(_doc);
        _branchBoxPlacementService = new BranchBoxPlacementService(_doc);
        _floorSupportFactory = new FloorSupportMaterialFactory(_doc);
        _floorSupportBracketFactory = new FloorSupportBracketFactory(_doc);

        // Resets the per-run state. _dirtyRotation starts true so that the first successful tick
        // always draws.
        _rotationStep = 0;
        _lastLDown = false;
        _lastEsc = false;
        _lastSpace = false;
        _lastPreviewSelected = false;
        _lastCenter = null;
        _dirtyRotation = true;
        _lastUpdateMs = 0;
        _running = true;

        // The handler is attached last, so OnIdling never runs against half-initialised fields.
        _stopwatch.Restart();
        _uiapp.Idling += OnIdling;
    }

    /// 元モデルに存在しない床オブジェクトならば、プレビューすら開始しないようあらかじめバリデーションを行う
    private void ValidateBottomFloorObjectAvailability(
        EpsAutoModelingModelingContext? context)
    {
        // No context, or a context without floors, means there is nothing to validate.
        if (context is null || context.FloorZMmByFloor.Count == 0)
        {
            return;
        }

        // Picks the label with the smallest floor height, skipping labels that are blank after
        // trimming. For example, {"2F": 4000, "1F": 0, " ": -500} yields "1F", because " " trims
        // to empty.
        var bottomFloorLabel = context.FloorZMmByFloor
            .OrderBy(pair => pair.Value)
            .Select(pair => pair.Key?.Trim())
            .FirstOrDefault(label => !string.IsNullOrWhiteSpace(label)) ?? string.Empty;

        if (string.IsNullOrWhiteSpace(bottomFloorLabel))
        {
            return;
        }

        // Scans every Floor element and checks whether its level's name matches the bottom label,
        // ignoring case.
        var hasBottomFloorObject = new FilteredElementCollector(_doc!)
            .OfClass(typeof(Floor))
            .Cast<Floor>()
            .Any(floor =>
                _doc!.GetElement(floor.LevelId) is Level level
                && string.Equals(level.Name, bottomFloorLabel, StringComparison.OrdinalIgnoreCase));

        if (hasBottomFloorObject)
        {
            return;
        }

        // This exception propagates out of Start, so the preview never begins.
        throw new InvalidOperationException(
            $"最下レベル「{bottomFloorLabel}」に対応する有効な床オブジェクトを取得できないため、コマンドを終了します。");
    }


    /// <summary>
    /// OnIdlingイベントのメインルーチン
    /// </summary>
    /// <param name="sender">イベント送信元</param>
    /// <param name="e">イベント引数</param>
    private void OnIdling(object? sender, IdlingEventArgs e)
    {
        // An Idling event may still arrive after Cleanup; returning here makes such a call a
        // no-op.
        if (!_running)
        {
            return;
        }

        var escDown = _input.IsKeyDown(_vkEscape);
        var spaceDown = _input.IsKeyDown(_vkSpace);
        var lDown = _input.IsKeyDown(_vkLButton);
        var previewSelected = IsPreviewElementSelected();

        // A press counts only on the tick where the key goes from up to down. Holding Space for
        // ten ticks therefore rotates the footprint once.
        var pressedEsc = escDown && !_lastEsc;
        var pressedSpace = spaceDown && !_lastSpace;
        // Confirmation fires only when the preview first becomes selected. A selection that
        // persists does not trigger creation again.
        var selectedPreview = previewSelected && !_lastPreviewSelected;
        var confirmSelectedPreview = selectedPreview;

        // The stored states are updated before the throttle check. Any fresh edge bypasses the
        // throttle, so no edge is recorded without also being handled.
        _lastEsc = escDown;
        _lastSpace = spaceDown;
        _lastLDown = lDown;
        _lastPreviewSelected = previewSelected;

        var now = _stopwatch.ElapsedMilliseconds;
        // For example, when 25 ms have passed since the last update and there is no fresh edge,
        // the tick is skipped.
        if (now - _lastUpdateMs < _updateIntervalMs && !pressedEsc && !pressedSpace && !confirmSelectedPreview)
        {
            return;
        }

        _lastUpdateMs = now;

        // ===  Escapeが押された === 
        if (pressedEsc)
        {
            // The preview is cleared in its own transaction, and any failure there is swallowed so
            // that the cancel path always finishes.
            try
            {
                using (var t = new Transaction(_doc!, "Clear Preview"))
                {
                    t.Start();
                    _previewController!.Clear();
                    t.Commit();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // _onCompleted is nulled before Cleanup so that a cancel fires only onCanceled and
                // never the completion callback.
                _onCompleted = null;
                Cleanup();
                // onCanceled is taken and nulled before it runs, so it is invoked at most once.
                var onCanceled = _onCanceled;
                _onCanceled = null;
                onCanceled?.Invoke();
            }

            return;
        }

        // === スペースが押された ===
        if (pressedSpace)
        {
            // Cycles 0 → 1 → 2 → 3 → 0. The redraw flag makes the new orientation appear even if
            // the cursor has not moved.
            _rotationStep = (_rotationStep + 1) % 4;
            _dirtyRotation = true;
        }

        // The cursor plane height is the context's bottom span if one resolves, else the last
        // drawn bottom, else the lowest level.
        var z = ResolvePreviewCursorPlaneZ();

        // If the cursor cannot be mapped to a world point on that plane, the tick ends without
        // drawing or confirming.
        var hasCenter = _cursorWorldService!.TryGetCursorCenterWorld(z, out var center);
        if (!hasCenter)
        {
            return;
        }


        var width = _defaultWidthMm;

        if (_modelingContext is not null)
        {
            var effectiveSystemCount1 = GetEffectiveSystemCount(_modelingContext);
            // Example: with pitch 400 mm and 4 systems, the width is 400 × 3 + 130 = 1330 mm. With
            // 1 or 0 systems, it is the 130 mm of margins alone.
            width = Math.Max(
                _shaftMarginMm * 2.0,
                _modelingContext.PitchMm * Math.Max(0, effectiveSystemCount1 - 1) + (_shaftMarginMm * 2.0));
        }

        // Builds the axis-aligned footprint around the cursor, with width and depth swapped on odd
        // rotation steps.
        BuildRect(center, _rotationStep, width, _shaftDepthMm, out var minXY, out var maxXY);

        // Vertical span, tried in three stages: first the context's shaft spans, then the levels
        // around the rectangle, then the lowest and highest levels of the document.
        var resolved = TryResolvePreviewZSpanFromModelingContext(out var zBottom, out var zTop);
        if (!resolved)
        {
            resolved = TryResolvePreviewZSpan(minXY, maxXY, out zBottom, out zTop);
        }

        if (!resolved)
        {
            zBottom = GetGlobalLowestLevelZ(_doc!);
            zTop = GetGlobalHighestLevelZ(_doc!);
        }

        // Ensures a positive height. A NaN top (for example, no levels) or a top at or below the
        // bottom becomes bottom + 3000 mm.
        if (double.IsNaN(zTop) || zTop <= zBottom)
        {
            zTop = zBottom + UnitUtils.ConvertToInternalUnits(3000, UnitTypeId.Millimeters);
        }

        // Redraws only on a change: a first draw, a rotation, an XY move beyond 1e-6 internal
        // units (feet), or a span change beyond 1e-9.
        if (_lastCenter is null ||
            _dirtyRotation ||
            !IsAlmostEqualTo(_lastCenter, center, 1e-6) ||
            Math.Abs(_lastZBottom - zBottom) > 1e-9 ||
            Math.Abs(_lastZTop - zTop) > 1e-9)
        {
            // Each redraw is committed in its own transaction, so the preview elements exist in
            // the document between ticks.
            using (var t = new Transaction(_doc!, "Update Preview"))
            {
                t.Start();
                _previewController!.DrawOrUpdate(minXY, maxXY, zBottom, zTop, _rotationStep);
                t.Commit();
            }

            _lastCenter = center;
            _lastZBottom = zBottom;
            _lastZTop = zTop;
            _dirtyRotation = false;
        }

        // プレビュー線分/面を選択状態にするとIdlingで線形状確定へ進む。
        if (confirmSelectedPreview)
        {
            // The handler is detached while the model is built, so no idle tick can run OnIdling
            // during the creation transactions.
            _uiapp!.Idling -= OnIdling;

            try
            {
                // Empties the selection before the selected preview elements are deleted.
                if (selectedPreview)
                {
                    _uidoc!.Selection.SetElementIds(new List<ElementId>());
                }

                // Warnings from every stage are collected here. The set of created element IDs
                // removes duplicates before grouping.
                var warnings = new List<string>();
                var createdElementIds = new HashSet<ElementId>();

                // The preview is removed in its own committed transaction before the transaction
                // group opens.
                ClearPreviewBeforeModelCreation();

                // Assimilate at the end merges the opening, placement and grouping transactions
                // into a single undo step.
                using (var modelingGroup = new TransactionGroup(_doc!, "EPS Auto Modeling"))
                {
                    modelingGroup.Start();

                    using (var t = new Transaction(_doc!, "Create Shaft Opening"))
                    {
                        t.Start();

                        // With a context, one opening is created per merged floor span. Without
                        // one, a single opening covers the previewed rectangle.
                        if (_modelingContext is not null)
                        {
                            var placementCenterXY = ComputePlacementCenterXY(_modelingContext, center, _rotationStep);

                            CreateShaftOpeningsForAllFloors(
                                context: _modelingContext,
                                centerXY: placementCenterXY,
                                rotationStep: _rotationStep,
                                warnings: warnings,
                                createdElementIds: createdElementIds);

                            // Later placements use the same center as the openings.
                            // ComputePlacementCenterXY currently returns the preview center
                            // unchanged.
                            center = placementCenterXY;
                        }
                        else
                        {
                            CreateShaftOpening(
                                minXY: minXY,
                                maxXY: maxXY,
                                warnings: warnings,
                                createdElementIds: createdElementIds);
                        }

                        if (_modelingContext is not null)
                        {
                            // Each placement stage has its own try block. A failure is recorded as
                            // a warning and the later stages still run inside the same
                            // transaction.
                            try
                            {
                                var placedSystems = _busDuctRiserFactory!.PlaceBusDucts(
                                    context: _modelingContext,
                                    previewCenterXY: center,
                                    rotationStep: _rotationStep,
                                    warnings: warnings,
                                    createdElementIds: createdElementIds);

                                // Branch boxes are placed from the systems returned by
                                // PlaceBusDucts. If bus duct placement throws, branch boxes are
                                // skipped as well.
                                _branchBoxPlacementService!.PlaceBranchBoxes(
                                    context: _modelingContext,
                                    placedPjs: placedSystems,
                                    rotationStep: _rotationStep,
                                    warnings: warnings,
                                    createdElementIds: createdElementIds);
                            }
                            catch (Exception ex)
                            {
                                warnings.Add($"バスダクト系統の作図に失敗しました：{ex.Message}");
                            }

                            try
                            {
                                _floorSupportBracketFactory!.PlaceFloorSupportBrackets(
                                    context: _modelingContext,
                                    previewCenterXY: center,
                                    rotationStep: _rotationStep,
                                    warnings: warnings,
                                    createdElementIds: createdElementIds);
                            }
                            catch (Exception ex)
                            {
                                warnings.Add($"床支持金具の作図に失敗しました：{ex.Message}");
                            }

                            try
                            {
                                _floorSupportFactory!.PlaceFloorSupports(
                                    context: _modelingContext,
                                    previewCenterXY: center,
                                    rotationStep: _rotationStep,
                                    warnings: warnings,
                                    createdElementIds: createdElementIds);
                            }
                            catch (Exception ex)
                            {
                                warnings.Add($"床支持鋼材の作図に失敗しました：{ex.Message}");
                            }
                        }

                        // The creation transaction is committed before grouping, because the group
                        // is made in a separate transaction inside the same group.
                        t.Commit();
                        TryCreateModelGroup(createdElementIds, warnings);
                        modelingGroup.Assimilate();
                    }
                }

                // Warnings are reported after the transaction group is closed. Cleanup then ends
                // the run and fires onCompleted.
                ShowWarningsIfAny(warnings);
                Cleanup();
            }
            finally
            {
                // If an exception escapes before Cleanup, _running is still true, so the handler
                // is reattached and the session continues. After a normal Cleanup, the handler
                // stays detached.
                if (_running)
                {
                    _uiapp!.Idling += OnIdling;
                }
            }
        }

        return;
    }

    /// <summary>
    /// Returns false until the controller holds both preview IDs. After that, selecting either the
    /// wire or the face counts as a confirmation.
    /// </summary>
    private bool IsPreviewElementSelected()
    {
        if (_previewController!.WireId == null ||
            _previewController.FaceId == null)
        {
            return false;
        }

        var selectedIds = _uidoc!.Selection.GetElementIds();
        return selectedIds.Contains(_previewController.WireId) ||
               selectedIds.Contains(_previewController.FaceId);
    }

    /// <summary>
    /// Wraps the created elements into one model group. Failures are turned into warnings instead
    /// of aborting the already committed creation.
    /// </summary>
    private void TryCreateModelGroup(
        IReadOnlyCollection<ElementId> createdElementIds,
        ICollection<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(createdElementIds);
        ArgumentNullException.ThrowIfNull(warnings);

        var groupTargetIds = new List<ElementId>();
        // Drops invalid IDs and IDs whose element no longer exists in the document, then removes
        // duplicates.
        groupTargetIds.AddRange(createdElementIds
            .Where(id => id != ElementId.InvalidElementId && _doc!.GetElement(id) is not null)
            .Distinct());
        if (groupTargetIds.Count == 0)
        {
            return;
        }

        try
        {
            using var groupTransaction = new Transaction(_doc!, "Group EPS Auto Modeling Elements");
            groupTransaction.Start();

            // Routes failures raised during NewGroup through
            // EPSAutoModelingGroupWarningPreprocessor for this transaction only.
            var failureOptions = groupTransaction.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(new EPSAutoModelingGroupWarningPreprocessor());
            groupTransaction.SetFailureHandlingOptions(failureOptions);

            _doc!.Create.NewGroup(groupTargetIds);
            groupTransaction.Commit();
        }
        catch (ArgumentException ex)
        {
            warnings.Add($"作成要素のグループ化に失敗しました: {ex.Message}");
        }
        catch (InvalidOperationException ex)
        {
            warnings.Add($"作成要素のグループ化に失敗しました: {ex.Message}");
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException ex)
        {
            warnings.Add($"作成要素のグループ化に失敗しました: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates the opening for the path without a context. Its vertical range comes from the levels
    /// found around the rectangle.
    /// </summary>
    private void CreateShaftOpening(XYZ minXY, XYZ maxXY, ICollection<string> warnings, ICollection<ElementId>? createdElementIds = null)
    {
        var (bottom, top) = _levelSpanResolver!.GetBottomTopLevelsForRect(minXY, maxXY);

        // 上下Levelが見つからない／同一の場合は、レベル一覧から下端・上端で決定（暫定仕様: 最下端～最上端）
        if (bottom is null || top is null || bottom.Id == top.Id)
        {
            var orderedLevels = new List<Level>();
            orderedLevels.AddRange(new FilteredElementCollector(_doc!)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation));

            // At least two levels are needed for distinct bottom and top levels; otherwise both
            // checks below fail and a warning is added.
            if (orderedLevels.Count >= 2)
            {
                bottom = orderedLevels[0];
                top = orderedLevels[^1];
            }
        }

        // ここでも見つからない場合は作成スキップ
        if (bottom is null || top is null || bottom.Id == top.Id)
        {
            warnings.Add("シャフト開口を作成できるレベルスパンが見つかりませんでした。");
            return;
        }

        var factory = new ShaftFactory(_doc!);
        // Both offsets are 0, so the opening runs exactly from the bottom level to the top level.
        var createdOpening = factory.CreateRectShaftOpening(bottom, top, minXY, maxXY, 0, 0, warnings);
        createdElementIds?.Add(createdOpening.Id);
    }

    /// <summary>
    /// Creates one opening per run of consecutive floor spans that share the same column range,
    /// each sized to that range.
    /// </summary>
    private void CreateShaftOpeningsForAllFloors(
        EpsAutoModelingModelingContext context,
        XYZ centerXY,
        int rotationStep,
        ICollection<string> warnings,
        ICollection<ElementId>? createdElementIds = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(centerXY);
        ArgumentNullException.ThrowIfNull(warnings);

        // At least two floors are needed to form even one span.
        if (context.FloorZMmByFloor.Count < 2)
        {
            warnings.Add("フロアが2つ以上存在しないため、シャフト開口を作成できませんでした。");
            return;
        }

        var orderedFloors = new List<KeyValuePair<string, double>>();
        // Floors are sorted by height, so index i and i + 1 are adjacent floors.
        orderedFloors.AddRange(context.FloorZMmByFloor.OrderBy(kv => kv.Value));
        var baseRangesByFloor = BuildShaftRangeBySpan(context);

        if (baseRangesByFloor.Count == 0)
        {
            warnings.Add("設定表から有効なシャフト開口範囲を解決できませんでした。");
            return;
        }

        var orderedLevels = new List<Level>();
        orderedLevels.AddRange(new FilteredElementCollector(_doc!)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(level => level.Elevation));
        // Duplicate level names, ignoring case, keep the lowest level, because orderedLevels is
        // sorted by elevation.
        var levelByName = orderedLevels
            .GroupBy(level => level.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToDictionary(level => level.Name, level => level, StringComparer.OrdinalIgnoreCase);
        // Maps a level name to the first floor hosted on it. Floors whose level does not resolve
        // are left out.
        var floorByLevelName = new FilteredElementCollector(_doc!)
            .OfClass(typeof(Floor))
            .Cast<Floor>()
            .Select(floor => new { Floor = floor, Level = _doc!.GetElement(floor.LevelId) as Level })
            .Where(x => x.Level is not null)
            .GroupBy(x => x.Level!.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First().Floor)
            .ToDictionary(floor => (_doc!.GetElement(floor.LevelId) as Level)!.Name, floor => floor, StringComparer.OrdinalIgnoreCase);
        // Holds an entry for each label in FloorZMmByFloor. Below it serves only to check that
        // both ends of a span have a height.
        var supportSteelZInternalByFloor = ComputeSupportSteelZInternalByFloor(context, orderedLevels);
        var shaftFactory = new ShaftFactory(_doc!);
        _ = ResolveBaseFloorElevationInternal(context.BaseFloorLabel, orderedLevels);
        var rotationAngleRad = ToRotationAngleRad(rotationStep);
        _ = Transform.CreateRotation(XYZ.BasisZ, rotationAngleRad);

        // Example: floors 1F, 2F, 3F, 4F with ranges (1F, 2F) = 0..2, (2F, 3F) = 0..2 and (3F, 4F)
        // = 0..3. This yields one opening from 1F to 3F over columns 0..2, then one from 3F to 4F
        // over columns 0..3.
        var floorIndex = 0;
        while (floorIndex < orderedFloors.Count - 1)
        {
            var bottomFloor = orderedFloors[floorIndex].Key;
            var topFloor = orderedFloors[floorIndex + 1].Key;
            // An adjacent pair without a requested range leaves a gap; no opening is created
            // there.
            if (!baseRangesByFloor.TryGetValue((bottomFloor, topFloor), out var baseRange))
            {
                floorIndex++;
                continue;
            }

            var spanEndFloorIndex = floorIndex;
            // The bound keeps spanEndFloorIndex + 2 inside the list. Record equality compares the
            // minimum and maximum column indices by value.
            while (spanEndFloorIndex + 1 < orderedFloors.Count - 1)
            {
                var nextFloorA = orderedFloors[spanEndFloorIndex + 1].Key;
                var nextFloorB = orderedFloors[spanEndFloorIndex + 2].Key;
                if (!baseRangesByFloor.TryGetValue((nextFloorA, nextFloorB), out var nextRange) ||
                    !Equals(baseRange, nextRange))
                {
                    break;
                }

                spanEndFloorIndex++;
            }

            // The top of the opening becomes the last floor of the merged run.
            topFloor = orderedFloors[spanEndFloorIndex + 1].Key;

            // Skips the whole merged run unless both end labels have an entry in the support steel
            // height table.
            if (!supportSteelZInternalByFloor.TryGetValue(bottomFloor, out _) ||
                !supportSteelZInternalByFloor.TryGetValue(topFloor, out _))
            {
                warnings.Add($"シャフト作成に必要な床支持鋼材の配置高さが解決できないためスキップしました。Bottom: {bottomFloor}, Top: {topFloor}");
                floorIndex = spanEndFloorIndex + 1;
                continue;
            }

            // SL values are offsets from the level in millimetres, converted to internal units. A
            // missing or NaN value means an offset of 0.
            var bottomSlZInternal = context.SlMmByFloor.TryGetValue(bottomFloor, out var bottomSlMm) && !double.IsNaN(bottomSlMm)
                ? UnitUtils.ConvertToInternalUnits(bottomSlMm, UnitTypeId.Millimeters)
                : 0;
            var topSlZInternal = context.SlMmByFloor.TryGetValue(topFloor, out var topSlMm) && !double.IsNaN(topSlMm)
                ? UnitUtils.ConvertToInternalUnits(topSlMm, UnitTypeId.Millimeters)
                : 0;

            // A label is resolved first through a floor on a level with that name, then through a
            // level with that name.
            var bottomLevel = ResolveLevelByFloorOrLevel(bottomFloor, floorByLevelName, levelByName);
            var topLevel = ResolveLevelByFloorOrLevel(topFloor, floorByLevelName, levelByName);
            if (bottomLevel is null || topLevel is null)
            {
                warnings.Add($"シャフト作成に必要なレベルが見つからないためスキップしました。Bottom: {bottomFloor}, Top: {topFloor}");
                floorIndex = spanEndFloorIndex + 1;
                continue;
            }

            if (bottomLevel.Id == topLevel.Id)
            {
                warnings.Add($"シャフト作成に必要な上下レベルが同一のためスキップしました。Bottom: {bottomLevel.Name}, Top: {topLevel.Name}");
                floorIndex = spanEndFloorIndex + 1;
                continue;
            }

            // The column count is at least 1. For range 0..2 with pitch 400 mm, the width is 400 ×
            // 2 + 130 = 930 mm.
            var columnSpan = Math.Max(1, baseRange.MaxColumnIndex - baseRange.MinColumnIndex + 1);
            var panelSpanWidthMm = Math.Max(
                _shaftMarginMm * 2.0,
                context.PitchMm * Math.Max(0, columnSpan - 1) + (_shaftMarginMm * 2.0));

            // Every opening is centered on the same point; only its width varies with the column
            // range.
            BuildRect(centerXY, rotationStep, panelSpanWidthMm, _shaftDepthMm, out var createMinXY, out var createMaxXY);

            var createdOpening = shaftFactory.CreateRectShaftOpening(
                bottomLevel: bottomLevel,
                topLevel: topLevel,
                minXY: createMinXY,
                maxXY: createMaxXY,
                bottomOffsetInternal: bottomSlZInternal,
                topOffsetInternal: topSlZInternal,
                warnings: warnings);
            createdElementIds?.Add(createdOpening.Id);

            // Continues after the merged run, so each floor pair is used at most once.
            floorIndex = spanEndFloorIndex + 1;
        }
    }

    /// <summary>
    /// Gives the height of the plane used to project the cursor, preferring the context span so
    /// that the preview follows the modeled floors.
    /// </summary>
    private double ResolvePreviewCursorPlaneZ()
    {
        if (TryResolvePreviewZSpanFromModelingContext(out var bottomZ, out _))
        {
            return bottomZ;
        }

        if (!double.IsNaN(_lastZBottom))
        {
            return _lastZBottom;
        }

        return GetGlobalLowestLevelZ(_doc!);
    }

    /// <summary>
    /// Combines all span ranges into one range from the smallest minimum to the largest maximum.
    /// With no spans, it falls back to 0..count − 1, for example 0..3 for four systems.
    /// </summary>
    private EffectiveSystemRange GetPreviewEffectiveSystemRange(EpsAutoModelingModelingContext context)
    {
        var rangesByFloor = BuildShaftRangeBySpan(context);
        if (rangesByFloor.Count == 0)
        {
            var fallbackCount = GetEffectiveSystemCount(context);
            return new EffectiveSystemRange(0, Math.Max(0, fallbackCount - 1));
        }

        var minColumnIndex = rangesByFloor.Values.Min(range => range.MinColumnIndex);
        var maxColumnIndex = rangesByFloor.Values.Max(range => range.MaxColumnIndex);
        return new EffectiveSystemRange(minColumnIndex, maxColumnIndex);
    }

    /// <summary>
    /// シャフト作図に利用する中心点を返します。現在はプレビュー中心点をそのまま使用します。
    /// </summary>
    /// <param name="context">プレビューに適用したモデリングコンテキスト</param>
    /// <param name="previewCenterXY">プレビュー配置中心点（XY）</param>
    /// <param name="rotationStep">現在の回転ステップ</param>
    /// <returns>シャフト作図に利用する中心点（XY）</returns>
    private XYZ ComputePlacementCenterXY(EpsAutoModelingModelingContext context, XYZ previewCenterXY, int rotationStep)
    {
        ArgumentNullException.ThrowIfNull(context);
        return previewCenterXY;
    }

    /// <summary>
    /// Shifts the center along the rotated local X axis by the distance between the range's middle
    /// column and the grid's middle column. Example: 5 columns (middle 2), range 0..2 (middle 1)
    /// and pitch 400 mm give −400 mm along local X. The result always has Z = 0.
    /// </summary>
    private XYZ ComputeShaftCenterXYForRange(
        EpsAutoModelingModelingContext context,
        XYZ previewCenterXY,
        Transform rotationTransform,
        EffectiveSystemRange range)
    {
        var columnCount = context.ColumnKeysInOrder.Count;
        // With no columns or a non-positive pitch, there is no offset to apply.
        if (columnCount <= 0 || context.PitchMm <= 0)
        {
            return previewCenterXY;
        }

        var centerColumn = (columnCount - 1) / 2.0;
        var effectiveCenterColumn = (range.MinColumnIndex + range.MaxColumnIndex) / 2.0;
        var localAxisOffsetMm = (effectiveCenterColumn - centerColumn) * context.PitchMm;
        var localAxisOffsetInternal = UnitUtils.ConvertToInternalUnits(localAxisOffsetMm, UnitTypeId.Millimeters);
        var worldOffset = rotationTransform.OfVector(new XYZ(localAxisOffsetInternal, 0, 0));

        return new XYZ(
            previewCenterXY.X + worldOffset.X,
            previewCenterXY.Y + worldOffset.Y,
            0);
    }

    /// <summary>
    /// Uses the largest SystemCount among the support requests if it is positive, else the number
    /// of columns, else 1.
    /// </summary>
    private int GetEffectiveSystemCount(EpsAutoModelingModelingContext context)
    {
        if (context.SupportPlacementRequests.Count > 0)
        {
            var maxSystemCount = context.SupportPlacementRequests.Max(r => r.SystemCount);
            if (maxSystemCount > 0)
            {
                return maxSystemCount;
            }
        }

        return context.ColumnKeysInOrder.Count > 0 ? context.ColumnKeysInOrder.Count : 1;
    }

    /// <summary>
    /// Normalises any integer, including negative ones, to 0..3 before converting. For example, −1
    /// becomes 3, which gives 3π/2.
    /// </summary>
    private static double ToRotationAngleRad(int rotationStep)
    {
        var normalizedStep = rotationStep % 4;
        if (normalizedStep < 0)
        {
            normalizedStep += 4;
        }

        return normalizedStep * (Math.PI / 2.0);
    }

    /// <summary>
    /// Turns each floor height, given in millimetres relative to the base floor level, into an
    /// absolute internal elevation.
    /// </summary>
    private static IReadOnlyDictionary<string, double> ComputeSupportSteelZInternalByFloor(
        EpsAutoModelingModelingContext context,
        IReadOnlyList<Level> orderedLevels)
    {
        var baseFloorElevationInternal = ResolveBaseFloorElevationInternal(context.BaseFloorLabel, orderedLevels);
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in context.FloorZMmByFloor)
        {
            result[pair.Key] = baseFloorElevationInternal
                + UnitUtils.ConvertToInternalUnits(pair.Value, UnitTypeId.Millimeters);
        }

        return result;
    }

    /// <summary>
    /// Uses the level whose name equals the base label, ignoring case. Otherwise it uses the lowest
    /// level, and 0 when the document has no levels.
    /// </summary>
    private static double ResolveBaseFloorElevationInternal(
        string baseFloorLabel,
        IReadOnlyList<Level> orderedLevels)
    {
        if (!string.IsNullOrWhiteSpace(baseFloorLabel))
        {
            foreach (var level in orderedLevels)
            {
                if (string.Equals(level.Name, baseFloorLabel, StringComparison.OrdinalIgnoreCase))
                {
                    return level.Elevation;
                }
            }
        }

        return orderedLevels.Count > 0 ? orderedLevels[0].Elevation : 0;
    }

    /// <summary>
    /// 表記名から、床要素→レベル要素の順で対応するレベルを解決します。
    /// </summary>
    /// <param name="floorLabel">表記名</param>
    /// <param name="floorByLevelName">レベル名→フロア オブジェクト</param>
    /// <param name="levelByName">レベル名→レベル オブジェクト</param>
    /// <returns>解決できたレベル。見つからない場合はnull。</returns>
    private Level? ResolveLevelByFloorOrLevel(string floorLabel, IReadOnlyDictionary<string, Floor> floorByLevelName, IReadOnlyDictionary<string, Level> levelByName)
    {
        if (!string.IsNullOrWhiteSpace(floorLabel)
            && floorByLevelName.TryGetValue(floorLabel, out var floor))
        {
            return _doc!.GetElement(floor.LevelId) as Level;
        }

        if (!string.IsNullOrWhiteSpace(floorLabel)
            && levelByName.TryGetValue(floorLabel, out var level))
        {
            return level;
        }

        return null;
    }

    /// <summary>
    /// Groups shaft span requests by their trimmed bottom and top labels and keeps the minimum and
    /// maximum column index. Example: columns 2, 0 and 1 for ("1F", "2F") give 0..2. Requests with
    /// blank labels are ignored, and the tuple keys compare case-sensitively.
    /// </summary>
    private static Dictionary<(string BottomFloorLabel, string TopFloorLabel), EffectiveSystemRange> BuildShaftRangeBySpan(
        EpsAutoModelingModelingContext context)
    {
        var rangesBySpan = new Dictionary<(string BottomFloorLabel, string TopFloorLabel), (int MinColumnIndex, int MaxColumnIndex)>();

        foreach (var request in context.ShaftSpanRequests)
        {
            if (string.IsNullOrWhiteSpace(request.BottomFloorLabel) || string.IsNullOrWhiteSpace(request.TopFloorLabel))
            {
                continue;
            }

            var key = (request.BottomFloorLabel.Trim(), request.TopFloorLabel.Trim());
            if (!rangesBySpan.TryGetValue(key, out var current))
            {
                rangesBySpan[key] = (request.ColumnIndex, request.ColumnIndex);
                continue;
            }

            rangesBySpan[key] = (
                Math.Min(current.MinColumnIndex, request.ColumnIndex),
                Math.Max(current.MaxColumnIndex, request.ColumnIndex));
        }

        return rangesBySpan.ToDictionary(
            pair => pair.Key,
            pair => new EffectiveSystemRange(pair.Value.MinColumnIndex, pair.Value.MaxColumnIndex));
    }

    private static void BuildRect(XYZ centerXY, int rotationStep, double widthMm, double depthMm, out XYZ minXY, out XYZ maxXY)
    {

        // RotationStepが偶数（0・2）だと東西を基軸にするためシャフト幅とは反対側の深さが長くなる
        // RotationStepが奇数（1・3）だと南北を基軸にするためシャフト幅が長くなる
        // プレビュー面生成位置を中心に配置する
        var swap = (rotationStep % 2) == 1;

        var shaftWidth = UnitUtils.ConvertToInternalUnits(swap ? depthMm : widthMm, UnitTypeId.Millimeters);
        var shaftDepth = UnitUtils.ConvertToInternalUnits(swap ? widthMm : depthMm, UnitTypeId.Millimeters);

        // The corners are placed at Z = 0; callers supply the height separately.
        minXY = new XYZ(centerXY.X - (shaftWidth / 2), centerXY.Y - (shaftDepth / 2), 0);
        maxXY = new XYZ(centerXY.X + (shaftWidth / 2), centerXY.Y + (shaftDepth / 2), 0);
    }

    /// <summary>
    /// Ends the run and fires onCompleted once. The cancel path nulls _onCompleted first, so it
    /// fires only after a successful creation.
    /// </summary>
    private void Cleanup()
    {
        _running = false;
        _uiapp!.Idling -= OnIdling;
        _stopwatch.Stop();

        var onCompleted = _onCompleted;
        _onCompleted = null;
        onCompleted?.Invoke();
        return;
    }

    private void ShowWarningsIfAny(IReadOnlyList<string> warnings)
    {
        if (warnings.Count == 0)
        {
            return;
        }

        var uniqueWarnings = new List<string>();
        // Drops blank and duplicate messages, then sends the rest as one newline-joined Warning
        // notification. Nothing is reported when no notify callback was given.
        uniqueWarnings.AddRange(warnings.Where(m => !string.IsNullOrWhiteSpace(m)).Distinct());
        if (uniqueWarnings.Count == 0)
        {
            return;
        }

        var message = string.Join("\n", uniqueWarnings);
        _notify?.Invoke(new EpsAutoModelingNotification(
            EpsAutoModelingNotificationLevel.Warning,
            "EPSオートモデリング",
            message));
    }

    /// <summary>
    /// Looks up the levels around the rectangle and otherwise uses the lowest and highest levels.
    /// It returns false when fewer than two distinct levels exist.
    /// </summary>
    private bool TryResolvePreviewZSpan(XYZ minXY, XYZ maxXY, out double zBottom, out double zTop)
    {
        zBottom = double.NaN;
        zTop = double.NaN;

        var (bottom, top) = _levelSpanResolver!.GetBottomTopLevelsForRect(minXY, maxXY);

        if (bottom is null || top is null || bottom.Id == top.Id)
        {
            var orderedLevels = new List<Level>();
            orderedLevels.AddRange(new FilteredElementCollector(_doc!)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation));

            if (orderedLevels.Count >= 2)
            {
                bottom = orderedLevels[0];
                top = orderedLevels[^1];
            }
        }

        if (bottom is null || top is null || bottom.Id == top.Id)
        {
            return false;
        }

        zBottom = bottom.Elevation;
        zTop = top.Elevation;
        return true;
    }

    /// <summary>
    /// Takes the union of all resolvable context spans: each end is the level elevation plus its SL
    /// offset. Example: 1F at 0 mm with SL −50 mm and 3F at 8000 mm with SL 0 give a span from −50
    /// mm to 8000 mm, in internal units.
    /// </summary>
    private bool TryResolvePreviewZSpanFromModelingContext(out double zBottom, out double zTop)
    {
        zBottom = double.NaN;
        zTop = double.NaN;

        if (_modelingContext is null || _modelingContext.ShaftSpanRequests.Count == 0)
        {
            return false;
        }

        var orderedLevels = new FilteredElementCollector(_doc!)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(level => level.Elevation)
            .ToList();
        if (orderedLevels.Count == 0)
        {
            return false;
        }

        var floorByLevelName = new FilteredElementCollector(_doc!)
            .OfClass(typeof(Floor))
            .Cast<Floor>()
            .Where(floor => _doc!.GetElement(floor.LevelId) is Level)
            .GroupBy(floor => ((_doc!.GetElement(floor.LevelId) as Level)!).Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToDictionary(floor => ((_doc!.GetElement(floor.LevelId) as Level)!).Name, StringComparer.OrdinalIgnoreCase);
        var levelByName = orderedLevels
            .GroupBy(level => level.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToDictionary(level => level.Name, StringComparer.OrdinalIgnoreCase);

        var computedBottom = double.PositiveInfinity;
        var computedTop = double.NegativeInfinity;

        foreach (var key in BuildShaftRangeBySpan(_modelingContext).Keys)
        {
            var bottomFloorLabel = key.BottomFloorLabel;
            var topFloorLabel = key.TopFloorLabel;

            var bottomLevel = ResolveLevelByFloorOrLevel(bottomFloorLabel, floorByLevelName, levelByName);
            var topLevel = ResolveLevelByFloorOrLevel(topFloorLabel, floorByLevelName, levelByName);
            // Spans whose levels cannot be resolved, or that resolve to a single level, add
            // nothing to the union.
            if (bottomLevel is null || topLevel is null || bottomLevel.Id == topLevel.Id)
            {
                continue;
            }

            var bottomSlMm = _modelingContext.SlMmByFloor.TryGetValue(bottomFloorLabel, out var bottomSl)
                             && !double.IsNaN(bottomSl)
                ? bottomSl
                : 0d;
            var topSlMm = _modelingContext.SlMmByFloor.TryGetValue(topFloorLabel, out var topSl)
                          && !double.IsNaN(topSl)
                ? topSl
                : 0d;
            var bottomOffset = UnitUtils.ConvertToInternalUnits(bottomSlMm, UnitTypeId.Millimeters);
            var topOffset = UnitUtils.ConvertToInternalUnits(topSlMm, UnitTypeId.Millimeters);
            var bottomZInternal = bottomLevel.Elevation + bottomOffset;
            var topZInternal = topLevel.Elevation + topOffset;

            computedBottom = Math.Min(computedBottom, Math.Min(bottomZInternal, topZInternal));
            computedTop = Math.Max(computedTop, Math.Max(bottomZInternal, topZInternal));
        }

        // Fails when no span contributed, or when the union has no positive height.
        if (double.IsInfinity(computedBottom) || double.IsInfinity(computedTop) || computedTop <= computedBottom)
        {
            return false;
        }

        zBottom = computedBottom;
        zTop = computedTop;
        return true;
    }

    private void ClearPreviewBeforeModelCreation()
    {
        // Runs in its own committed transaction, so the preview is gone before the transaction
        // group for creation starts.
        using var clearTransaction = new Transaction(_doc!, "Clear Preview Before Create");
        clearTransaction.Start();
        _previewController!.Clear();
        clearTransaction.Commit();
    }

    /// <summary>
    /// Compares X and Y only; a Z difference never counts as a move.
    /// </summary>
    private bool IsAlmostEqualTo(XYZ pointA, XYZ pointB, double tol)
    {
        return
            Math.Abs(pointA.X - pointB.X) <= tol &&
            Math.Abs(pointA.Y - pointB.Y) <= tol;
    }

    /// <summary>
    /// Inclusive column index range. Its value equality lets adjacent floor spans with identical
    /// ranges merge into one opening.
    /// </summary>
    private sealed record EffectiveSystemRange(int MinColumnIndex, int MaxColumnIndex);

    /// <summary>
    /// Returns the elevation of the lowest level, or NaN when the document has no levels.
    /// </summary>
    private double GetGlobalLowestLevelZ(Document doc)
    {
        var orderedLevels = new List<Level>();
        orderedLevels.AddRange(new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => l.Elevation));

        if (orderedLevels.Count < 1)
        {
            return double.NaN;
        }

        return orderedLevels[0].Elevation;
    }


    /// <summary>
    /// Returns the elevation of the highest level, or NaN when the document has no levels.
    /// </summary>
    private double GetGlobalHighestLevelZ(Document doc)
    {
        var orderedLevels = new List<Level>();
        orderedLevels.AddRange(new FilteredElementCollector(doc)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .OrderBy(l => l.Elevation));

        if (orderedLevels.Count < 1)
        {
            return double.NaN;
        }

        return orderedLevels[^1].Elevation;
    }

}
