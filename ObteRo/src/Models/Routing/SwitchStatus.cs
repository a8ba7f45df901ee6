namespace ObteRo.Models.Routing;

/// <summary>
/// 処理状態。名前はトランザクション名に使う。
/// </summary>
public enum SwitchStatus
{
    StretchHD
}
