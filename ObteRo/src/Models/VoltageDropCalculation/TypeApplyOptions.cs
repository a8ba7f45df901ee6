/*
 * Carries a single target type name, fixed when the object is created.
 */
namespace ObteRo.Models.VoltageDropCalculation
{
    public class TypeApplyOptions
    {
        public string TargetTypeName { get; private set; }

        public TypeApplyOptions(string targetTypeName)
        {
            TargetTypeName = targetTypeName;
        }
    }
}
