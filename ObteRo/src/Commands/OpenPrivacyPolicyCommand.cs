using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ObteRo.Commands;

[Transaction(TransactionMode.Manual)]
public class OpenPrivacyPolicyCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => TermsOfUseCommand.OpenAgreementUrl(urls => urls.PrivacyPolicy);
}
