/*
 * Reads the bolt definition from an embedded JSON resource. It is a BoltDefinition object with
 * ShortTerm and LongTerm blocks, and each block holds allowable bending, tensile and shear
 * stresses. Fetching the resource and parsing it are wrapped separately, so the two kinds of
 * failure surface as InvalidOperationException with different messages. Both messages name the
 * resource and keep the cause as the inner exception.
 */
using ObteRo.Domain.SupportPart;
using ObteRo.Infrastructure.Json;
using System.Text.Json;

namespace ObteRo.Infrastructure.SupportPart;

/// <summary>
/// ボルト定義JSON読込
/// </summary>
public sealed class BoltDefinitionRepository : IBoltDefinitionRepository
{
    private const string DefaultResourceName = "ObteRo.Data.Settings.BoltDefinition.json";

    public BoltDefinitionValueObject Load()
    {
        // LoadJson is called outside the try below so that its already-wrapped exception is not
        // wrapped a second time with the parsing message.
        var json = LoadJson();

        // Every exception raised in this block, including the InvalidDataException thrown here and
        // JsonException from Parse, is rewrapped with the resource name.
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = JsonElementHelper.GetRequiredProperty(document.RootElement, "BoltDefinition");
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new System.IO.InvalidDataException("BoltDefinition must be an object.");
            }

            var shortTerm = ParseAllowableStress(
                JsonElementHelper.GetRequiredProperty(root, "ShortTerm"),
                "ShortTerm");
            var longTerm = ParseAllowableStress(
                JsonElementHelper.GetRequiredProperty(root, "LongTerm"),
                "LongTerm");

            return new BoltDefinitionValueObject(shortTerm, longTerm);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "ボルト定義マスタの解析に失敗しました。Resource=" + DefaultResourceName,
                ex);
        }
    }

    private string LoadJson()
    {
        try
        {
            return JsonResourceLoader.LoadFromEmbeddedResource(
                JsonResourceLoader.ResolveResourceAssembly(DefaultResourceName),
                DefaultResourceName);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "ボルト定義マスタのJSON取得に失敗しました。Resource=" + DefaultResourceName,
                ex);
        }
    }

    /// <summary>
    /// The label only feeds the error message, so a non-object block reports which term (ShortTerm
    /// or LongTerm) was wrong.
    /// </summary>
    private static BoltAllowableStressValueObject ParseAllowableStress(
        JsonElement element,
        string label)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new System.IO.InvalidDataException(label + " must be an object.");
        }

        var allowableBendingStress = JsonElementHelper.GetRequiredDouble(element, "AllowableBendingStress");
        var allowableTensileStress = JsonElementHelper.GetRequiredDouble(element, "AllowableTensileStress");
        var allowableShearStress = JsonElementHelper.GetRequiredDouble(element, "AllowableShearStress");

        // The three stresses are passed by position in the order bending, tensile, shear.
        return new BoltAllowableStressValueObject(
            allowableBendingStress,
            allowableTensileStress,
            allowableShearStress);
    }
}
