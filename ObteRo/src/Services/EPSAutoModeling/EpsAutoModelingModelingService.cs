/*
 * Accepts modeling requests and hands each one to the injected dispatcher as a deferred action,
 * refusing new requests after disposal. The two shorter StartModeling overloads supply a no-op
 * notifier and null completion and cancel callbacks, then funnel into the four-argument overload.
 * The queued action checks Revit's active UI document, then starts a new preview factory with the
 * same callbacks. Any exception raised inside the action becomes an Error notification followed by
 * the cancel callback. Dispose sets a flag that StartModeling reads and disposes the dispatcher,
 * so the service owns the dispatcher it was given.
 */
using System;
using System.Threading;

using Autodesk.Revit.UI;

using ObteRo.ExternalEvents;
using ObteRo.Models.EPSAutoModeling;
using ObteRo.Services.EPSAutoModeling.Preview;

namespace ObteRo.Services.EPSAutoModeling;

/// <summary>
/// Revit UI スレッドから EPSオートモデリングのモデル生成要求を ExternalEvent に投入する責務を記述するクラスです。
/// </summary>
public sealed class EpsAutoModelingModelingService : IEpsAutoModelingModelingService, IDisposable
{
    private readonly IExternalEventDispatcher _dispatcher;
    private readonly UIApplication _uiapp;
    /// <summary>
    /// 0 while usable and 1 once Dispose has run; it is written with Interlocked.Exchange and read
    /// with Volatile.Read.
    /// </summary>
    private int _disposeRequested;

    /// <summary>
    /// EpsAutoModelingModelingService クラスのインスタンスを初期化します。
    /// </summary>
    /// <param name="dispatcher">Revit 操作要求を委譲する ExternalEvent ディスパッチャー。</param>
    /// <param name="uiapp">Active UI document の参照に使用する Revit のアプリケーション。</param>
    public EpsAutoModelingModelingService(IExternalEventDispatcher dispatcher, UIApplication uiapp)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _uiapp = uiapp ?? throw new ArgumentNullException(nameof(uiapp));
    }

    /// <summary>
    /// モデリング開始を要求します。通知を画面に表示する場合は、通知用メソッドを使用してください。
    /// </summary>
    /// <param name="context">EPS発注データ。</param>
    public void StartModeling(EpsAutoModelingModelingContext context)
    {
        // The empty lambda lets this overload pass the notifier null check in the four-argument
        // overload.
        StartModeling(context, _ => { });
    }

    /// <summary>
    /// モデリング開始を要求します。
    /// </summary>
    /// <param name="context">EPS発注データ。</param>
    /// <param name="notify">通知作成時に呼び出すメソッド。</param>
    public void StartModeling(
        EpsAutoModelingModelingContext? context,
        Action<EpsAutoModelingNotification>? notify)
    {
        // Null completion and cancel callbacks are allowed, because they are only invoked through
        // null-conditional calls.
        StartModeling(context, notify, null, null);
    }

    /// <summary>
    /// モデリング開始を要求します。
    /// </summary>
    /// <param name="context">EPS発注データ。</param>
    /// <param name="notify">通知作成時に呼び出すメソッド。</param>
    /// <param name="onCompleted">モデリング完了時に呼び出すメソッド。</param>
    /// <param name="onCanceled">モデリングが中断された時に呼び出すメソッド。</param>
    public void StartModeling(
        EpsAutoModelingModelingContext? context,
        Action<EpsAutoModelingNotification>? notify,
        Action? onCompleted,
        Action? onCanceled)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(notify);

        // Checked before enqueueing, so a disposed service throws to the caller instead of passing
        // work to a dispatcher it has already disposed.
        if (Volatile.Read(ref _disposeRequested) is not 0)
        {
            throw new ObjectDisposedException(nameof(EpsAutoModelingModelingService));
        }

        _dispatcher.Enqueue(() =>
            {
                try
                {
                    // Without an active document the request ends as a Warning plus the cancel
                    // callback, and no factory is created.
                    if (_uiapp.ActiveUIDocument is null)
                    {
                        notify(new(EpsAutoModelingNotificationLevel.Warning, "EPSオートモデリング", "Revit の ActiveUIDocument を取得できないため、モデリングを開始できません。"));
                        onCanceled?.Invoke();

                        return;
                    }

                    new EPSAutoModelingPreviewFactory(_uiapp).Start(context, notify, onCompleted, onCanceled);
                }
                catch (Exception ex)
                {
                    notify(new EpsAutoModelingNotification(EpsAutoModelingNotificationLevel.Error, "モデリングエラー", "モデリングの開始に失敗しました。\n" + ex.Message));
                    onCanceled?.Invoke();
                }
            });
    }

    /// <summary>
    /// リソースを解放します。
    /// </summary>
    public void Dispose()
    {
        // Exchange returns the previous value, so only the first call disposes the dispatcher;
        // later calls return at once.
        if (Interlocked.Exchange(ref _disposeRequested, 1) is not 0)
        {
            return;
        }

        _dispatcher.Dispose();
    }
}
