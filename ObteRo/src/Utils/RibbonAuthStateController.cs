/*
 * Holds the ribbon's login and logout buttons, add-in panels and pairs of full and placeholder
 * buttons in static fields. It toggles their visibility for the logged-out or logged-in state. The
 * Apply methods affect only what Register and RegisterRankGatedButtons have stored so far.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using ObteRo.Domain.Auth;

namespace ObteRo.Utils;

/// <summary>
/// ログイン状態に応じてリボンの表示/操作可能状態を切り替えるリボン層専用の制御クラス。
/// </summary>
public static class RibbonAuthStateController
{
    private static PushButton _loginButton;
    private static PushButton _logoutButton;
    /// <summary>
    /// Starts empty so SetVisibility can loop before Register runs; Register copies the given
    /// panels into a list of its own.
    /// </summary>
    private static IReadOnlyList<RibbonPanel> _addinPanels = Array.Empty<RibbonPanel>();
    /// <summary>
    /// Pairs only accumulate: nothing removes them, and registering the same pair twice adds it
    /// twice.
    /// </summary>
    private static readonly List<(RibbonItem FullButton, RibbonItem Placeholder)> RankGatedButtonPairs = [];

    /// <summary>
    /// アドイン起動時に一度だけ、各リボン要素のインスタンスを受け取る。
    /// </summary>
    public static void Register(PushButton loginButton, PushButton logoutButton, IEnumerable<RibbonPanel> addinPanels)
    {
        ArgumentNullException.ThrowIfNull(loginButton);
        ArgumentNullException.ThrowIfNull(logoutButton);
        ArgumentNullException.ThrowIfNull(addinPanels);
        _loginButton = loginButton;
        _logoutButton = logoutButton;
        _addinPanels = new List<RibbonPanel>(addinPanels);
    }

    /// <summary>
    /// ランク依存ボタン（フル機能版・プレースホルダー版）をペアとして登録する。
    /// </summary>
    public static void RegisterRankGatedButtons(RibbonItem fullButton, RibbonItem placeholderButton)
    {
        ArgumentNullException.ThrowIfNull(fullButton);
        ArgumentNullException.ThrowIfNull(placeholderButton);
        RankGatedButtonPairs.Add((fullButton, placeholderButton));
    }

    /// <summary>
    /// 未ログイン状態: ログインボタンのみ表示、他要素はすべてグレーアウト/非表示。
    /// </summary>
    public static void ApplyLoggedOutState()
    {
        SetVisibility(isLoggedIn: false, rank: null);
    }

    /// <summary>
    /// ログイン済み状態: ログアウトボタン表示＋ランクに応じたボタン表示切り替え。
    /// </summary>
    public static void ApplyLoggedInState(UserRank rank)
    {
        SetVisibility(isLoggedIn: true, rank);
    }

    private static void SetVisibility(bool isLoggedIn, UserRank? rank)
    {
        if (_loginButton is not null)
        {
            _loginButton.Visible = !isLoggedIn;
        }

        if (_logoutButton is not null)
        {
            _logoutButton.Visible = isLoggedIn;
        }

        foreach (var panel in _addinPanels)
        {
            panel.Visible = isLoggedIn;
        }

        // Full access needs a login and a rank that FeatureAccessRankPolicy accepts; when logged
        // out the rank is null and this is false.
        var hasFullAccess = isLoggedIn && rank.HasValue && FeatureAccessRankPolicy.HasFullAccess(rank.Value);
        foreach (var (fullButton, placeholder) in RankGatedButtonPairs)
        {
            // When logged in, exactly one button of each pair is visible; when logged out, both
            // are hidden.
            fullButton.Visible = isLoggedIn && hasFullAccess;
            placeholder.Visible = isLoggedIn && !hasFullAccess;
        }
    }
}
