/*
 * Supplies the inputs for the strength calculation of a seismic ceiling support from a Revit
 * support family instance. Vertical and horizontal member lengths come from the support's
 * "Support_h" and "Support_W1" parameters in metres. Unit weights and steel size definitions come
 * from the nested child instances chosen by "Support_Vtype" and "Support_Htype". The allowable
 * bending stress is looked up by material and load term. Every public method resolves the support
 * from the document first, and nothing is cached between calls.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Domain.SupportPart;

namespace ObteRo.Infrastructure.Support;

public sealed class SeismicCeilingSupportStrengthParameterRepository : ISeismicCeilingSupportStrengthParameterRepository
{
    /// <summary>
    /// The selector parameters name which nested child instance is the vertical or horizontal
    /// member; the length parameters are read from the support instance itself.
    /// </summary>
    private const string VerticalSteelTypeSelectorParameterName = "Support_Vtype";
    private const string HorizontalSteelTypeSelectorParameterName = "Support_Htype";
    private const string VerticalSteelLengthParameterName = "Support_h";
    private const string HorizontalSteelLengthParameterName = "Support_W1";
    /// <summary>
    /// Name of the unit-weight parameter read from each nested member instance.
    /// </summary>
    private const string UnitWeightParameterName = "単位重量（kg/m）";

    /// <summary>
    /// The document and both definition repositories are fixed at construction and only read
    /// afterwards.
    /// </summary>
    private readonly Document _document;
    private readonly ISteelSizeDefinitionRepository _steelSizeDefinitionRepository;
    private readonly ISteelDefinitionRepository _steelDefinitionRepository;

    /// <summary>
    /// 耐震天井の支保工材の耐震計算に必要なパラメータ取得リポジトリを初期化する。
    /// </summary>
    /// <param name="document">照合元のRevitドキュメント。</param>
    /// <param name="steelSizeDefinitionRepository">鋼材サイズ定義リポジトリ。</param>
    /// <param name="steelDefinitionRepository">鋼材定義リポジトリ。</param>
    /// <exception cref="ArgumentNullException">引数のいずれかがnullの場合。</exception>
    public SeismicCeilingSupportStrengthParameterRepository(
        Document document,
        ISteelSizeDefinitionRepository steelSizeDefinitionRepository,
        ISteelDefinitionRepository steelDefinitionRepository)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(steelSizeDefinitionRepository);
        ArgumentNullException.ThrowIfNull(steelDefinitionRepository);

        _document = document;
        _steelSizeDefinitionRepository = steelSizeDefinitionRepository;
        _steelDefinitionRepository = steelDefinitionRepository;
    }

    /// <summary>
    /// 対象支保工の鉛直方向部材が持つ単位重量を取得する。
    /// </summary>
    /// <param name="supportElementId">対象支保工の要素ID。</param>
    /// <returns>鉛直方向部材の単位重量。</returns>
    /// <exception cref="ArgumentNullException">supportElementIdがnullの場合。</exception>
    /// <exception cref="InvalidOperationException">対象要素または値取得に失敗した場合。</exception>
    public UnitWeightValueObject GetVerticalSteelUnitWeightForStrengthCalculation(ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        FamilyInstance supportInstance = ResolveSupportInstance(supportElementId);
        // Unit weight is read from the nested vertical member chosen by "Support_Vtype", not from
        // the support itself.
        FamilyInstance verticalSteelInstance = SupportStrengthParameterResolver.ResolveSelectedNestedInstanceBySelector(
            supportInstance,
            VerticalSteelTypeSelectorParameterName);

        return SupportStrengthParameterResolver.ResolveUnitWeight(
            verticalSteelInstance,
            UnitWeightParameterName);
    }

    /// <summary>
    /// 対象支保工の水平方向部材が持つ単位重量を取得する。
    /// </summary>
    /// <param name="supportElementId">対象支保工の要素ID。</param>
    /// <returns>水平方向部材の単位重量。</returns>
    /// <exception cref="ArgumentNullException">supportElementIdがnullの場合。</exception>
    /// <exception cref="InvalidOperationException">対象要素または値取得に失敗した場合。</exception>
    public UnitWeightValueObject GetHorizontalSteelUnitWeightForStrengthCalculation(
        ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        FamilyInstance supportInstance = ResolveSupportInstance(supportElementId);
        // Same lookup as for the vertical member, but through the "Support_Htype" selector.
        FamilyInstance horizontalSteelInstance = SupportStrengthParameterResolver.ResolveSelectedNestedInstanceBySelector(
            supportInstance,
            HorizontalSteelTypeSelectorParameterName);

        return SupportStrengthParameterResolver.ResolveUnitWeight(
            horizontalSteelInstance,
            UnitWeightParameterName);
    }

    /// <summary>
    /// 対象支保工の鉛直方向部材の長さを取得し、メートルに変換して返す。
    /// </summary>
    /// <param name="supportElementId">対象支保工の要素ID。</param>
    /// <returns>鉛直方向部材の長さ。</returns>
    /// <exception cref="ArgumentNullException">supportElementIdがnullの場合。</exception>
    /// <exception cref="InvalidOperationException">対象要素または値取得に失敗した場合。</exception>
    public LengthValueObject GetVerticalSteelLengthForStrengthCalculation(
        ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        FamilyInstance supportInstance = ResolveSupportInstance(supportElementId);

        // "Support_h" is read from the support instance and returned in metres.
        return SupportStrengthParameterResolver.ResolveLengthParameterAsMeters(
            supportInstance,
            VerticalSteelLengthParameterName);
    }

    /// <summary>
    /// 対象支保工の水平方向部材の長さを取得し、メートルに変換して返す。
    /// </summary>
    /// <param name="supportElementId">対象支保工の要素ID。</param>
    /// <returns>水平方向部材の長さ。</returns>
    /// <exception cref="ArgumentNullException">supportElementIdがnullの場合。</exception>
    /// <exception cref="InvalidOperationException">対象要素または値取得に失敗した場合。</exception>
    public LengthValueObject GetHorizontalSteelLengthForStrengthCalculation(
        ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        FamilyInstance supportInstance = ResolveSupportInstance(supportElementId);

        // "Support_W1" on the support gives the horizontal member length in metres.
        return SupportStrengthParameterResolver.ResolveLengthParameterAsMeters(
            supportInstance,
            HorizontalSteelLengthParameterName);
    }

    /// <summary>
    /// 対象支保工に対応する鉛直方向鋼材の鋼材サイズ定義を取得する。
    /// </summary>
    /// <param name="supportElementId">対象支保工の要素ID。</param>
    /// <returns>鉛直方向鋼材の鋼材サイズ定義。</returns>
    /// <exception cref="ArgumentNullException">supportElementIdがnullの場合。</exception>
    /// <exception cref="InvalidOperationException">取得に失敗した場合。</exception>
    public SteelSizeDefinitionValueObject GetVerticalSteelSizeDefinitionForStrengthCalculation(
        ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        FamilyInstance supportInstance = ResolveSupportInstance(supportElementId);
        FamilyInstance verticalSteelInstance = SupportStrengthParameterResolver.ResolveSelectedNestedInstanceBySelector(
            supportInstance,
            VerticalSteelTypeSelectorParameterName);

        // The nested member's family type name is what gets matched against the steel size
        // definitions.
        FamilySymbol verticalSteelSymbol = verticalSteelInstance.Symbol;
        if (verticalSteelSymbol is null)
        {
            throw new InvalidOperationException(
                $"{VerticalSteelTypeSelectorParameterName}に一致する子ファミリのタイプ情報を取得できませんでした。");
        }

        // The full steel size list is loaded on every call before the type name is matched.
        return SupportStrengthParameterResolver.ResolveSteelSizeDefinitionByRevitTypeName(
            _steelSizeDefinitionRepository.LoadAll(),
            verticalSteelSymbol.Name,
            VerticalSteelTypeSelectorParameterName);
    }

    /// <summary>
    /// 対象支保工に対応する水平方向鋼材の鋼材サイズ定義を取得する。
    /// </summary>
    /// <param name="supportElementId">対象支保工の要素ID。</param>
    /// <returns>水平方向鋼材の鋼材サイズ定義。</returns>
    /// <exception cref="ArgumentNullException">supportElementIdがnullの場合。</exception>
    /// <exception cref="InvalidOperationException">取得に失敗した場合。</exception>
    public SteelSizeDefinitionValueObject GetHorizontalSteelSizeDefinitionForStrengthCalculation(
        ElementIdValueObject supportElementId)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);

        FamilyInstance supportInstance = ResolveSupportInstance(supportElementId);
        FamilyInstance horizontalSteelInstance = SupportStrengthParameterResolver.ResolveSelectedNestedInstanceBySelector(
            supportInstance,
            HorizontalSteelTypeSelectorParameterName);

        // A nested horizontal member without a family type cannot be matched, so it fails here
        // with the selector name in the message.
        FamilySymbol horizontalSteelSymbol = horizontalSteelInstance.Symbol;
        if (horizontalSteelSymbol is null)
        {
            throw new InvalidOperationException(
                $"{HorizontalSteelTypeSelectorParameterName}に一致する子ファミリのタイプ情報を取得できませんでした。");
        }

        return SupportStrengthParameterResolver.ResolveSteelSizeDefinitionByRevitTypeName(
            _steelSizeDefinitionRepository.LoadAll(),
            horizontalSteelSymbol.Name,
            HorizontalSteelTypeSelectorParameterName);
    }

    /// <summary>
    /// 鉛直方向部材の材質・規格・荷重の組み合わせごとの許容曲げ応力度を取得する。
    /// </summary>
    /// <param name="supportElementId">対象の支保工の要素ID。</param>
    /// <param name="material">材質。</param>
    /// <param name="term">長期または短期の荷重条件。</param>
    /// <returns>許容曲げ応力度【kN/m²】。</returns>
    /// <exception cref="ArgumentNullException">引数がnullである場合。</exception>
    /// <exception cref="System.Collections.Generic.KeyNotFoundException">定義が登録されていない場合。</exception>
    /// <exception cref="InvalidOperationException">定義が解析できない場合。</exception>
    public AllowableBendingStressValueObject GetAllowableBendingStressForStrengthCalculation(
        ElementIdValueObject supportElementId,
        SteelMaterialValueObject material,
        AllowableStressTermEnum term)
    {
        ArgumentNullException.ThrowIfNull(supportElementId);
        ArgumentNullException.ThrowIfNull(material);

        // The support is resolved only so that an invalid id throws; the stress itself does not
        // depend on the support.
        _ = ResolveSupportInstance(supportElementId);

        SteelDefinitionValueObject definition = _steelDefinitionRepository.FindDefinition(material);
        SteelAllowableStressValueObject steelAllowableStress = definition.GetAllowableStress(term);
        // Only the bending component of the steel's allowable stresses is kept, paired with the
        // term it was read for.
        return new AllowableBendingStressValueObject(
            steelAllowableStress.AllowableBendingStress,
            term);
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
}
