/*
 * Supplies the inputs for a hanger support's strength calculation from a Revit support family
 * instance. Pitch and length come from the instance's "Support_W1" and "Support_W2" parameters,
 * converted to metres. Unit weight and steel size come from the nested hanger instance chosen by
 * "Support_Htype". The bolt spec is matched from the type name of the nested hanging bolt chosen
 * by "Support_Btype". Allowable stresses come from the steel and bolt definition repositories.
 * Each public method resolves the support from the document on its own, and the definitions are
 * reloaded on every call.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Domain.SupportPart;
using ObteRo.Infrastructure.Converters;

namespace ObteRo.Infrastructure.Support;

public sealed class HangerSupportStrengthParameterRepository : IHangerSupportStrengthParameterRepository
{
    /// <summary>
    /// Parameter names read from the support instance or its nested families; they must match the
    /// family definitions exactly.
    /// </summary>
    private const string HangerBoltPitchParameterName = "Support_W1";
    private const string HangerLengthParameterName = "Support_W2";
    private const string HangerTypeSelectorParameterName = "Support_Htype";
    private const string HangingBoltTypeSelectorParameterName = "Support_Btype";
    /// <summary>
    /// Name of the unit-weight parameter read from the nested hanger instance.
    /// </summary>
    private const string UnitWeightParameterName = "単位重量（kg/m）";

    /// <summary>
    /// The document and four definition repositories are fixed at construction and only read
    /// afterwards.
    /// </summary>
    private readonly Document _document;
    private readonly ISteelSizeDefinitionRepository _steelSizeDefinitionRepository;
    private readonly ISteelDefinitionRepository _steelDefinitionRepository;
    private readonly IBoltSizeDefinitionRepository _boltSizeDefinitionRepository;
    private readonly IBoltDefinitionRepository _boltDefinitionRepository;

    /// <summary>
    /// ハンガー補強材の耐震計算に必要なパラメータ取得リポジトリを初期化する。
    /// </summary>
    /// <param name="document">照合元のRevitドキュメント。</param>
    /// <param name="steelSizeDefinitionRepository">鋼材サイズ定義リポジトリ。</param>
    /// <param name="steelDefinitionRepository">鋼材定義リポジトリ。</param>
    /// <param name="boltSizeDefinitionRepository">ボルトサイズ定義リポジトリ。</param>
    /// <param name="boltDefinitionRepository">ボルト定義リポジトリ。</param>
    /// <exception cref="ArgumentNullException">引数のいずれかがnullの場合。</exception>
    public HangerSupportStrengthParameterRepository(
        Document document,
        ISteelSizeDefinitionRepository steelSizeDefinitionRepository,
        ISteelDefinitionRepository steelDefinitionRepository,
        IBoltSizeDefinitionRepository boltSizeDefinitionRepository,
        IBoltDefinitionRepository boltDefinitionRepository)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(steelSizeDefinitionRepository);
        ArgumentNullException.ThrowIfNull(steelDefinitionRepository);
        ArgumentNullException.ThrowIfNull(boltSizeDefinitionRepository);
        ArgumentNullException.ThrowIfNull(boltDefinitionRepository);

        _document = document;
        _steelSizeDefinitionRepository = steelSizeDefinitionRepository;
        _steelDefinitionRepository = steelDefinitionRepository;
        _boltSizeDefinitionRepository = boltSizeDefinitionRepository;
        _boltDefinitionRepository = boltDefinitionRepository;
    }

    /// <summary>
    /// 対象支保工の「Support_W1」を長さ型として取得し、メートルに変換して返す。
    /// </summary>
    /// <param name="supportElementId">対象支保工の要素ID。</param>
    /// <returns>Support_W1をメートルに変換した値。</returns>
    /// <exception cref="ArgumentNullException">supportElementIdがnullの場合。</exception>
    /// <exception cref="InvalidOperationException">対象要素または値取得に失敗した場合。</exception>
    public LengthValueObject GetHangerBoltPitchForStrengthCalculation(ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        // Resolving the support first makes a wrong or missing id fail before any parameter is
        // read.
        FamilyInstance supportInstance = ResolveSupportInstance(supportElementId);

        return SupportStrengthParameterResolver.ResolveLengthParameterAsMeters(
            supportInstance,
            HangerBoltPitchParameterName);
    }

    /// <summary>
    /// 対象支保工の「Support_W2」を長さ型として取得し、メートルに変換して返す。
    /// </summary>
    /// <param name="supportElementId">対象支保工の要素ID。</param>
    /// <returns>Support_W2をメートルに変換した値。</returns>
    /// <exception cref="ArgumentNullException">supportElementIdがnullの場合。</exception>
    /// <exception cref="InvalidOperationException">対象要素または値取得に失敗した場合。</exception>
    public LengthValueObject GetHangerLengthForStrengthCalculation(ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        FamilyInstance supportInstance = ResolveSupportInstance(supportElementId);

        return SupportStrengthParameterResolver.ResolveLengthParameterAsMeters(
            supportInstance,
            HangerLengthParameterName);
    }

    /// <summary>
    /// 対象支保工が使用している補強材の単位重量を取得する。
    /// </summary>
    /// <param name="supportElementId">対象支保工の要素ID。</param>
    /// <returns>補強材の単位重量。</returns>
    /// <exception cref="ArgumentNullException">supportElementIdがnullの場合。</exception>
    /// <exception cref="InvalidOperationException">取得に失敗した場合。</exception>
    public UnitWeightValueObject GetHangerUnitWeightForStrengthCalculation(ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        FamilyInstance supportInstance = ResolveSupportInstance(supportElementId);
        // The selector parameter on the support decides which nested child instance is the hanger;
        // unit weight is read from that child, not from the support.
        FamilyInstance hangerInstance = SupportStrengthParameterResolver.ResolveSelectedNestedInstanceBySelector(
            supportInstance,
            HangerTypeSelectorParameterName);

        return SupportStrengthParameterResolver.ResolveUnitWeight(
            hangerInstance,
            UnitWeightParameterName);
    }

    /// <summary>
    /// 対象支保工に対応するハンガーの鋼材サイズ定義を取得する。
    /// </summary>
    /// <param name="supportElementId">対象支保工の要素ID。</param>
    /// <returns>ハンガーの鋼材サイズ定義。</returns>
    /// <exception cref="ArgumentNullException">supportElementIdがnullの場合。</exception>
    /// <exception cref="InvalidOperationException">取得に失敗した場合。</exception>
    public SteelSizeDefinitionValueObject GetHangerSteelSizeDefinitionForStrengthCalculation(
        ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        FamilyInstance supportInstance = ResolveSupportInstance(supportElementId);
        FamilyInstance hangerInstance = SupportStrengthParameterResolver.ResolveSelectedNestedInstanceBySelector(
            supportInstance,
            HangerTypeSelectorParameterName);

        // The child's family type supplies the name that is matched against the steel size
        // definitions below.
        FamilySymbol hangerSymbol = hangerInstance.Symbol;
        if (hangerSymbol is null)
        {
            throw new InvalidOperationException(
                $"{HangerTypeSelectorParameterName}に一致する子ファミリのタイプ情報を取得できませんでした。");
        }

        // The full steel size definition list is loaded on each call and matched against the
        // hanger type name.
        return SupportStrengthParameterResolver.ResolveSteelSizeDefinitionByRevitTypeName(
            _steelSizeDefinitionRepository.LoadAll(),
            hangerSymbol.Name,
            HangerTypeSelectorParameterName);
    }

    /// <summary>
    /// ハンガーの材質・規格・荷重の組み合わせごとの許容曲げ応力度を取得する。
    /// </summary>
    /// <param name="supportElementId">対象の支保工の要素ID。</param>
    /// <param name="material">材質。</param>
    /// <param name="term">長期または短期の荷重条件。</param>
    /// <returns>許容曲げ応力度。</returns>
    /// <exception cref="ArgumentNullException">引数がnullである場合。</exception>
    /// <exception cref="KeyNotFoundException">定義が登録されていない場合。</exception>
    /// <exception cref="InvalidOperationException">定義が解析できない場合。</exception>
    public SteelAllowableStressValueObject GetAllowableBendingStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        SteelMaterialValueObject material,
        AllowableStressTermEnum term)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(material);

        // The support is resolved only to check the id; the result is discarded, and the returned
        // stress depends only on material and term.
        _ = ResolveSupportInstance(supportElementId);

        SteelDefinitionValueObject definition = _steelDefinitionRepository.FindDefinition(material);
        return definition.GetAllowableStress(term);
    }

    /// <summary>
    /// 吊りボルトの許容応力度を取得する。
    /// </summary>
    /// <param name="supportElementId">対象の支保工の要素ID。</param>
    /// <param name="term">長期または短期の荷重条件。</param>
    /// <returns>吊りボルトの許容応力度。</returns>
    /// <exception cref="ArgumentNullException">引数がnullである場合。</exception>
    /// <exception cref="InvalidOperationException">定義が解析できない場合。</exception>
    public BoltAllowableStressValueObject GetAllowableHangingBoltStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        AllowableStressTermEnum term)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        _ = ResolveSupportInstance(supportElementId);

        // One bolt definition is used for every support, so the stress depends only on the term.
        BoltDefinitionValueObject definition = _boltDefinitionRepository.Load();
        return definition.GetAllowableStress(term);
    }

    /// <summary>
    /// 対象支保工が使用している吊りボルトの計算用情報を取得する。
    /// </summary>
    /// <param name="supportElementId">対象支保工の要素ID。</param>
    /// <returns>吊りボルトの計算用情報。</returns>
    /// <exception cref="ArgumentNullException">supportElementIdがnullの場合。</exception>
    /// <exception cref="InvalidOperationException">取得に失敗した場合。</exception>
    public HangingBoltEntity GetHangingBoltForStrengthCalculation(ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        FamilyInstance supportInstance = ResolveSupportInstance(supportElementId);
        FamilyInstance hangingBoltInstance = SupportStrengthParameterResolver.ResolveSelectedNestedInstanceBySelector(
            supportInstance,
            HangingBoltTypeSelectorParameterName);

        FamilySymbol hangingBoltSymbol = hangingBoltInstance.Symbol;
        if (hangingBoltSymbol is null)
        {
            throw new InvalidOperationException(
                $"{HangingBoltTypeSelectorParameterName}に一致する子ファミリのタイプ情報を取得できませんでした。");
        }

        // The bolt spec is identified purely from the nested bolt's type name, through the
        // substring match below.
        BoltSpecValueObject boltSpec = ResolveHangingBoltSpecByRevitTypeName(hangingBoltSymbol.Name);

        // The entity reuses the support's id and gets a fixed black colour; only the spec carries
        // data from the model.
        return new HangingBoltEntity(
            id: supportElementId,
            color: new RgbColorValueObject(0, 0, 0),
            spec: boltSpec);
    }

    /// <summary>
    /// ElementIdから対象の支保工インスタンスを取得する。
    /// </summary>
    /// <param name="supportElementId">取得する支保工の要素ID。</param>
    /// <returns>取得した支保工インスタンス。</returns>
    private FamilyInstance ResolveSupportInstance(ElementIdValueObject supportElementId)
    {
        return SupportStrengthParameterResolver.ResolveSupportInstance(_document, supportElementId);
    }

    /// <summary>
    /// Support_BTypeで選択された吊りボルトタイプ名から対応するボルトサイズ定義を取得する。
    /// </summary>
    /// <param name="revitTypeName">Revitの吊りボルト子ファミリのタイプ名。</param>
    /// <returns>吊りボルトサイズ定義。</returns>
    /// <exception cref="InvalidOperationException">一致する定義が見つからない、または複数見つかった場合。</exception>
    private BoltSpecValueObject ResolveHangingBoltSpecByRevitTypeName(string revitTypeName)
    {
        // A blank type name could never be matched meaningfully, so it is rejected before the
        // definitions are loaded.
        if (string.IsNullOrWhiteSpace(revitTypeName))
        {
            throw new InvalidOperationException("Support_BTypeに一致する子ファミリのタイプ名を取得できませんでした。");
        }

        IReadOnlyList<BoltSpecValueObject> boltSizeDefinitions = _boltSizeDefinitionRepository.LoadAll();
        // Guards against a repository that returns no definitions, which would otherwise surface
        // as a misleading not-found error.
        if (boltSizeDefinitions.Count == 0)
        {
            throw new InvalidOperationException("ボルトサイズ定義が存在しません。");
        }

        // The type name and each size text are normalised the same way, so spacing and letter case
        // do not affect the match.
        string normalizedRevitTypeName = Normalize(revitTypeName);
        List<BoltSpecValueObject> matchedDefinitions = new List<BoltSpecValueObject>();

        for (int index = 0; index < boltSizeDefinitions.Count; index++)
        {
            BoltSpecValueObject boltSizeDefinition = boltSizeDefinitions[index];

            string normalizedSize = Normalize(BoltSizeValueObject.ToText(boltSizeDefinition.Size.Value));
            // The match tests whether the type name contains the size text, not whether they are
            // equal. For example, "m 12 L500" normalises to "M12L500", which contains "M12". If
            // sizes "M1" and "M12" were both defined, both would match that name and the
            // multiple-match error below would fire.
            if (normalizedRevitTypeName.Contains(normalizedSize, StringComparison.Ordinal))
            {
                matchedDefinitions.Add(boltSizeDefinition);
            }
        }

        // Exactly one match is the only accepted outcome; zero or several matches each throw with
        // their own message.
        if (matchedDefinitions.Count == 1)
        {
            return matchedDefinitions[0];
        }

        if (matchedDefinitions.Count == 0)
        {
            throw new InvalidOperationException(
                $"Support_BTypeで選択された吊りボルトタイプ名「{revitTypeName}」に対応するボルトサイズ定義が見つかりませんでした。" +
                "BoltSizeDefinitionのSizeを確認してください。");
        }

        throw new InvalidOperationException(
            $"Support_BTypeで選択された吊りボルトタイプ名「{revitTypeName}」に対応するボルトサイズ定義が複数存在します。" +
            "BoltSizeDefinitionのSizeは一意になるように設定してください。");
    }

    /// <summary>
    /// 照合用に空白削除と大文字化を行う。
    /// </summary>
    /// <param name="text">正規化する文字列。</param>
    /// <returns>正規化後の文字列。</returns>
    private static string Normalize(string text)
    {
        // Removes ASCII spaces and ideographic spaces (U+3000), then upper-cases with invariant
        // culture; for example "ｍ１２" stays full-width, while "m 12" becomes "M12".
        return text
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\u3000", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
    }
}
