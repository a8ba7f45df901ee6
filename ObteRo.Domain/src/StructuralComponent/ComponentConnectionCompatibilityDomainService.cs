/*
 * Decides whether two component classifications may connect, giving the same answer in either
 * argument order. When either model is SHV, shape decides, and exactly one side must be JOINT.
 * Otherwise type decides, and one side must be Duct while the other is Joiner, Unit or Accessory.
 * Under either rule, an Undefined shape or type on either side is accepted.
 */
namespace ObteRo.Domain.StructuralComponent
{
    /// <summary>
    /// 構成部材間の接続互換判定を扱うドメインサービス。
    /// </summary>
    public static class ComponentConnectionCompatibilityDomainService
    {
        /// <summary>
        /// 2つの分類が接続互換ペアかどうかを判定する。
        /// </summary>
        /// <param name="baseClassification">基準側の分類。</param>
        /// <param name="candidateClassification">候補側の分類。</param>
        /// <returns>接続互換ペアであれば true。</returns>
        public static bool IsCompatiblePair(
            ComponentClassificationValueObject baseClassification,
            ComponentClassificationValueObject candidateClassification)
        {
            ArgumentNullException.ThrowIfNull(baseClassification);
            ArgumentNullException.ThrowIfNull(candidateClassification);

            // SHV on only one side is enough to apply the shape rule, so the types are then
            // ignored.
            if (baseClassification.Model == ComponentModel.SHV
                || candidateClassification.Model == ComponentModel.SHV)
            {
                if(baseClassification.Shape == ComponentShape.Undefined
                || candidateClassification.Shape == ComponentShape.Undefined)
                {
                    return true;
                }
                // JOINT同士は互換不可。一方がJOINTなら互換可。
                return (baseClassification.Shape == ComponentShape.JOINT && candidateClassification.Shape != ComponentShape.JOINT)
                    || (candidateClassification.Shape == ComponentShape.JOINT && baseClassification.Shape != ComponentShape.JOINT);
            }

            if(baseClassification.Type == ComponentType.Undefined
                || candidateClassification.Type == ComponentType.Undefined)
            {
                return true;
            }
            // Two Ducts fail because Duct is not a partner type. Unit with Duct passes through the
            // second clause when the Unit is the base argument.
            return (baseClassification.Type == ComponentType.Duct && IsDuctConnectablePartner(candidateClassification.Type))
                || (candidateClassification.Type == ComponentType.Duct && IsDuctConnectablePartner(baseClassification.Type));
        }

        /// <summary>
        /// Adding a type here widens compatibility for both argument orders.
        /// </summary>
        private static bool IsDuctConnectablePartner(ComponentType type)
        {
            return type == ComponentType.Joiner
                || type == ComponentType.Unit
                || type == ComponentType.Accessory;
        }
    }
}
