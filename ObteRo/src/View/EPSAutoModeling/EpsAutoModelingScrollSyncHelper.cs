/*
 * Keeps two DataGrids at the same vertical offset by finding the ScrollViewer inside each grid and
 * copying every vertical scroll of one onto the other. Initialize has to run before any syncing
 * happens and may run again, because it first detaches the handlers from any earlier pair. The
 * _isSyncing flag blocks the opposite handler from reacting while a mirrored scroll is being
 * applied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObteRo.View.EPSAutoModeling;

/// <summary>
/// 左右 DataGrid の縦スクロール同期を担当するヘルパー。
/// </summary>
/// <remarks>
/// 横スクロールは対象外。
/// </remarks>
public sealed class EpsAutoModelingScrollSyncHelper
{
    /// <summary>
    /// 値を保持するフィールド。
    /// </summary>
    private ScrollViewer? _leftScrollViewer;

    /// <summary>
    /// 値を保持するフィールド。
    /// </summary>
    private ScrollViewer? _rightScrollViewer;

    /// <summary>
    /// 値を保持するフィールド。
    /// </summary>
    private bool _isSyncing;

    /// <summary>
    /// 必要な初期化処理を行う。
    /// </summary>
    /// <param name="leftGrid">左 DataGrid。</param>
    /// <param name="rightGrid">右 DataGrid。</param>
    public void Initialize(DataGrid leftGrid, DataGrid rightGrid)
    {
        ArgumentNullException.ThrowIfNull(leftGrid);
        ArgumentNullException.ThrowIfNull(rightGrid);

        Detach();

        // Templates are applied so each grid's visual tree exists before the search; if no
        // ScrollViewer is found the field stays null and that direction is never synced.
        leftGrid.ApplyTemplate();
        rightGrid.ApplyTemplate();

        _leftScrollViewer = FindScrollViewer(leftGrid);
        _rightScrollViewer = FindScrollViewer(rightGrid);

        if (_leftScrollViewer != null)
        {
            _leftScrollViewer.ScrollChanged += OnLeftScrollChanged;
        }

        if (_rightScrollViewer != null)
        {
            _rightScrollViewer.ScrollChanged += OnRightScrollChanged;
        }
    }

    /// <summary>
    /// 同期先の接続を解除する。
    /// </summary>
    public void Detach()
    {
        if (_leftScrollViewer != null)
        {
            _leftScrollViewer.ScrollChanged -= OnLeftScrollChanged;
        }

        if (_rightScrollViewer != null)
        {
            _rightScrollViewer.ScrollChanged -= OnRightScrollChanged;
        }

        _leftScrollViewer = null;
        _rightScrollViewer = null;
        // Resetting the flag lets a new pairing start without being blocked.
        _isSyncing = false;
    }

    /// <summary>
    /// 差分が発生した時の処理を行う。
    /// </summary>
    /// <param name="sender">イベント発生元。</param>
    /// <param name="eventArgs">変化内容。</param>
    private void OnLeftScrollChanged(object sender, ScrollChangedEventArgs eventArgs)
    {
        // Events with no vertical change, such as horizontal scrolls, are ignored, so horizontal
        // positions stay independent. The absolute offset is copied rather than the delta: if the
        // left grid scrolls to 120, the right viewer is set to 120 even if the two had drifted
        // apart.
        if (_isSyncing || eventArgs.VerticalChange == 0d || _rightScrollViewer == null)
        {
            return;
        }

        _isSyncing = true;
        _rightScrollViewer.ScrollToVerticalOffset(eventArgs.VerticalOffset);
        _isSyncing = false;
    }

    /// <summary>
    /// 差分が発生した時の処理を行う。
    /// </summary>
    /// <param name="sender">イベント発生元。</param>
    /// <param name="eventArgs">変化内容。</param>
    private void OnRightScrollChanged(object sender, ScrollChangedEventArgs eventArgs)
    {
        // Mirror of OnLeftScrollChanged for scrolls that start on the right grid.
        if (_isSyncing || eventArgs.VerticalChange == 0d || _leftScrollViewer == null)
        {
            return;
        }

        _isSyncing = true;
        _leftScrollViewer.ScrollToVerticalOffset(eventArgs.VerticalOffset);
        _isSyncing = false;
    }

    /// <summary>
    /// 必要なデータを検索して取得する。
    /// </summary>
    /// <param name="rootElement">検索起点。</param>
    /// <returns>見つかった対象。</returns>
    private ScrollViewer? FindScrollViewer(DependencyObject rootElement)
    {
        // Applies the template at every level so nested templated controls have built their
        // children before being searched. The walk is depth-first and returns the first
        // ScrollViewer it meets, or the root itself if it is one.
        if (rootElement is FrameworkElement frameworkElement)
        {
            frameworkElement.ApplyTemplate();
        }

        if (rootElement is ScrollViewer scrollViewer)
        {
            return scrollViewer;
        }

        int childCount = VisualTreeHelper.GetChildrenCount(rootElement);
        for (int childIndex = 0; childIndex < childCount; childIndex++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(rootElement, childIndex);
            ScrollViewer? matched = FindScrollViewer(child);
            if (matched != null)
            {
                return matched;
            }
        }

        // Reached only when the subtree holds no ScrollViewer.
        return null;
    }
}
