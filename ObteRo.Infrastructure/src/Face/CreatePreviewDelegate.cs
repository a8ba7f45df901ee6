using Autodesk.Revit.DB;

namespace ObteRo.Infrastructure.Face;

/// <summary>
/// 終点までのルートプレビューを配置し、そのグループ情報を返す。
/// </summary>
public delegate PreviewGroupInfo CreatePreviewDelegate(XYZ end);
