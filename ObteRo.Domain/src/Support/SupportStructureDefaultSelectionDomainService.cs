/*
 * Supplies the initial size selections for each support type and checks them against the support
 * structure definitions. CreateDefaults maps seven support type names to field labels and then to
 * default option text, with case-insensitive keys at both levels. ValidateDefaults takes such a
 * dictionary and throws InvalidDataException on the first mismatch: an unknown support type, an
 * unknown label, a value outside the field's options, or a definition whose type has no defaults.
 * The constants are the shared vocabulary, so a renamed definition label or option must be
 * mirrored here.
 */
using System.IO;

namespace ObteRo.Domain.Support;

public sealed class SupportStructureDefaultSelectionDomainService
{
    // 要件資料の選択一覧から選んだ規格品を、Inventorスチールカタログの固有名へ解決する。
    private const string SteelDucterD2 = "ダクターD-2 40×45 mm";
    /// <summary>
    /// Option texts must equal an entry in the matching field's Options, or ValidateDefaults
    /// rejects them.
    /// </summary>
    private const string SteelAngle75 = "アングル 75×75×6";
    private const string SteelPostPipe140 = "一般構造用鋼管 140×4.5t";
    private const string BoltM12 = "M12";
    // 支持材定義の既存ラベルを変更せず、初期選択だけを支持材種ごとに分離する。
    private const string SupportTypeHanger = "吊り支持材";
    private const string SupportTypeHangerWithStay = "ステーボルト有り吊り支持材";
    private const string SupportTypeCeilingOrBeam = "天井または梁取り付け耐震支持材";
    private const string SupportTypeSeismicWithStay = "ステーボルト有り耐震支持材";
    private const string SupportTypeSeismicFloor = "床置き耐震支持材";
    private const string SupportTypeTriangleBracket = "三角ブラケット支持材";
    private const string SupportTypePost = "支柱支持材";
    /// <summary>
    /// Labels are matched against the definition's field labels ignoring case.
    /// </summary>
    private const string LabelSteelSize = "鋼材サイズ";
    private const string LabelHangingBoltSize = "吊りボルトサイズ";
    private const string LabelStayBoltSize = "ステーボルトサイズ";
    private const string LabelVerticalSteelSize = "縦鋼材サイズ";
    private const string LabelHorizontalSteelSize = "横鋼材サイズ";

    /// <summary>
    /// Every call allocates new dictionaries, so a caller may edit the result without affecting
    /// later calls.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> CreateDefaults()
    {
        // 支持材種、初期表示ラベル、既定選択肢ラベルの対応を呼出し側から隠蔽する。
        return new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            [SupportTypeHanger] = new(StringComparer.OrdinalIgnoreCase)
            {
                [LabelSteelSize] = SteelDucterD2,
                [LabelHangingBoltSize] = BoltM12
            },
            [SupportTypeHangerWithStay] = new(StringComparer.OrdinalIgnoreCase)
            {
                [LabelSteelSize] = SteelDucterD2,
                [LabelHangingBoltSize] = BoltM12,
                [LabelStayBoltSize] = BoltM12
            },
            [SupportTypeSeismicFloor] = new(StringComparer.OrdinalIgnoreCase)
            {
                [LabelVerticalSteelSize] = SteelAngle75,
                [LabelHorizontalSteelSize] = SteelAngle75
            },
            [SupportTypeCeilingOrBeam] = new(StringComparer.OrdinalIgnoreCase)
            {
                [LabelVerticalSteelSize] = SteelAngle75,
                [LabelHorizontalSteelSize] = SteelAngle75
            },
            [SupportTypeSeismicWithStay] = new(StringComparer.OrdinalIgnoreCase)
            {
                [LabelVerticalSteelSize] = SteelAngle75,
                [LabelHorizontalSteelSize] = SteelAngle75,
                [LabelStayBoltSize] = BoltM12
            },
            [SupportTypePost] = new(StringComparer.OrdinalIgnoreCase)
            {
                [LabelSteelSize] = SteelPostPipe140
            },
            [SupportTypeTriangleBracket] = new(StringComparer.OrdinalIgnoreCase)
            {
                [LabelSteelSize] = SteelAngle75
            }
        };
    }

    public void ValidateDefaults(
        IReadOnlyList<SupportStructureDefinitionValueObject> definitions,
        Dictionary<string, Dictionary<string, string>> defaults)
    {
        // ラベルの取り違えや選択肢外の初期値を、Inventorカタログ解決前のドメイン検証で止める。
        ArgumentNullException.ThrowIfNull(definitions);
        ArgumentNullException.ThrowIfNull(defaults);

        // ToDictionary throws ArgumentException if two definitions share a support type that
        // differs only in case, before any default is checked.
        var definitionsByType = definitions.ToDictionary(
            definition => definition.SupportType,
            StringComparer.OrdinalIgnoreCase);
        foreach (var support in defaults)
        {
            if (!definitionsByType.TryGetValue(support.Key, out var definition))
            {
                throw new InvalidDataException("支持材定義が見つかりません。SupportType=" + support.Key);
            }

            // Duplicate labels within one definition likewise throw here. A field with no default
            // entry is allowed, since only labels present in the defaults are looked up.
            var fieldsByLabel = definition.Fields.ToDictionary(
                field => field.Label,
                StringComparer.OrdinalIgnoreCase);
            foreach (var selection in support.Value)
            {
                if (!fieldsByLabel.TryGetValue(selection.Key, out var field))
                {
                    throw new InvalidDataException(
                        "支持材項目のラベルが不一致です。SupportType=" + support.Key + ", Label=" + selection.Key);
                }

                // For 吊り支持材, the label 吊りボルトサイズ must exist on that definition and M12 must be
                // among that field's options.
                if (!field.Options.Contains(selection.Value))
                {
                    throw new InvalidDataException(
                        $"支持材項目の初期値が選択肢に存在しません。SupportType={support.Key}, Label={selection.Key}, Default={selection.Value}");
                }
            }
        }

        // ContainsKey uses the defaults dictionary's own comparer, which ignores case for
        // CreateDefaults output.
        foreach (var definition in definitions)
        {
            // 追加された支持材種で初期値が未登録のまま解決へ進まないよう、逆方向も検証する。
            if (!defaults.ContainsKey(definition.SupportType))
            {
                throw new InvalidDataException("支持材初期値が定義されていません。SupportType=" + definition.SupportType);
            }
        }
    }
}
